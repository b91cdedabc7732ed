namespace torraVik.Core.Storage;

/// <summary>Итог поиска процесса-владельца.</summary>
public enum ProcessLookupKind
{
    Found,
    NotFound,
    AccessDenied,
}
