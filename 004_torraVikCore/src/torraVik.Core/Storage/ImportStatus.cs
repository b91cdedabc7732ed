namespace torraVik.Core.Storage;

/// <summary>Итог импорта сессии.</summary>
public enum ImportStatus
{
}
