/*
 * Diarizes one audio file without touching a stored session. The input is loaded and capped by the
 * options, the engine turns its samples into speaker segments, and the segments are mapped to
 * utterance assignments. An optional embedder may then rewrite those assignments before overlaps
 * are detected. The run ends early as Skipped when loading yields no input or assignment yields
 * nothing, and every result reports time measured from one shared start timestamp. Diagnostic
 * dumps of the input and the raw segments go to the options' diagnostics directory between steps.
 */
using System.Diagnostics;
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Settings;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace torraVik.Core.Diarization;

/// <summary>
/// Разметка одного аудиофайла по говорящим: чтение входа, прогон движка разметки, назначение
/// реплик говорящим, необязательное уточнение по эмбеддингам и поиск перекрытий речи.
/// Сессию в базе прогон не ведёт: <see cref="DiarizationResult.SessionId"/> у итога пуст.
/// </summary>
public static class DiarizationRunner
{
    /// <summary>
    /// Прогон без уточнения назначений по эмбеддингам.
    /// </summary>
    public static Task<DiarizationResult> RunAsync(
        string audioPath,
        ISpeakerDiarizer diarizer,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
        => RunAsync(audioPath, diarizer, embedder: null, options, progress, cancellationToken);

    /// <summary>
    /// This is the full pipeline; a null embedder skips refinement and leaves the refinement
    /// summary null in the result.
    /// </summary>
    public static async Task<DiarizationResult> RunAsync(
        string audioPath,
        ISpeakerDiarizer diarizer,
        IUtteranceEmbedder? embedder,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPath);
        ArgumentNullException.ThrowIfNull(diarizer);
        ArgumentNullException.ThrowIfNull(options);
        // Options are validated before the cancellation check and any loading, so invalid options
        // throw even when the token is already cancelled.
        options.Validate();

        cancellationToken.ThrowIfCancellationRequested();
        long started = Stopwatch.GetTimestamp();

        // Reading is reported with zero counts before any loading starts.
        progress?.Report(new DiarizationProgress(DiarizationPhase.Reading, 0, 0));

        var load = await DiarizationInput.LoadAsync(audioPath, options.MaxInput, sessionId: null, cancellationToken).ConfigureAwait(false);
        DiarizationInput? input = load.Input;
        // A null input means loading chose to skip, and its reason and measured speech pass
        // through unchanged.
        if (input is null)
        {
            return Skipped(load.SkipReason, load.Speech, started);
        }

        DiarizationDump.WriteInput(options.DiagnosticsDirectory, input);

        IReadOnlyList<SpeakerSegment> segments = await DiarizeAsync(diarizer, input, options, progress, cancellationToken).ConfigureAwait(false);
        DiarizationDump.WriteSegments(options.DiagnosticsDirectory, segments);

        // Assignment works from the raw engine segments, and a null result is reported as a
        // NoSpeakers skip.
        SpeakerAssignmentResult? assignment = SpeakerAssigner.Assign(input, segments);
        if (assignment is null)
        {
            return Skipped(DiarizationReason.NoSpeakers, input.Speech, started);
        }

        DiarizationRefinement? refinement = null;
        if (embedder is not null)
        {
            RefinedAssignment refined = await AssignmentRefinement.RefineAsync(
                input, assignment, embedder, options, progress, NullLogger.Instance, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The refined assignment replaces the original, so the counts, assignments and overlap
            // detection below all use the refined version.
            assignment = refined.Assignment;
            refinement = refined.Summary;
        }

        // Overlap detection is timed on its own so its cost shows separately, while the total
        // Processing time still includes it.
        long overlapStarted = Stopwatch.GetTimestamp();
        IReadOnlyList<OverlapDetection> overlaps = OverlapDetector.Detect(
            input, segments, assignment, OverlapRules.Default);
        TimeSpan overlapTime = Stopwatch.GetElapsedTime(overlapStarted);

        // SessionId is null, Kept is zero and AudioErased is false on this path, and Processing
        // spans everything from the start timestamp, including loading.
        return new DiarizationResult(
            SessionId: null,
            State: DiarizationState.Completed,
            Reason: DiarizationReason.None,
            Speakers: assignment.Speakers,
            Assigned: assignment.Assigned,
            Kept: 0,
            Unassigned: assignment.Unassigned,
            Input: input.Speech,
            Processing: Stopwatch.GetElapsedTime(started),
            Assignments: assignment.Assignments,
            AudioErased: false,
            Refinement: refinement,
            OverlapDetections: overlaps,
            OverlapDetectionTime: overlapTime);
    }

    /// <summary>
    /// Only SpeechEngineException is wrapped, as EngineFailed with the engine's message and the
    /// original as the inner exception; cancellation and any other exception propagate unchanged.
    /// </summary>
    private static async Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        ISpeakerDiarizer diarizer,
        DiarizationInput input,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            return await diarizer.DiarizeAsync(input.Samples, options, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (SpeechEngineException e)
        {
            throw new DiarizationException(DiarizationErrorCode.EngineFailed, sessionId: null, $"Сбой движка разметки: {e.Message}", e);
        }
    }

    /// <summary>
    /// Builds a skip result with zeroed counts, empty assignments and no refinement or overlap
    /// arguments, while Processing still counts the time spent before the skip, such as loading.
    /// </summary>
    private static DiarizationResult Skipped(DiarizationReason reason, TimeSpan input, long started)
        => new(
            SessionId: null,
            State: DiarizationState.Skipped,
            Reason: reason,
            Speakers: 0,
            Assigned: 0,
            Kept: 0,
            Unassigned: 0,
            Input: input,
            Processing: Stopwatch.GetElapsedTime(started),
            Assignments: [],
            AudioErased: false);
}
