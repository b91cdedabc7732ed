using torraVik.Core.Diarization;

namespace torraVik.Core.Recording;

/// <summary>
/// The multi-value outcome of one diarization step: the bounded wait either
/// elapsed (<see cref="Interrupted"/>), completed with the diarizer's result
/// (<see cref="Result"/>), or faulted (<see cref="Failure"/> set).
/// </summary>
/// <param name="Result">
/// The produced base result, or null when none was produced.
/// </param>
/// <param name="EngineAbandoned">
/// True when the step stopped waiting before the engine finished.
/// </param>
/// <param name="EngineLoadDuration">
/// The engine-load duration to report, or null when there is none.
/// </param>
/// <param name="Scan">
/// The overlap scan result for the step, or null when there is none.
/// </param>
public sealed record DiarizationStepOutcome(
    DiarizationResult? Result,
    bool Interrupted,
    Exception? Failure,
    bool EngineAbandoned,
    TimeSpan? EngineLoadDuration,
    OverlapScanResult? Scan = null);
