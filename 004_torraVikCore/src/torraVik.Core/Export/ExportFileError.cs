namespace torraVik.Core.Export;

/// <summary>Код ошибки записи файла экспорта.</summary>
public enum ExportFileError
{
    InvalidPath,
    AlreadyExists,
    AccessDenied,
    InUse,
    DiskFull,
    IoError,
}
