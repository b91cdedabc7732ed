using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Recording;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Pure reducer from recorder notices to recording-screen state.
/// The page creates cells with the returned adds/rebases and runs the recorder commands, so
/// this logic is testable without XAML, capture or NAudio.
/// </summary>
public sealed class RecordingScreenState
{
    /// <summary>Section 6.1: high-severity items first, at most this many on screen.</summary>
    public const int VisibleWarnings = 3;

    private readonly TimeProvider _timeProvider;
    private readonly CultureInfo _culture;
    private readonly Dictionary<AudioChannelKind, ChannelView> _channels = [];
    private readonly List<(string Key, string Text)> _warnings = [];
    private readonly List<TimeSpan> _displayDelays = [];

    private string _othersName;
    private long _runningTimestamp;
    private TimeSpan _runningAt;
    private bool _running;
    private TimeSpan? _frozenElapsed;
    private bool _storageBroken;

    public RecordingScreenState(
        string meName,
        TimeProvider timeProvider,
        CultureInfo culture,
        bool multipleMicSpeakers = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(meName);

        ArgumentNullException.ThrowIfNull(timeProvider);

        ArgumentNullException.ThrowIfNull(culture);

        _timeProvider = timeProvider;
        _culture = culture;
        MeName = meName;
        // Localised from the culture given here. RenameOthers replaces it later.
        _othersName = UiText.Get("Common_SpeakerOthers", culture);

        MultipleMicSpeakers = multipleMicSpeakers;


        // The option is also passed to the feed so both follow the same speaker rule from the
        // start.
        Feed = new FeedModel(meName, _othersName, culture)
        {
            MultipleMicSpeakers = multipleMicSpeakers
        };
    }

    /// <summary>Section 7.15: whether the microphone channel is one of several speakers.</summary>
    public bool MultipleMicSpeakers { get; private set; }

    /// <summary>Changes the rule, so it applies to the live feed and the summary too.</summary>
    public void SetMultipleMicSpeakers(bool enabled)
    {
        // Affects only utterances added after this call. Shares counted earlier keep the role they
        // were counted under.
        MultipleMicSpeakers = enabled;
        Feed.MultipleMicSpeakers = enabled;
    }

    /// <summary>
    /// Takes the option for a new session from the settings.
    /// </summary>
    public void ResetForNewSession(Core.Settings.RecordingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the microphone option is taken. The clock, warnings, delays and shares are left as
        // they are.
        SetMultipleMicSpeakers(settings.MultipleMicSpeakers);
    }

    public FeedModel Feed { get; }

    public SpeechShares Shares { get; } = new();

    public LevelHistory Levels { get; } = new();

    public string MeName { get; }

    public string OthersName => _othersName;

    /// <summary>
    /// Returns a copy, so later notices do not change a dictionary a caller already holds.
    /// </summary>
    public IReadOnlyDictionary<AudioChannelKind, ChannelView> Channels =>
        new Dictionary<AudioChannelKind, ChannelView>(_channels);

    /// <summary>Active warnings, high severity first, at most <see cref="VisibleWarnings"/>.</summary>
    public IReadOnlyList<string> Warnings
    {
        get
        {
            List<string> visible = [];
            if (_storageBroken)
            {
                visible.Add(UiText.Get("Errors_Storage_Broken", _culture));
            }

            // The storage-broken line takes one of the VisibleWarnings slots, so the rest get the
            // remainder. With that line shown and five warnings kept, capacity is 2 and Skip(3)
            // keeps the two most recently set.
            int capacity = Math.Max(VisibleWarnings - visible.Count, 0);
            visible.AddRange(_warnings
                .Skip(Math.Max(_warnings.Count - capacity, 0))
                .Select(warning => warning.Text));
            return visible;
        }
    }

    /// <summary>The visible clock; <see cref="SessionState.Running"/> only.</summary>
    public string Timer => TimeText.Clock(Elapsed);

