namespace torraVik.Core.Models;

/// <summary>Вид проблемы файла модели.</summary>
public enum ModelFileProblemKind
{
    NotFound,
    SizeMismatch,
    HashMismatch,
    AccessDenied,
    Unreadable,
}
