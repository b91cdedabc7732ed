/*
 * Defines the message records a diarization worker sends, all deriving from
 * DiarizationWorkerMessage. It also defines the worker's process exit codes and the record that
 * describes how a worker process ended. The message records are written out as explicit
 * constructors, init properties and Deconstruct methods in the same shape as positional records,
 * so they can be built and pattern-matched positionally. WorkerMessageJson serializes and parses
 * these records field by field, so a field added here has to be added there too.
 */
namespace torraVik.Core.Diarization.Worker;

using System;
using System.Collections.Generic;

using torraVik.Core.Storage;

/// <summary>Cumulative progress of a diarization phase.</summary>
public sealed record WorkerProgress : DiarizationWorkerMessage
{
    /// <summary>
    /// The only check made on these counts, when they are parsed, is that they fit an int; neither
    /// this constructor nor the parser compares Processed with Total.
    /// </summary>
    public WorkerProgress(DiarizationPhase Phase, int Processed, int Total)
    {
        this.Phase = Phase;
        this.Processed = Processed;
        this.Total = Total;
    }
    public DiarizationPhase Phase { get; init; }
    public int Processed { get; init; }
    public int Total { get; init; }

    /// <summary>
    /// Parameters come out in constructor order, so a positional pattern such as WorkerProgress(var
    /// phase, var done, var total) binds the right values.
    /// </summary>
    public void Deconstruct(out DiarizationPhase Phase, out int Processed, out int Total)
    {
        Phase = this.Phase;
        Processed = this.Processed;
        Total = this.Total;
    }
}

/// <summary>The terminal outcome of a run: counts, timings and audio removal.</summary>
public sealed record WorkerFinished : DiarizationWorkerMessage
{
    /// <summary>
    /// Names and Overlaps default to null. When they are null, the serializer leaves their keys out
    /// entirely.
    /// </summary>
    public WorkerFinished(DiarizationState State, DiarizationReason Reason,
        int Speakers, int Assigned, int Kept, int Unassigned,
        TimeSpan Input, TimeSpan Processing,
        bool AudioErased, DiarizationSource Source,
        IReadOnlyList<SpeakerNameOutcome>? Names = null,
        OverlapRecount? Overlaps = null)
    {
        this.State = State;
        this.Reason = Reason;
        this.Speakers = Speakers;
        this.Assigned = Assigned;
        this.Kept = Kept;
        this.Unassigned = Unassigned;
        // Both durations cross the process boundary as rounded whole milliseconds, so precision
        // below one millisecond does not survive a round trip.
        this.Input = Input;
        this.Processing = Processing;
        this.AudioErased = AudioErased;
        this.Source = Source;
        this.Names = Names;
        this.Overlaps = Overlaps;
    }

    public DiarizationState State { get; init; }
    public DiarizationReason Reason { get; init; }
    public int Speakers { get; init; }
    public int Assigned { get; init; }
    public int Kept { get; init; }
    public int Unassigned { get; init; }
    public TimeSpan Input { get; init; }
    public TimeSpan Processing { get; init; }
    public bool AudioErased { get; init; }
    // The run's source.
    public DiarizationSource Source { get; init; }
    // Speaker name outcomes; null when absent.
    public IReadOnlyList<SpeakerNameOutcome>? Names { get; init; }
    // Overlap recount; null when absent, like Names.
    public OverlapRecount? Overlaps { get; init; }

    /// <summary>
    /// All twelve values come out in constructor order, including the two optional ones, which may
    /// be null.
    /// </summary>
    public void Deconstruct(out DiarizationState State, out DiarizationReason Reason,
        out int Speakers, out int Assigned, out int Kept, out int Unassigned,
        out TimeSpan Input, out TimeSpan Processing,
        out bool AudioErased, out DiarizationSource Source,
        out IReadOnlyList<SpeakerNameOutcome>? Names,
        out OverlapRecount? Overlaps)
    {
        State = this.State;
        Reason = this.Reason;
        Speakers = this.Speakers;
        Assigned = this.Assigned;
        Kept = this.Kept;
        Unassigned = this.Unassigned;
        Input = this.Input;
        Processing = this.Processing;
        AudioErased = this.AudioErased;
        Source = this.Source;
        Names = this.Names;
        Overlaps = this.Overlaps;
    }
}

/// <summary>A clean stop after an interruption.</summary>
public sealed record WorkerInterrupted : DiarizationWorkerMessage;

/// <summary>A failure, with its classified error and message.</summary>
public sealed record WorkerFailed : DiarizationWorkerMessage
{
    /// <summary>
    /// Parsing requires both fields; a failure line without a string "message" is rejected as a
    /// whole.
    /// </summary>
    public WorkerFailed(DiarizationWorkerError Error, string Message)
    {
        this.Error = Error;
        this.Message = Message;
    }
    public DiarizationWorkerError Error { get; init; }
    public string Message { get; init; }

    public void Deconstruct(out DiarizationWorkerError Error, out string Message)
    {
        Error = this.Error;
        Message = this.Message;
    }
}

/// <summary>
/// The worker's process exit codes. Code 3 means no usable model tree
/// (models unavailable or a model path that cannot be encoded).
/// </summary>
public static class DiarizationWorkerExitCodes
{
    /// <summary>
    /// These are process exit codes, separate from the JSON messages.
    /// </summary>
    public const int Success = 0;
    public const int Unexpected = 1;
    public const int BadArguments = 2;
    public const int ModelsUnavailable = 3;
    public const int ModelsCorrupted = 4;
    public const int StoreUnavailable = 7;
    public const int SessionUnavailable = 8;
    public const int Failed = 10;
    public const int Interrupted = 11;

    /// <summary>
    /// Several errors share one code; for example, ModelPathEncoding maps to 3 and SessionInUse to
    /// 8, so the exact error can't be recovered from the code alone. Any error not listed here
    /// gives Unexpected (1). Success and Interrupted are never returned by this mapping.
    /// </summary>
    internal static int For(DiarizationWorkerError error) => error switch
    {
        DiarizationWorkerError.BadArguments => BadArguments,
        DiarizationWorkerError.ModelsUnavailable
            or DiarizationWorkerError.ModelPathEncoding => ModelsUnavailable,
        DiarizationWorkerError.ModelsCorrupted => ModelsCorrupted,
        DiarizationWorkerError.StoreUnavailable => StoreUnavailable,
        DiarizationWorkerError.SessionNotFound
            or DiarizationWorkerError.SessionInUse
            or DiarizationWorkerError.DiarizationInProgress => SessionUnavailable,
        DiarizationWorkerError.AudioMissing
            or DiarizationWorkerError.AudioUnreadable
            or DiarizationWorkerError.EngineFailed => Failed,
        _ => Unexpected,
    };
}

/// <summary>How one worker process ended.</summary>
public readonly record struct DiarizationWorkerExit(
    int ExitCode, bool NativeAbandoned);