    /// <summary>Elapsed recording time, frozen once the session stops running.</summary>
    public TimeSpan Elapsed =>
        _frozenElapsed is { } frozen
            ? frozen
            : _running
                ? _timeProvider.GetElapsedTime(_runningTimestamp)
                : TimeSpan.Zero;

    /// <summary>How many utterances have been displayed so far.</summary>
    public int DisplayedUtterances => _displayDelays.Count;

    /// <summary>95th percentile display delay from recorder utterance time to feed event handling.</summary>
    public TimeSpan? DisplayDelayP95 => Percentile(0.95);

    /// <summary>
    /// Null until a delay is recorded, matching DisplayDelayP95.
    /// </summary>
    public TimeSpan? DisplayDelayMax => _displayDelays.Count == 0 ? null : _displayDelays.Max();

    /// <summary>
    /// Folds one notice and returns the view changes to apply. An empty list means the notice
    /// added nothing visible (for example a state identical to the last one).
    /// </summary>
    public IReadOnlyList<FeedChange> Apply(RecordingNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);

        // Notice kinds not matched here are ignored and return an empty list.
        switch (notice)
        {
            case TranscriptNotice { Event: UtteranceRecognized recognized }:
                return ApplyUtterance(recognized);

            case TranscriptNotice { Event: ChannelStatusChanged channel }:
                // Keeps only the latest status per channel. The view is read through Channels, so
                // this returns no feed change.
                _channels[channel.Channel] = ChannelOf(channel.Channel, channel.Status);
                break;

            case TranscriptNotice { Event: SessionStateChanged state }:
                ApplyState(state);
                break;

            case TranscriptNotice { Event: PipelineWarning warning }:
                // The key includes the code, so one warning per code is kept and a repeat only
                // moves it to the newest place.
                SetWarning("pipeline:" + warning.Code, WarningText(warning.Code));
                break;

            case StorageNotice storage:
                ApplyStorage(storage);
                break;
        }

