namespace torraVik.WinApp.Services;

/// <summary>Режим запуска: обычный старт либо один из проверочных режимов разработки.</summary>
public enum ExternalPageMode
{
  /// <summary>
  /// Shell is value 0, so the default mode is the ordinary start.
  /// </summary>
  Shell,
  DevRecord,
  DevFail,
}
