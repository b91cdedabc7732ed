/*
 * Defines the integer exit codes an overlap worker process reports and maps each
 * OverlapWorkerError onto one of them, with several related errors sharing a single code.
 */
namespace torraVik.Core.Overlaps.Worker;

// Записи сообщений исполнителя наложений объявлены в OverlapWorkerProtocol.cs.

public static class OverlapWorkerExitCodes
{
    public const int Finished = 0;
    public const int Unexpected = 1;
    public const int BadArguments = 2;
    public const int ModelsUnavailable = 3;
    public const int ModelsCorrupted = 4;
    public const int StoreUnavailable = 7;
    public const int SessionUnavailable = 8;
    public const int EngineFailed = 10;
    public const int Interrupted = 11;

    /// <summary>
    /// Session-side errors collapse to SessionUnavailable and engine-side errors to EngineFailed,
    /// so DiarizationInProgress yields 8 and OutOfMemory yields 10; any value not listed, including
    /// future enum members, falls through to Unexpected (1).
    /// </summary>
    public static int For(OverlapWorkerError error) => error switch
    {
        OverlapWorkerError.BadArguments => BadArguments,
        OverlapWorkerError.ModelsUnavailable => ModelsUnavailable,
        OverlapWorkerError.ModelsCorrupted => ModelsCorrupted,
        OverlapWorkerError.StoreUnavailable => StoreUnavailable,
        OverlapWorkerError.SessionNotFound
            or OverlapWorkerError.OverlapProcessingInProgress
            or OverlapWorkerError.DiarizationInProgress
            or OverlapWorkerError.AudioUnavailable => SessionUnavailable,
        OverlapWorkerError.RuntimeMismatch
            or OverlapWorkerError.EngineFailed
            or OverlapWorkerError.OutOfMemory => EngineFailed,
        _ => Unexpected
    };
}

/// <summary>
/// Pairs the chosen exit code with a flag recording whether native work was abandoned.
/// </summary>
public sealed record OverlapWorkerExit(int ExitCode, bool NativeAbandoned);