        // Only recognised utterances produce feed changes. Every other notice updates state read
        // through properties.
        return [];
    }

    /// <summary>
    /// Keeps the new name for the live feed and records the label. The caller repeats it after
    /// saving, so <see cref="FeedModel.OthersSpeaker"/> carries the stored identity afterwards.
    /// </summary>
    public IReadOnlyList<FeedChange> RenameOthers(string name)
    {
        // The feed is renamed first. If that throws, OthersName keeps its earlier value.
        var changes = Feed.RenameOthers(name);
        _othersName = name;
        return changes;
    }

    /// <summary>
    /// Replaces the feed with a session view and rebuilds the duration shares.
    /// </summary>
    public FeedReset Reset(
        IReadOnlyList<StoredUtterance> utterances,
        IReadOnlyList<StoredSpeaker> speakers)
    {
        var reset = Feed.Reset(utterances, speakers);

        // Shares are rebuilt from the stored utterances alone. Durations counted live before the
        // reset are dropped.
        Shares.Clear();
        foreach (var utterance in utterances)
        {
            var speaker = speakers
                .FirstOrDefault(s => s.Id == utterance.SpeakerId);
            // A stored utterance whose SpeakerId matches no speaker falls back to its channel's
            // role under the single-speaker rule, whatever MultipleMicSpeakers is now. When ids
            // repeat, the first matching speaker wins.
            var role = speaker?.Role
                ?? SpeakerRoles.ForChannel(utterance.Channel, multipleMicSpeakers: false);
            Shares.Add(role, utterance.End - utterance.Start);
        }

        return reset;
    }

    private IReadOnlyList<FeedChange> ApplyUtterance(UtteranceRecognized recognized)
    {
        var utterance = recognized.Utterance;
        var change = Feed.Add(utterance);
        // A null change from the feed means the utterance is not shown. It then adds no share and
        // no delay.
        if (change is null)
        {
            return [];
        }

        // The microphone channel follows the speaker rule - one speaker, or several under the
        // microphone setting - independently of how many channels are capturing.
        var role = utterance.Channel == AudioChannelKind.Microphone
            ? MultipleMicSpeakers ? SpeakerRole.Microphone : SpeakerRole.Me
            : utterance.Role;
        // Each utterance adds its End minus Start duration to its role's share.
        Shares.Add(role, utterance.End - utterance.Start);

        // Record-to-display delay exists only while running; replayed history
        // must not be measured against the visible clock.
        if (_running)
        {
            var displayedAt = _runningAt + _timeProvider.GetElapsedTime(_runningTimestamp);
            // Measures delay on the At timeline: displayedAt is the At of the Running state plus
            // the time elapsed since then. Running at 10 s with 2 s elapsed gives 12 s, so an
            // utterance at 11.5 s adds 0.5 s. An At later than displayedAt counts as zero, never
            // negative.
            _displayDelays.Add(displayedAt > recognized.At ? displayedAt - recognized.At : TimeSpan.Zero);
        }

        return [change];
    }

    private void ApplyState(SessionStateChanged state)
    {
        switch (state.State)
        {
            // Only the first Running starts the clock. Repeated Running notices keep the first
            // timestamp, and once frozen a later Running cannot restart it.
            case SessionState.Running when !_running && _frozenElapsed is null:
                _running = true;
                _runningTimestamp = _timeProvider.GetTimestamp();
                _runningAt = state.At;
                break;

            case SessionState.Stopping or SessionState.Stopped or SessionState.Faulted:
                // Freezes on the first stop-like state only, so Stopping and then Stopped keep the
                // earlier value. Without a Running before it, nothing freezes and Elapsed stays
                // zero.
                if (_running && _frozenElapsed is null)
                {
                    _frozenElapsed = _timeProvider.GetElapsedTime(_runningTimestamp);
                }
                break;
        }
    }

    private void ApplyStorage(StorageNotice storage)
    {
        switch (storage.Kind)
        {
            // A new write failure replaces the earlier storage warning rather than adding a second
            // one.
            case StorageNoticeKind.WriteFailed:
                SetWarning("storage", UiText.Get("Errors_Storage_Failed", _culture));
                break;

            case StorageNoticeKind.Recovered:
                _warnings.RemoveAll(warning => warning.Key == "storage");
                break;

            case StorageNoticeKind.Broken:
                _warnings.RemoveAll(warning => warning.Key == "storage");
                // Replaces the transient storage warning with a fixed line. Nothing in this class
                // clears the flag, so later WriteFailed or Recovered notices do not remove it.
                _storageBroken = true;
                break;
        }
    }

    private void SetWarning(string key, string text)
    {
        // Dedupes by key and moves the entry to the end, so a repeated warning counts as the
        // newest when Warnings trims.
        _warnings.RemoveAll(warning => warning.Key == key);
        _warnings.Add((key, text));
    }

    private ChannelView ChannelOf(AudioChannelKind channel, AudioSourceStatus status)
    {
        var (indicator, key) = status.State switch
        {
            AudioSourceState.Starting => (ChannelIndicator.Starting, "Feed_Channel_Starting"),
            AudioSourceState.Capturing => (ChannelIndicator.Capturing, "Feed_Channel_Capturing"),
            AudioSourceState.Reconnecting => (ChannelIndicator.Reconnecting, "Feed_Channel_Reconnecting"),
            AudioSourceState.NoDevice => (ChannelIndicator.NoDevice, "Feed_Channel_NoDevice"),
            AudioSourceState.DeviceBusy => (ChannelIndicator.DeviceBusy, "Feed_Channel_DeviceBusy"),
            AudioSourceState.Failed or AudioSourceState.ProcessExited
                => (ChannelIndicator.Failed, "Feed_Channel_Failed"),
            _ => (ChannelIndicator.Stopped, "Feed_Channel_Stopped")
        };

        var state = UiText.Get(key, _culture);
        // A Capturing channel shows the device name alone. Other states combine the device with
        // the state text, and a blank device name shows the state text only.
        var device = string.IsNullOrWhiteSpace(status.DeviceName)
            ? state
            : indicator == ChannelIndicator.Capturing
                ? status.DeviceName
                : UiText.Format("Feed_ChannelWithDevice", _culture, status.DeviceName, state);

        return new ChannelView(channel, indicator, device);
    }

    private string WarningText(PipelineWarningCode code)
    {
        // Any code not listed, including one added later, shows the stored-audio text.
        var key = code switch
        {
            PipelineWarningCode.CaptureOverflow => "Errors_Warning_CaptureOverflow",
            PipelineWarningCode.TimelineDiscontinuity => "Errors_Warning_TimelineDiscontinuity",
            PipelineWarningCode.SttBacklogDropped => "Errors_Warning_SttBacklogDropped",
            PipelineWarningCode.StopDrainIncomplete => "Errors_Warning_StopDrainIncomplete",
            PipelineWarningCode.OutputWriteFailed => "Errors_Warning_OutputWriteFailed",
            PipelineWarningCode.DefaultDeviceMismatch => "Errors_Warning_DefaultDeviceMismatch",
            PipelineWarningCode.DeviceFallback => "Errors_Warning_DeviceFallback",
            PipelineWarningCode.SilenceRendererUnavailable => "Errors_Warning_SilenceRendererUnavailable",
            PipelineWarningCode.EchoCancellationUnavailable => "Errors_Warning_EchoCancellationUnavailable",
            PipelineWarningCode.FormatConversionFallback => "Errors_Warning_FormatConversionFallback",
            PipelineWarningCode.ProcessLoopbackTargetExited => "Errors_Warning_ProcessLoopbackTargetExited",
            PipelineWarningCode.LowTotalMemory => "Errors_Warning_LowTotalMemory",
            PipelineWarningCode.LowDiskSpace => "Errors_Warning_LowDiskSpace",
            PipelineWarningCode.DiarizationUnavailable => "Errors_Warning_DiarizationUnavailable",
            PipelineWarningCode.DiarizationAudioFailed => "Errors_Warning_DiarizationAudioFailed",
            _ => "Errors_Warning_StoredAudioFailed"
        };
        return UiText.Get(key, _culture);
    }

    /// <summary>Nearest-rank percentile over the recorded delays; null until one is recorded.</summary>
    private TimeSpan? Percentile(double fraction)
    {
        if (_displayDelays.Count == 0)
        {
            return null;
        }

        var sorted = _displayDelays.Order().ToArray();
        // Nearest-rank index: with 20 delays, ceil(0.95 * 20) - 1 = 18, the 19th smallest. With
        // one delay, ceil(0.95) - 1 = 0.
        var rank = (int)Math.Ceiling(fraction * sorted.Length) - 1;
        // Clamp holds the index inside the array for any fraction.
        return sorted[Math.Clamp(rank, 0, sorted.Length - 1)];
    }
}

