using torraVik.Core.Export;

namespace torraVik.WinApp.Services;

/// <summary>Последняя попытка выгрузки: описывает уже произошедшее действие, не готовность к нему.</summary>
public sealed record ExportOutcome(
    ExportStatus Status, // Выполнена, отменена пользователем, не удалась или ещё не начиналась
    string? Path,        // Путь записанного/нужного файла (может отсутствовать)
    ExportFileError? Error, // Причина неудачи — null, когда неудачи не было
    long Bytes);         // Записанный размер в байтах
