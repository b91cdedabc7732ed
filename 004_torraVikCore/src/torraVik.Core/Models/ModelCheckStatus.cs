namespace torraVik.Core.Models;

/// <summary>Итог проверки модели на диске.</summary>
public enum ModelCheckStatus
{
    Ok,
    Missing,
    Corrupted,
    Unreadable,
    RootNotFound,
}