/// <summary>Status-view state for the recording screen.</summary>
/// <param name="State">Localised state text; empty hides the row.</param>
/// <param name="Indicator">Visual state is never the only indicator.</param>
/// <param name="CanStop">Available only while recording.</param>
/// <param name="Message">Visible message; empty hides it.</param>
public sealed record RecordingStatusView(
    string State,
    RecordingIndicator Indicator,
    bool CanStop,
    string Message,
    bool CanOpenCall,
    bool CloseWindow);

/// <summary>
/// Maps the IR states onto file-specified visible states and messages.
/// </summary>
public static class RecordingStatusText
{
    /// <summary>
    /// Only a Saved phase with a real session or an unknown phase closes the window. A saved phase
    /// with nothing stored keeps it open to show that message.
    /// </summary>
    public static RecordingStatusView For(
        Services.RecordingPhase phase,
        Services.PreparationResult? preparation,
        RecordingOutcome? outcome,
        bool savingIsSlow,
        CultureInfo? culture = null) =>
        phase switch
        {
            Services.RecordingPhase.Preparing =>
                Running(UiText.Get("Feed_State_Preparing", culture), RecordingIndicator.Busy),
            Services.RecordingPhase.Starting =>
                Running(UiText.Get("Feed_State_Starting", culture), RecordingIndicator.Busy),
            Services.RecordingPhase.Recording =>
                Running(UiText.Get("Feed_State_Recording", culture), RecordingIndicator.Recording),
            Services.RecordingPhase.Stopping => new RecordingStatusView(
                UiText.Get(savingIsSlow ? "Feed_State_StoppingSlow" : "Feed_State_Stopping", culture),
                RecordingIndicator.Busy, false, null, false, false),
            Services.RecordingPhase.Saved when !HasSession(outcome) => new RecordingStatusView(
                string.Empty, RecordingIndicator.None, false,
                UiText.Get("Feed_NothingToSave", culture), false, false),
            Services.RecordingPhase.Saved => new RecordingStatusView(
                string.Empty, RecordingIndicator.None, false, null, false, true),
            Services.RecordingPhase.Failed when HasSession(outcome) &&
                    outcome!.FinalState == SessionState.Faulted => new RecordingStatusView(
                string.Empty, RecordingIndicator.None, false,
                UiText.Get("Feed_Faulted", culture), true, false),
            Services.RecordingPhase.Failed => new RecordingStatusView(
                string.Empty, RecordingIndicator.None, false,
                StartFailed(preparation?.Problem, culture), false, false),
            _ => new RecordingStatusView(
                string.Empty, RecordingIndicator.None, false, null, false, true)
        };

