namespace torraVik.Core.Storage;

/// <summary>Вид сохранённого события сессии.</summary>
public enum StoredEventKind
{
    /// <summary>
    /// Values follow declaration order, so reordering members changes their numbers.
    /// </summary>
    State,
    Status,
    Warning,
}
