/*
 * Handles one overlap moment end to end. It reads a window of mixed audio around the overlap,
 * splits it into two streams and matches both against the mix RMS. It then recognizes each stream,
 * picks which stream carries the main utterance, embeds both streams, measures speech in the other
 * stream and hands everything to the rule-based decision. It then re-recognizes the main stream,
 * splicing it into the full utterance audio when the window is shorter, to get refined text. Stage
 * failures become OverlapMomentException tagged with a failure kind, while cancellation and
 * out-of-memory errors pass through unwrapped.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using torraVik.Core.Speech;

namespace torraVik.Core.Overlaps;

/// <summary>
/// Carries the failure kind for callers, and its message is that kind's name.
/// </summary>
internal sealed class OverlapMomentException(OverlapFailure failure, Exception cause) : Exception(failure.ToString(), cause)
{
	public OverlapFailure Failure { get; } = failure;
}

internal sealed class OverlapMomentRunner(
	OverlapEngines engines,
	IOverlapAudio audio,
	OverlapRules rules,
	ILogger logger,
	string? dumpDirectory = null
)
{
	/// <summary>
	/// At 16 samples per millisecond, 80 samples is a 5 ms crossfade.
	/// </summary>
	public const int DefaultCrossfadeSamples = 80;
	/// <summary>
	/// 16 samples per millisecond means 16 kHz audio, and every millisecond and sample conversion
	/// in this class depends on it.
	/// </summary>
	private const int SamplesPerMillisecond = 16;
	private readonly OverlapEngines _engines = engines;
	private readonly IOverlapAudio _audio = audio;
	private readonly OverlapRules _rules = rules;
	private readonly ILogger _logger = logger;
	private readonly string? _dumpDirectory = dumpDirectory;

	public async Task<OverlapMomentComputation> RunAsync(OverlapMomentInput input, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();

		var (mix, windowStartMs) = ReadMix(input);
		cancellationToken.ThrowIfCancellationRequested();
		var separation = await Stage(OverlapFailure.SeparationFailed, () => _engines.Separator.SeparateAsync(mix, cancellationToken)!).ConfigureAwait(false);
		// Later steps assume both streams line up sample for sample with the mix, including the
		// concatenation offsets in EmbedBothAsync and the splice offset.
		if (separation.First.Length != mix.Length || separation.Second.Length != mix.Length)
		{
			throw new OverlapMomentException(OverlapFailure.SeparationFailed, new InvalidDataException("Длина потоков разделения не равна длине смеси."));
		}

		// Both streams are matched against the mix RMS before they are dumped, recognized and
		// embedded.
		var mixRms = OverlapStreams.Rms(mix);
		OverlapStreams.MatchLoudness(separation.First, mixRms);
		OverlapStreams.MatchLoudness(separation.Second, mixRms);
		OverlapDump.Write(_dumpDirectory, input.Sequence, mix, separation.First, separation.Second, _logger);
		cancellationToken.ThrowIfCancellationRequested();
		// Recognition is synchronous, so it runs on the thread pool, and a null Text becomes an
		// empty string.
		var firstText = await Stage(OverlapFailure.RecognitionFailed, () => Task.Run(() => _engines.Speech.Recognizer.Recognize(separation.First).Text ?? string.Empty, cancellationToken)).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		var secondText = await Stage(OverlapFailure.RecognitionFailed, () => Task.Run(() => _engines.Speech.Recognizer.Recognize(separation.Second).Text ?? string.Empty, cancellationToken)).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();

		// A pick of 0 makes First the main stream, and any other value makes Second the main
		// stream.
		var pick = OverlapDecisions.PickMainStream(input.MainText, firstText, secondText);
		var secondStream = pick == 0 ? separation.Second : separation.First;
		var mainStream = pick == 0 ? separation.First : separation.Second;
		var candidateMainText = pick == 0 ? firstText : secondText;
		// Embedding always uses First then Second in that order, regardless of the pick, so the
		// vectors line up with firstText and secondText.
		var (firstVector, secondVector) = await Stage(OverlapFailure.EmbeddingFailed, () => EmbedBothAsync(separation, cancellationToken)).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		// Speech is measured only on the stream that is not main, and the detector is created and
		// disposed for each moment.
		var speech = await Stage(OverlapFailure.RecognitionFailed, () => Task.Run(() =>
		{
			using var vad = _engines.Speech.CreateVoiceActivityDetector(new VadOptions());
			return OverlapStreams.MeasureSpeech(secondStream, vad, cancellationToken);
		}, cancellationToken)).ConfigureAwait(false);
		// Decide is synchronous and is wrapped only so that its exceptions are reported as
		// Unexpected.
		var decision = await Stage(OverlapFailure.Unexpected, () => Task.FromResult(OverlapDecisions.Decide(new OverlapDecisionInput(input.MainText, firstText, secondText, firstVector, secondVector, speech.Samples, input.OwnGroup, input.MainSamples, input.MainUtteranceVector, input.MainMovedManually, input.Centroids), _rules))).ConfigureAwait(false);

		// Passing the main stream's text lets the non-splicing path skip a second recognition of
		// the same audio.
		var refinement = await SpliceAndRecognizeAsync(
			input.Sequence,
			new OverlapRefinementContext(input.StartMs, input.EndMs, windowStartMs, input.MainText, input.HasManualEdits),
			mainStream,
			alreadyRecognizedMainText: candidateMainText,
			cancellationToken).ConfigureAwait(false);
		var refinedMainText = refinement.State == OverlapRefinementState.None ? null : refinement.RefinedText;
		decision = decision with { MainRefinedText = refinedMainText, RefinementState = refinement.State };

		// Start rounds down and end rounds up. For example, speech from sample 33 to 33 in a
		// window starting at 1000 ms gives 1002 ms to 1003 ms.
		var voiceStart = windowStartMs + speech.Start / SamplesPerMillisecond;
		var voiceEnd = windowStartMs + (speech.End + SamplesPerMillisecond - 1) / SamplesPerMillisecond;
		voiceEnd = Math.Max(voiceEnd, voiceStart);
		_logger.LogDebug("Момент (реплика {Sequence}): окно {WindowMs} мс, речь второго потока {SpeechSamples} отсчётов, исход {Outcome}, уточнение {RefinementState}",
			input.Sequence, mix.Length / SamplesPerMillisecond, speech.Samples, decision.Outcome, refinement.State);
		return new OverlapMomentComputation(
			decision,
			secondStream,
			mainStream,
			TimeSpan.FromMilliseconds(voiceStart),
			TimeSpan.FromMilliseconds(voiceEnd),
			TimeSpan.FromMilliseconds(mix.Length / SamplesPerMillisecond),
			refinedMainText,
			refinement.State);
	}

	public static float[] SpliceAudio(float[] fullUtteranceAudio, float[] mainStream, int offsetSamples, int crossfadeSamples = DefaultCrossfadeSamples) =>
		OverlapStreams.SpliceAudio(fullUtteranceAudio, mainStream, offsetSamples, crossfadeSamples);

	public async Task<OverlapTextRefinement> SpliceAndRecognizeAsync(
		long sequence,
		OverlapRefinementContext context,
		float[] mainStream,
		string? alreadyRecognizedMainText = null,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var stopwatch = Stopwatch.StartNew();
		// For example, an utterance from 1000 to 4000 ms is 48000 samples, so a 32000-sample main
		// stream needs splicing.
		var utteranceSamples = (context.UtteranceEndMs - context.UtteranceStartMs) * SamplesPerMillisecond;
		var requiresSplicing = utteranceSamples > mainStream.Length;
		float[]? splicedAudio = null;
		string fullRecognizedText;
		if (!requiresSplicing)
		{
			// The caller's text is reused only here, because spliced audio differs from the main
			// stream alone.
			fullRecognizedText = alreadyRecognizedMainText is null
				? await Stage(OverlapFailure.RecognitionFailed, () => Task.Run(() => _engines.Speech.Recognizer.Recognize(mainStream).Text ?? string.Empty, cancellationToken)).ConfigureAwait(false)
				: alreadyRecognizedMainText;
		}
		else
		{
			float[] full;
			try
			{
				full = _audio.Read(sequence, context.UtteranceStartMs, context.UtteranceEndMs);
			}
			catch (Exception error) when (error is OverlapAudioException or ArgumentOutOfRangeException or IOException)
			{
				throw new OverlapMomentException(OverlapFailure.AudioUnreadable, error);
			}

			// This is the position of the window inside the utterance. A window starting at 2500
			// ms in an utterance starting at 1000 ms gives 24000 samples.
			var offsetSamples = (int)((context.WindowStartMs - context.UtteranceStartMs) * SamplesPerMillisecond);
			splicedAudio = SpliceAudio(full, mainStream, offsetSamples, DefaultCrossfadeSamples);
			cancellationToken.ThrowIfCancellationRequested();
			fullRecognizedText = await Stage(OverlapFailure.RecognitionFailed, () => Task.Run(() => _engines.Speech.Recognizer.Recognize(splicedAudio).Text ?? string.Empty, cancellationToken)).ConfigureAwait(false);
		}

		var currentText = context.CurrentUtteranceText ?? string.Empty;
		// The state is None when the normalized texts match or the cleaned result is empty.
		// Otherwise it is Suggested when the user has manual edits, and Applied when not.
		var state = string.Equals(OverlapText.Normalize(fullRecognizedText), OverlapText.Normalize(currentText), StringComparison.Ordinal)
			? OverlapRefinementState.None
			: OverlapDecisions.CleanText(fullRecognizedText) is { Length: > 0 }
			? context.HasManualEdits ? OverlapRefinementState.Suggested : OverlapRefinementState.Applied
			: OverlapRefinementState.None;
		// For None the current text is returned unchanged.
		var refinedText = state == OverlapRefinementState.None ? currentText : OverlapDecisions.CleanText(fullRecognizedText);
		stopwatch.Stop();
		return new OverlapTextRefinement(refinedText, currentText, state, requiresSplicing, stopwatch.Elapsed, splicedAudio);
	}

	public Task<OverlapTextRefinement> SpliceAndRecognizeAsync(OverlapMomentInput input, float[] mainStream, long windowStartMs, string? alreadyRecognizedMainText = null, CancellationToken cancellationToken = default) =>
		SpliceAndRecognizeAsync(input.Sequence, new OverlapRefinementContext(input.StartMs, input.EndMs, windowStartMs, input.MainText, input.HasManualEdits), mainStream, alreadyRecognizedMainText, cancellationToken);

	/// <summary>
	/// These synchronous wrappers block on the async path and cannot be cancelled.
	/// </summary>
	public OverlapTextRefinement SpliceAndRecognize(OverlapMomentInput input, float[] mainStream, long windowStartMs, string? alreadyRecognizedMainText = null) =>
		SpliceAndRecognizeAsync(input, mainStream, windowStartMs, alreadyRecognizedMainText, CancellationToken.None).GetAwaiter().GetResult();

	public OverlapTextRefinement SpliceAndRecognize(long sequence, OverlapRefinementContext context, float[] mainStream, string? alreadyRecognizedMainText = null) =>
		SpliceAndRecognizeAsync(sequence, context, mainStream, alreadyRecognizedMainText, CancellationToken.None).GetAwaiter().GetResult();

	private (float[] Samples, long WindowStartMs) ReadMix(OverlapMomentInput input)
	{
		var utteranceSamples = (input.EndMs - input.StartMs) * SamplesPerMillisecond;
		// This is the overlap midpoint relative to the utterance start. With StartMs 1000,
		// OverlapStartMs 3000 and OverlapMs 400, it is (3200 − 1000) × 16 = 35200 samples.
		var overlapSamples = (input.OverlapStartMs + input.OverlapMs / 2 - input.StartMs) * SamplesPerMillisecond;
		var (offset, count) = OverlapStreams.Window(utteranceSamples, overlapSamples, _rules.MaxSeparationSamples);
		var windowStartMs = input.StartMs + offset / SamplesPerMillisecond;
		// A short utterance is read to its end, while a longer one ends where the computed window
		// count ends.
		var windowEndMs = utteranceSamples <= _rules.MaxSeparationSamples
			? input.EndMs
			: windowStartMs + count / SamplesPerMillisecond;
		try
		{
			var samples = _audio.Read(input.Sequence, windowStartMs, windowEndMs);
			return (samples, windowStartMs);
		}
		catch (Exception error) when (error is OverlapAudioException or ArgumentOutOfRangeException or IOException)
		{
			throw new OverlapMomentException(OverlapFailure.AudioUnreadable, error);
		}
	}

	private async Task<(float[] FirstVector, float[] SecondVector)> EmbedBothAsync(VoiceSeparation separation, CancellationToken cancellationToken)
	{
		// First and Second are packed into one buffer, and the two spans address each half so that
		// a single embedder call yields two vectors.
		var stream = new float[separation.First.Length * 2];
		Buffer.BlockCopy(separation.First, 0, stream, 0, separation.First.Length * sizeof(float));
		Buffer.BlockCopy(separation.Second, 0, stream, separation.First.Length * sizeof(float), separation.Second.Length * sizeof(float));
		var vectors = await _engines.Embedder.EmbedAsync(
			stream,
			[new Diarization.InputSpan(0, separation.First.Length), new Diarization.InputSpan(separation.First.Length, separation.Second.Length)],
			cancellationToken).ConfigureAwait(false);
		return vectors.Count == 2 ? (vectors[0], vectors[1]) : throw new InvalidDataException("Эмбеддер вернул не два вектора.");
	}

	/// <summary>
	/// Cancellation is rethrown as is, out-of-memory errors bypass the filter and propagate
	/// unwrapped, and every other error is wrapped with the given failure kind.
	/// </summary>
	private static async Task<T> Stage<T>(OverlapFailure failure, Func<Task<T>> run)
	{
		try
		{
			return await run().ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception error) when (!IsOutOfMemory(error))
		{
			throw new OverlapMomentException(failure, error);
		}
	}

	/// <summary>
	/// Counts both the runtime's out-of-memory error and speech engine errors flagged as
	/// out-of-memory.
	/// </summary>
	internal static bool IsOutOfMemory(Exception error) => error is OutOfMemoryException || (error is SpeechEngineException engineError && engineError.IsOutOfMemory);
}
