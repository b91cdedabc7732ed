namespace torraVik.Core.Recording;

/// <summary>Вид уведомления о записи в хранилище.</summary>
public enum StorageNoticeKind
{
    WriteFailed,
    Recovered,
    Broken,
}
