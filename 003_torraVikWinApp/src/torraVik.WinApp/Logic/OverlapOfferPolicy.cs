/*
 * Decides what follows a finished diarization request, whether the overlap offer may appear now,
 * which moments it covers, and the text it shows. Decide maps an AfterDiarizationInput to one of
 * five shared decision instances. Offered selects eligible moment IDs only while the listed
 * detection stamp matches and no queue is active. View turns those IDs into localized text: a
 * model-download prompt or a processing estimate. CanShow gates display on page, dialog and
 * recording state.
 */
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Snapshot of UI state read by CanShow; every flag must be in its permissive state for the offer
/// to appear.
/// </summary>
public sealed record OfferShowContext(
    bool PageCurrent,
    bool DialogOpen,
    bool Loaded,
    bool Editing,
    torraVik.WinApp.Services.RecordingPhase Recording,
    bool SavedCallOpening,
    bool Exiting,
    bool Showing);

/// <summary>
/// Texts built by View; Primary names the answer the main button gives.
/// </summary>
public sealed record OverlapOfferView(
    string Title,
    string Found,
    string Eta,
    string ModelNote,
    string Privacy,
    string AutoHint,
    OverlapOfferAnswer Primary,
    string PrimaryText,
    string NotNowText);

/// <summary>Pure rules for the optional offer and every deterministic detector result.</summary>
public static class OverlapOfferPolicy
{
    /// <summary>
    /// Shared decisions let Decide return without allocating. NoneClear differs from NoChange only
    /// in its second flag, and Automatic is the only one whose third flag is set.
    /// </summary>
    private static readonly AfterDiarizationDecision NoChange = new(
        AfterDiarizationAction.None, false, false);

    private static readonly AfterDiarizationDecision NoneClear = new(
        AfterDiarizationAction.None, true, false);

    private static readonly AfterDiarizationDecision Automatic = new(
        AfterDiarizationAction.QueueAutomatic, false, true);

    private static readonly AfterDiarizationDecision UserQueue = new(
        AfterDiarizationAction.QueueUser, false, false);

    private static readonly AfterDiarizationDecision Offer = new(
        AfterDiarizationAction.Offer, false, false);

    public static AfterDiarizationDecision Decide(AfterDiarizationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var redo = input.Kind == torraVik.WinApp.Services.DiarizationRequestKind.Redo;
        // Scans and unfinished requests never change anything, whatever the other inputs.
        if (!input.Completed || input.Kind == torraVik.WinApp.Services.DiarizationRequestKind.Scan)
            return NoChange;
        // A redo the user declined returns NoneClear even when new moments exist.
        if (redo && input.RedoChoice == false)
            return NoneClear;
        if (!input.AudioUsable || input.NewMoments <= 0)
        {
            // With nothing to process, clear only when automatic processing could have run;
            // otherwise leave state as is.
            return input.AutoProcess && input.ModelReady ? NoneClear : NoChange;
        }
        if (!redo)
            return input.AutoProcess && input.ModelReady ? Automatic : Offer;
        if (input.RedoChoice == true)
            return input.ModelReady ? input.AutoProcess ? Automatic : UserQueue : Offer;
        // RedoChoice is null here, so only the automatic path acts.
        return input.AutoProcess && input.ModelReady ? Automatic : NoChange;
    }

    public static bool CanShow(OfferShowContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // && binds tighter than ||, so Saved counts only while no saved call is opening; Idle and
        // Failed always pass.
        var recording = context.Recording is RecordingPhase.Idle or RecordingPhase.Failed
            || context.Recording == RecordingPhase.Saved && !context.SavedCallOpening;
        return context.PageCurrent && !context.DialogOpen && context.Loaded
            && !context.Editing && recording && !context.Exiting && !context.Showing;
    }

    public static System.Collections.Generic.IReadOnlyList<long> Offered(
        System.DateTimeOffset? detectedAt, OverlapPanelInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var overlaps = input.Session.Overlaps;
        // A detection stamp that differs from the listed one, or an active queue, yields an empty
        // list, so stale results are never offered.
        if (overlaps is null || !overlaps.Listed || overlaps.DetectedAt != detectedAt
            || OverlapPanelView.QueueActive(input.Queue))
        {
            return System.Array.Empty<long>();
        }
        var reason = OverlapActions.UnavailableReason(input, System.Globalization.CultureInfo.InvariantCulture);
        var audioUsable = OverlapActions.AudioUsable(input, reason);
        List<long> ids = [];
        // Keeps new, non-orphan moments whose available actions include Process, ordered by start
        // time.
        ids.AddRange(overlaps.Moments
            .Where(moment => !moment.Orphan && moment.State == OverlapMomentState.New
                && OverlapActions.For(moment, input, audioUsable).Contains(OverlapAction.Process))
            .OrderBy(moment => moment.OverlapStart)
            .Select(moment => moment.Id));
        return ids;
    }

    public static OverlapOfferView View(
        torraVik.Core.Storage.StoredSession session,
        System.Collections.Generic.IReadOnlyList<long> momentIds,
        bool modelReady,
        long modelBytes,
        string sourceHost,
        System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(momentIds);
        ArgumentNullException.ThrowIfNull(sourceHost);
        ArgumentNullException.ThrowIfNull(culture);
        var found = UiText.Plural(
            momentIds.Count,
            "OverlapOffer_Found_One",
            "OverlapOffer_Found_Few",
            "OverlapOffer_Found_Many",
            culture);
        var title = UiText.Get("OverlapOffer_Title", culture);
        var privacy = UiText.Get("Overlaps_Privacy", culture);
        var notNow = UiText.Get("OverlapOffer_NotNow", culture);
        // Without a model, the view asks for a download naming size and source host, and leaves
        // Eta and AutoHint null.
        if (!modelReady)
        {
            var model = UiText.Format("Overlaps_ModelNeeded", culture, ModelStepText.SizeText(modelBytes, culture), sourceHost);
            return new OverlapOfferView(title, found, null, model, privacy, null, OverlapOfferAnswer.GetModel, UiText.Get("Overlaps_GetModel", culture), notNow);
        }
        // Duplicate sequences keep their first utterance, so ToDictionary cannot throw on them.
        var utterances = session.Utterances
            .GroupBy(utterance => utterance.Sequence)
            .ToDictionary(group => group.Key, group => group.First());
        var chosen = momentIds.ToHashSet();
        List<TimeSpan> durations = [];
        foreach (var moment in session.Overlaps?.Moments ?? [])
        {
            // Chosen moments with no matching utterance add no duration; utterances spanning 3–8 s
            // and 10–12 s give 5 s and 2 s to the estimate.
            if (chosen.Contains(moment.Id) && utterances.TryGetValue(moment.Sequence, out var line))
                durations.Add(line.End - line.Start);
        }
        var eta = UiText.Format(
            "OverlapOffer_Eta",
            culture,
            OverlapEta.Text(OverlapEta.Prior(durations), culture));
        return new OverlapOfferView(
            title,
            found,
            eta,
            null,
            privacy,
            UiText.Get("OverlapOffer_AutoHint", culture),
            OverlapOfferAnswer.Process,
            UiText.Get("OverlapMenu_Process", culture),
            notNow);
    }
}

public sealed record OverlapButton(bool Visible, bool Enabled, string? Reason = null)
{
    /// <summary>
    /// Shared instance for a button that is neither shown nor usable.
    /// </summary>
    public static OverlapButton Hidden { get; } = new(false, false, null);
}
