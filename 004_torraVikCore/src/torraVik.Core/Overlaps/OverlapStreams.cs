/*
 * Prepares re-separated overlap audio for reuse. Window picks a slice of at most maxSamples around
 * an overlap, and SpliceAudio writes a stream back into a copy of the full utterance, with linear
 * crossfades at the joins. Rms and MatchLoudness scale a stream in place to a target RMS level.
 * MeasureSpeech runs a voice activity detector over a stream and sums the voiced samples, the
 * earliest voiced start and the latest voiced end that it reports.
 */
namespace torraVik.Core.Overlaps;
using torraVik.Core.Speech;

internal static class OverlapStreams
{
    private const double LevelEpsilon = 1e-9;
    // A few-millisecond fade at each stitch, so cutting the replacement into the recording
    // does not leave a click.
    public const int DefaultCrossfadeSamples = 80;

    /// <summary>
    /// Centres a slice of maxSamples on the overlap midpoint, then shifts it back inside the
    /// utterance. For example, with 100000 samples and max 32000, a midpoint of 10000 gives -6000,
    /// which clamps to (0, 32000). A midpoint of 95000 gives 79000, which clamps to (68000, 32000).
    /// </summary>
    public static (int Offset, int Count) Window(long utteranceSamples,
                                                 long overlapMidSample,
                                                 int maxSamples)
    {
        // A short utterance is taken whole, so the count can be smaller than maxSamples.
        if (utteranceSamples <= maxSamples)
        {
            return (0, (int)utteranceSamples);
        }

        long start = Math.Clamp(overlapMidSample - maxSamples / 2,
                                0,
                                utteranceSamples - maxSamples);
        return ((int)start, maxSamples);
    }

    // Return a copy of the full utterance's audio with only the re-separated overlap
    // region's samples replaced in. Outside that region the audio is left unchanged.
    public static float[] SpliceAudio(float[] fullUtteranceAudio,
                                      float[] mainStream,
                                      int offsetSamples,
                                      int crossfadeSamples = DefaultCrossfadeSamples)
    {
        ArgumentNullException.ThrowIfNull(fullUtteranceAudio);
        ArgumentNullException.ThrowIfNull(mainStream);

        var fused = new float[fullUtteranceAudio.Length];
        Array.Copy(fullUtteranceAudio, fused, fullUtteranceAudio.Length);
        if (mainStream.Length == 0 || fused.Length == 0)
        {
            return fused;
        }

        // start and count are the part of the stream that lands inside the recording. For example,
        // with 1000 samples, offset 900 and a 200-sample stream, count is 100.
        int start = Math.Clamp(offsetSamples, 0, fused.Length);
        int count = Math.Clamp(offsetSamples + mainStream.Length, 0, fused.Length) - start;
        if (count <= 0)
        {
            return fused;
        }

        // The fade borrows from the recording on either side of the window; a window clamped
        // to either end has nothing to borrow on that side and gets a hard stitch.
        int fadeIn = offsetSamples > 0 ? Math.Clamp(crossfadeSamples, 0, count / 2) : 0;
        // In that example the window runs past the end, so fadeOut is 0 and fadeIn is min(80, 50)
        // = 50. fadeOut is capped at count - fadeIn so the two fades never overlap.
        int fadeOut = offsetSamples + mainStream.Length < fused.Length ? Math.Clamp(crossfadeSamples, 0, count - fadeIn) : 0;

        for (int i = 0; i < fadeIn; i++)
        {
            int target = start + i;
            int source = i;
            // The progress runs from 1/(fade+1) to fade/(fade+1), so neither end of a fade is
            // purely one source.
            float progress = (i + 1f) / (fadeIn + 1f);
            fused[target] = (1 - progress) * fullUtteranceAudio[target] + progress * mainStream[source];
        }

        for (int i = fadeIn; i < count - fadeOut; i++)
        {
            fused[start + i] = mainStream[i];
        }

        for (int i = 0; i < fadeOut; i++)
        {
            int source = count - fadeOut + i;
            int target = start + source;
            float progress = (i + 1f) / (fadeOut + 1f);
            fused[target] = (1 - progress) * mainStream[source] + progress * fullUtteranceAudio[target];
        }

        return fused;
    }

    /// <summary>
    /// Sums in double to keep precision over long streams. An empty array gives 0.
    /// </summary>
    public static double Rms(float[] samples)
    {
        if (samples.Length == 0)
        {
            return 0;
        }

        double sum = 0;
        foreach (float sample in samples)
        {
            sum += (double)sample * sample;
        }
        return Math.Sqrt(sum / samples.Length);
    }

    public static void MatchLoudness(float[] stream, double mixRms)
    {
        // The epsilon keeps a silent stream from dividing by zero. Its samples are all zero, so
        // they stay zero whatever the gain.
        double gain = mixRms / (Rms(stream) + LevelEpsilon);
        for (int i = 0; i < stream.Length; i++)
        {
            double scaled = stream[i] * gain;
            // Clamping to [-1, 1] keeps a large gain from pushing samples past full scale.
            stream[i] = (float)Math.Clamp(scaled, -1, 1);
        }
    }

    public static OverlapSpeechSpan MeasureSpeech(float[] stream,
                                                  IVoiceActivityDetector vad,
                                                  CancellationToken cancellationToken)
    {
        int window = vad.WindowSize;
        var buffer = new float[window];
        int voicedSamples = 0;
        int firstVoiced = -1;
        int end = 0;

        // Feeds the detector fixed windows of WindowSize. The last partial window is zero-padded
        // by clearing the buffer first.
        for (int offset = 0; offset < stream.Length; offset += window)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = Math.Min(window, stream.Length - offset);
            Array.Clear(buffer);
            Array.Copy(stream, offset, buffer, 0, count);
            vad.AcceptWindow(buffer);
            Drain(vad, ref voicedSamples, ref firstVoiced, ref end);
        }

        // Flush then a final drain collects any segment the detector still holds after the last
        // window.
        vad.Flush();
        Drain(vad, ref voicedSamples, ref firstVoiced, ref end);
        // end is capped at the stream length because a segment can reach into the zero padding.
        return voicedSamples == 0 ? new OverlapSpeechSpan(0, 0, 0) : new OverlapSpeechSpan(voicedSamples, firstVoiced, Math.Min(end, stream.Length));
    }

    private static void Drain(IVoiceActivityDetector vad,
                              ref int samples,
                              ref int first,
                              ref int end)
    {
        // first keeps the smallest segment start, with negative starts clamped to 0. end keeps the
        // largest start plus length. Both are capped at int.MaxValue.
        while (vad.TryDequeue(out VadSegment speech))
        {
            long segmentStart = Math.Max(0, speech.Start);
            samples += speech.Samples.Length;
            if (first < 0 || segmentStart < first)
            {
                first = (int)Math.Min(segmentStart, int.MaxValue);
            }

            end = (int)Math.Min(Math.Max(end, segmentStart + speech.Samples.Length), int.MaxValue);
        }
    }
}
