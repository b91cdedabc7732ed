using System.Globalization;
using torraVik.Core.Export;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>What the browser says about one export outcome, as pure text the test project can map.</summary>
public static class ExportNotices
{
    /// <summary>The notice an <see cref="ExportOutcome"/> leaves to show, or <see langword="null"/> when there is none.</summary>
    public static string? Text(ExportOutcome outcome, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(culture);
        return outcome.Status switch
        {
            ExportStatus.Saved => UiText.Format("Export_Saved", culture, Path.GetFileName(outcome.Path) ?? string.Empty),
            ExportStatus.Cancelled => null,
            ExportStatus.SessionGone => UiText.Get("Calls_Notice_Deleted", culture),
            ExportStatus.PickerFailed => UiText.Get("Export_PickerFailed", culture),
            _ => UiText.Get(outcome.Error switch
            {
                ExportFileError.AlreadyExists => "Export_Failed_AlreadyExists",
                ExportFileError.AccessDenied => "Export_Failed_AccessDenied",
                ExportFileError.InUse => "Export_Failed_InUse",
                ExportFileError.DiskFull => "Export_Failed_DiskFull",
                ExportFileError.InvalidPath => "Export_Failed_InvalidPath",
                _ => "Export_Failed_IoError",
            }, culture),
        };
    }
}