    /// <summary>
    /// A blank or whitespace problem gets the text with no reason. Otherwise the problem is shown
    /// trimmed.
    /// </summary>
    public static string StartFailed(string? problem, CultureInfo? culture = null) =>
        string.IsNullOrWhiteSpace(problem)
            ? UiText.Get("Feed_StartFailedNoReason", culture)
            : UiText.Format("Feed_StartFailed", culture, problem.Trim());

    private static RecordingStatusView Running(string state, RecordingIndicator indicator) =>
        new(state, indicator, CanStop: true, null, false, false);

    /// <summary>True when an audio file and transcript were actually started.</summary>
    public static bool HasSession(RecordingOutcome? outcome) =>
        outcome is { SessionId: not null, Completion.Discarded: false };
}

/// <summary>Footprints of the recording window in its views.</summary>
public static class RecordingWindowGeometry
{
    /// <summary>Mirrors the feed's minimum window in device-independent pixels.</summary>
    public const double FeedWidth = 960;
    public const double FeedHeight = 720;
    public const double FeedMinimumWidth = 720;
    public const double FeedMinimumHeight = 480;

    /// <summary>The compact dock's footprint in device-independent pixels.</summary>
    public const double DockWidth = 420;

    /// <summary>
    /// Room over the work-area height - on top of the frame and the taskbar.
    /// </summary>
    public const double DockMaximumHeight = 900;

    /// <summary>Lowest width the dock may be stretched to before it needs more room.</summary>
    public const double DockMinimumWidth = 320;

    /// <summary>
    /// Lowest height the dock may be stretched to: rows and a part of the history, kept
    /// usable the way the feed keeps its own minimum.
    /// </summary>
    public const double DockMinimumHeight = 360;

    /// <summary>
    /// The height the dock asks for at a work-area height, no more than that height.
    /// </summary>
    public static double DockHeight(double workAreaHeightDip) =>
        workAreaHeightDip > 0 ? Math.Min(workAreaHeightDip, DockMaximumHeight) : FeedHeight;

    /// <summary>The footprint the recording window asks for in a view.</summary>
    public static double Width(Core.Settings.RecordingView view) =>
        view == Core.Settings.RecordingView.Dock ? DockWidth : FeedWidth;

    /// <summary>
    /// Every view other than Dock uses the feed's sizes.
    /// </summary>
    public static double MinimumWidth(Core.Settings.RecordingView view) =>
        view == Core.Settings.RecordingView.Dock ? DockMinimumWidth : FeedMinimumWidth;

    public static double MinimumHeight(Core.Settings.RecordingView view) =>
        view == Core.Settings.RecordingView.Dock ? DockMinimumHeight : FeedMinimumHeight;
}
