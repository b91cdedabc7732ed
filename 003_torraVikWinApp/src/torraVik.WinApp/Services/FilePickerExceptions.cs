namespace torraVik.WinApp.Services;

/// <summary>
/// Сбой системного диалога выбора файла. Сообщение — готовая русскоязычная
/// формулировка для пользователя; причину (исключение диалога) передают вторым
/// аргументом конструктора.
/// </summary>
public sealed class FilePickerException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// Заглушка на случай, когда реализация платформенного диалога не подключена:
/// каждый выбор отказывается понятным FilePickerException, а не молчаливым null.
/// </summary>
internal sealed class UnavailableFilePickers : IFilePickers
{
    public Task<string?> PickSaveFileAsync(string suggestedFileName,
        torraVik.Core.Export.ExportFormat format) =>
        Task.FromException<string?>(new FilePickerException(
            "Диалог сохранения файла не подключён."));

    public Task<IReadOnlyList<string>?> PickOpenFilesAsync(
        IReadOnlyList<string> extensions) =>
        Task.FromException<IReadOnlyList<string>?>(new FilePickerException(
            "Диалог открытия файла не подключён."));
}
