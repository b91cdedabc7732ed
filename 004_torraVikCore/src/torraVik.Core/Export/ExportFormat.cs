namespace torraVik.Core.Export;

/// <summary>Формат экспорта протокола.</summary>
public enum ExportFormat
{
    Markdown,
    Docx,
}
