using torraVik.Core.Models;

namespace torraVik.WinApp.Services;

/// <summary>
/// Is anything running right now that should keep the process alive?
/// Recording, the diarization run, the user's overlap work and model setup are read
/// from their own services. A user's export or deletion, first-run setup and exiting
/// are marked here through <see cref="Begin"/>. Everything that shows the state reads
/// <see cref="Reason"/>, so it all flips together when any of them finishes.
/// </summary>
public sealed class AppActivity : IDisposable
{
    private readonly RecordingController _recording;
    private readonly DiarizationController _diarization;
    private readonly OverlapController? _overlaps;
    private readonly ModelSetupService? _modelSetup;
    private readonly UiPoster _post;
    private ActivityKind? _reason;
    private bool _disposed;

    /// <summary>One lock owns every mark counter: Export and Deletion can run at once and must not lose increments.</summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// One counter per ActivityKind, indexed by its int value, so the enum's values must run from
    /// zero without gaps.
    /// </summary>
    private readonly int[] _marks = new int[Enum.GetValues<ActivityKind>().Length];

    /// <param name="overlaps">The overlap service itself, which knows whether the user's own work is still pending.</param>
    public AppActivity(
        RecordingController recording,
        DiarizationController diarization,
        ModelSetupService? modelSetup,
        UiPoster post,
        OverlapController? overlaps = null)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(diarization);
        ArgumentNullException.ThrowIfNull(post);

        _recording = recording;
        _diarization = diarization;
        _modelSetup = modelSetup;
        _overlaps = overlaps;
        _post = post;
        // Seeded before subscribing, so the first Recompute compares against the real starting
        // state and the initial state raises no Changed.
        _reason = Compute();

        recording.PhaseChanged += OnRecordingPhaseChanged;
        diarization.StateChanged += OnDiarizationStateChanged;
        if (overlaps is not null)
            overlaps.StateChanged += OnOverlapStateChanged;
        if (modelSetup is not null)
            modelSetup.Changed += OnModelsChanged;
    }

    /// <summary>Nothing worth warning about.</summary>
    public bool IsFree => Reason is null;

    /// <summary>
    /// The user-facing reason, computed from the real services each time it is read,
    /// so no path can leave a stale mark behind.
    /// </summary>
    /// <remarks>
    /// Evaluated in order, first match: Recording, Diarization, Overlaps, then the
    /// user's own marks (Export, Deletion), then Models (download / verify), then
    /// FirstRun and Exiting.
    /// </remarks>
    public ActivityKind? Reason => Compute();

    /// <summary>Raised on the UI thread, once for each actual change of <see cref="Reason"/>.</summary>
    public event Action? Changed;

    /// <summary>A user operation (export, deletion) that should keep the close warning until it finishes.</summary>
    /// <remarks>
    /// Nested begins of one kind are reference-counted: two overlapping deletions or
    /// exports must not let the first finisher mark the app idle while the other is
    /// still running. The returned mark is the only way to clear.
    /// Recording, diarization, overlaps and models are declared by their own services
    /// and are already folded into <see cref="Reason"/>, so a caller-named begin for
    /// them is refused rather than quietly ignored.
    /// </remarks>
    public IDisposable Begin(ActivityKind kind)
    {
        // Compute never reads counters for these kinds, so a mark for one of them would have no
        // effect.
        if (kind is ActivityKind.Recording or ActivityKind.Diarization
            or ActivityKind.Overlaps or ActivityKind.Models)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "Запись, разметка, обработка спорных моментов и модели берутся из служб, а не отмечаются.");
        }

        lock (_gate)
        {
            _marks[(int)kind]++;
        }
        // The count is already raised, so the Compute inside Recompute sees this mark.
        Recompute();
        return new Mark(this, kind);
    }

    /// <summary>Idempotent: detaches from the services only once.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _recording.PhaseChanged -= OnRecordingPhaseChanged;
        _diarization.StateChanged -= OnDiarizationStateChanged;
        if (_overlaps is not null)
            _overlaps.StateChanged -= OnOverlapStateChanged;
        if (_modelSetup is not null)
            _modelSetup.Changed -= OnModelsChanged;
    }

    private ActivityKind? Compute()
    {
        // Phases not listed here fall through, so a recording that is not running never blocks the
        // other checks.
        var phase = _recording.Phase;
        if (phase is RecordingPhase.Starting or RecordingPhase.Recording
            or RecordingPhase.Stopping or RecordingPhase.Recovering)
        {
            return ActivityKind.Recording;
        }

        // Only the runs the user asked for count here, not background ones.
        if (_diarization.IsBusyWithUserRuns)
            return ActivityKind.Diarization;

        // The user's own overlap work; background work the service still owes does not count.
        if (_overlaps?.HasUserWork ?? false)
            return ActivityKind.Overlaps;

        // Export ranks above Deletion. With one export and two deletions the reason is Export;
        // after the export's mark is disposed it is Deletion until both deletion marks are
        // disposed.
        lock (_gate)
        {
            if (_marks[(int)ActivityKind.Export] > 0)
                return ActivityKind.Export;
            if (_marks[(int)ActivityKind.Deletion] > 0)
                return ActivityKind.Deletion;
        }

        // Without a model setup service, setup is null, matches neither state, and Models never
        // becomes the reason.
        var setup = _modelSetup?.Current.State;
        if (setup is ModelSetupState.Downloading or ModelSetupState.Verifying)
        {
            return ActivityKind.Models;
        }

        // FirstRun and Exiting rank below Models, so a download during first-run setup reports
        // Models until it finishes.
        lock (_gate)
        {
            if (_marks[(int)ActivityKind.FirstRun] > 0)
                return ActivityKind.FirstRun;
            if (_marks[(int)ActivityKind.Exiting] > 0)
                return ActivityKind.Exiting;
        }
        return null;
    }

    /// <summary>
    /// Raises <see cref="Changed"/> through the UI poster, and only on an actual change,
    /// so subscribers never see duplicates.
    /// </summary>
    private void Recompute()
    {
        var next = Compute();
        bool changed;
        lock (_gate)
        {
            // Two nulls compare equal, so recomputing while idle posts nothing.
            changed = !Equals(_reason, next);
            _reason = next;
        }
        if (changed)
        {
            // Changed carries no value. Handlers read Reason when the post runs, so they may see a
            // later state than the one that queued it.
            _post(() => Changed?.Invoke());
        }
    }

    /// <summary>
    /// Arguments are ignored because Compute reads every service again.
    /// </summary>
    private void OnRecordingPhaseChanged(RecordingPhase _) => Recompute();
    private void OnDiarizationStateChanged(long _, DiarizationRunState __) => Recompute();
    private void OnOverlapStateChanged(long _, OverlapQueueState __) => Recompute();
    private void OnModelsChanged(ModelSetupStatus _) => Recompute();

    /// <summary>
    /// Marks are ref-counted by kind rather than clearing a flag, so two overlapping
    /// operations of the same kind cannot clear the reason while the other is still running.
    /// </summary>
    private sealed class Mark(AppActivity owner, ActivityKind kind) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose of the same mark returns here, so one mark can never take away
            // another operation's increment.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            lock (owner._gate)
            {
                // Uses the same gate as Begin, so concurrent begins and ends of one kind never
                // lose a count.
                owner._marks[(int)kind]--;
            }
            owner.Recompute();
        }
    }
}
