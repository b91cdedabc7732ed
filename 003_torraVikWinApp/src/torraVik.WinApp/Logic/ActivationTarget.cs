namespace torraVik.WinApp.Logic;

/// <summary>Какое окно приложения нужно активировать.</summary>
public enum ActivationTarget
{
  /// <summary>
  /// Main is declared first, so it is value 0 and the default target.
  /// </summary>
  Main,
  Recording,
}
