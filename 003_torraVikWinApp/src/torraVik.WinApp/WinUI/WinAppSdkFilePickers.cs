/*
 * Opens the Windows App SDK save and open dialogs, owned by the window returned from the owner
 * delegate at call time. Save maps the export format to one file type and returns a path, or null
 * on cancel. Open filters by the given extensions and returns the non-empty paths. Any failure
 * other than FilePickerException is logged by exception type name and rethrown as
 * FilePickerException.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Windows.Storage.Pickers;
using torraVik.Core.Export;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Системные диалоги выбора файлов Windows App SDK (<c>Microsoft.Windows.Storage.Pickers</c>), владелец — окно,
/// которое отдаёт <c>owner</c> (главное окно приложения). Отмена — <see langword="null"/> или пустой список;
/// сбой самого диалога — <see cref="FilePickerException"/>.
/// </summary>
public sealed class WinAppSdkFilePickers : IFilePickers
{
    /// <summary>
    /// The delegate is read on every dialog, so the current window is used. A null window aborts
    /// the dialog in OwnerId.
    /// </summary>
    private readonly Func<MauiWindow?> _owner;
    private readonly ILogger<WinAppSdkFilePickers> _logger;

    public WinAppSdkFilePickers(Func<MauiWindow?> owner, ILogger<WinAppSdkFilePickers> logger)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(logger);
        _owner = owner;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string?> PickSaveFileAsync(string suggestedFileName, ExportFormat format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        // Any format other than Docx gets the Markdown type and the ".md" extension.
        var (typeName, extension) = format switch
        {
            ExportFormat.Docx => (AppResources.Export_TypeWord, ".docx"),
            _ => (AppResources.Export_TypeMarkdown, ".md"),
        };

        // The exception filter lets a FilePickerException from OwnerId pass through unwrapped and
        // unlogged.
        try
        {
            // The suggested name loses its extension, for example "meeting.md" becomes "meeting",
            // and the picker appends DefaultFileExtension.
            var picker = new FileSavePicker(OwnerId())
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedFileName),
                DefaultFileExtension = extension,
            };
            picker.FileTypeChoices.Add(typeName, [extension]);
            var result = await picker.PickSaveFileAsync();
            // A null result or an empty path counts as a cancel and returns null.
            return string.IsNullOrEmpty(result?.Path) ? null : result.Path;
        }
        catch (Exception exception) when (exception is not FilePickerException)
        {
            // Only the exception's type name is logged, not its message.
            _logger.LogWarning("Диалог сохранения файла не открыт ({ErrorType})", exception.GetType().Name);
            throw new FilePickerException("Диалог сохранения файла не открылся.", exception);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> PickOpenFilesAsync(IReadOnlyList<string> extensions)
    {
        ArgumentNullException.ThrowIfNull(extensions);
        try
        {
            var picker = new FileOpenPicker(OwnerId())
            {
                SuggestedStartLocation = PickerLocationId.Downloads,
                ViewMode = PickerViewMode.List,
            };
            foreach (var extension in extensions)
            {
                picker.FileTypeFilter.Add(extension);
            }

            // With an empty extensions list, the filter falls back to "*", so all files are shown.
            if (picker.FileTypeFilter.Count == 0)
            {
                picker.FileTypeFilter.Add("*");
            }

            var results = await picker.PickMultipleFilesAsync();
            // A null result becomes an empty list, and empty paths are dropped from the returned
            // list.
            return results is null
                ? []
                : results.Select(result => result.Path).Where(path => !string.IsNullOrEmpty(path)).ToList();
        }
        catch (Exception exception) when (exception is not FilePickerException)
        {
            _logger.LogWarning("Диалог открытия файлов не открыт ({ErrorType})", exception.GetType().Name);
            throw new FilePickerException("Диалог открытия файлов не открылся.", exception);
        }
    }

    // Диалог без окна-владельца не показывается: нет окна — понятный отказ, а не висящий диалог.
    private Microsoft.UI.WindowId OwnerId()
    {
        var window = _owner() ?? throw new FilePickerException("Нет окна для диалога выбора файла.");
        return WindowChrome.AppWindowOf(window).Id;
    }
}
