using System.Globalization;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Поиск моментов наложения (запрос разметки вида <see cref="DiarizationRequestKind.Scan"/>): идёт ли он и чем кончился.</summary>
public static class OverlapScanText
{
    /// <summary>Поиск наложений стоит в очереди или идёт.</summary>
    public static bool IsActive(DiarizationRunState? run) =>
        run is { Request: DiarizationRequestKind.Scan, NotStarted: false }
        && run.Kind is DiarizationRunKind.Queued or DiarizationRunKind.Preparing or DiarizationRunKind.Starting
            or DiarizationRunKind.Started or DiarizationRunKind.Running or DiarizationRunKind.Status or DiarizationRunKind.Progress;

    /// <summary>Итог поиска наложений для уведомления; для другого запроса или незавершённого поиска — null.</summary>
    public static string? OutcomeText(DiarizationRunState state, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Request != DiarizationRequestKind.Scan)
        {
            return null;
        }

        return state.Kind switch
        {
            DiarizationRunKind.Finished => UiText.Get("Overlaps_FindDone", culture),
            DiarizationRunKind.Interrupted => UiText.Get("Overlaps_FindInterrupted", culture),
            DiarizationRunKind.Failed => UiText.Get("Overlaps_FindFailed", culture),
            _ => null,
        };
    }
}
