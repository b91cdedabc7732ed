namespace torraVik.Core.Export;

/// <summary>Как писать файл экспорта, если он уже есть.</summary>
public enum ExportFileMode
{
    FailIfExists,
    Overwrite,
    UniqueName,
}
