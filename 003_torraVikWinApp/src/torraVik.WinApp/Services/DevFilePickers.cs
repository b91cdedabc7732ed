using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Подставной выбор файлов — только для самопроверки. Держится в кодовой базе всегда, но работает
/// лишь при заданной переменной окружения или заданных файлах для открытия; в обычном запуске его нет — есть
/// настоящие диалоги.
///
/// Нужен потому, что ни ввести текст, ни нажать в открытом диалоге сохранения автомат не может, а без имени файла
/// поток экспорта не пройти целиком.
/// </summary>
public sealed class DevFilePickers : IFilePickers
{
    /// <summary>Переменная: каталог, куда «сохраняет» подставной диалог.</summary>
    public const string SaveDirectoryVariable = "TALVETEC_DEV_SAVE_DIR";

    private readonly System.Collections.Generic.IReadOnlyList<string> _openFiles;

    /// <summary>
    /// Создаёт подставные диалоги.
    /// </summary>
    public DevFilePickers(
        string? saveDirectory,
        System.Collections.Generic.IReadOnlyList<string>? openFiles = null)
    {
        SaveDirectory = saveDirectory;
        _openFiles = openFiles ?? System.Array.Empty<string>();
    }

    /// <summary>Каталог сохранения; <c>null</c> — этот диалог не задан, и запрос на нём отказывает.</summary>
    public string? SaveDirectory { get; }

    /// <summary>Файлы, которые «откроет» подставной диалог; пустой список — пользователь ничего не выбрал.</summary>
    public System.Collections.Generic.IReadOnlyList<string> OpenFiles => _openFiles;

    /// <inheritdoc />
    public System.Threading.Tasks.Task<string?> PickSaveFileAsync(
        string suggestedFileName, torraVik.Core.Export.ExportFormat format)
    {
        // Whitespace is rejected because Path.GetFileName below would return an empty name for it.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        // With no directory set, the returned task is faulted with FilePickerException.
        // CallExportFlow reports that as PickerFailed.
        return SaveDirectory is null
            ? System.Threading.Tasks.Task.FromException<string?>(
                new FilePickerException("Каталог подставного диалога сохранения не задан."))
            : System.Threading.Tasks.Task.FromResult<string?>(
                System.IO.Path.Combine(SaveDirectory, System.IO.Path.GetFileName(suggestedFileName)));
    }

    /// <inheritdoc />
    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> PickOpenFilesAsync(
        System.Collections.Generic.IReadOnlyList<string> extensions)
    {
        System.ArgumentNullException.ThrowIfNull(extensions);

        // The same list is returned whatever extensions are asked for, with no filtering.
        return System.Threading.Tasks.Task.FromResult(_openFiles);
    }

    /// <summary>
    /// Оценивает переменную окружения. Замечания о непринятом каталоге пишутся в журнал предупреждениями; если не
    /// задан ни каталог, ни файлы для открытия, подставных диалогов нет.
    /// </summary>
    public static DevFilePickers? Resolve(
        AppPaths paths,
        System.Func<string, string?> getEnvironmentVariable,
        Microsoft.Extensions.Logging.ILogger logger,
        System.Collections.Generic.IReadOnlyList<string>? openFiles = null)
    {
        System.ArgumentNullException.ThrowIfNull(paths);
        System.ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        System.ArgumentNullException.ThrowIfNull(logger);

        string? save = null;
        string? raw = getEnvironmentVariable(SaveDirectoryVariable);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            System.Collections.Generic.List<string> notes = new() { };
            // AcceptDevDirectory may refuse the value and return null. Its reasons arrive in notes
            // and are logged only as warnings, so startup goes on.
            save = AppPaths.AcceptDevDirectory(paths.RepositoryRoot, SaveDirectoryVariable, raw, notes);
            foreach (string note in notes)
            {
                logger.LogWarning("{Note}", note);
            }
        }

        // Open files alone are enough to create the pickers. In that case SaveDirectory stays null
        // and every save request fails.
        return save is null && (openFiles is null || openFiles.Count == 0)
            ? null
            : new DevFilePickers(save, openFiles);
    }
}
