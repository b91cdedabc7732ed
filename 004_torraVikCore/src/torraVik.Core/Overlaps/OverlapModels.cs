namespace torraVik.Core.Overlaps;

/// <summary>the deep batch pass over a finished segment and what it concluded.</summary>
/// <param name="Outcome">what the deep batch pass concluded.</param>
/// <param name="Moments">the overlap moments the batch examined.</param>
/// <param name="CentroidsDuration">how long the background voice-profile warming has been running at finish.</param>
/// <param name="Speakers">the distinct voice profiles the batch found in the clip.</param>
/// <param name="Processing">the deep batch pass wall-clock cost.</param>
public sealed record OverlapBatchResult(
    OverlapBatchOutcome Outcome,
    IReadOnlyList<OverlapMomentResult> Moments,
    TimeSpan CentroidsDuration,
    int Speakers,
    TimeSpan Processing);

/// <summary>what the background refinement needs to know about the live utterance it is refining.</summary>
/// <param name="UtteranceStartMs">the utterance's absolute source start.</param>
/// <param name="UtteranceEndMs">the utterance's absolute source end.</param>
/// <param name="WindowStartMs">the shared sound buffer's absolute source start.</param>
/// <param name="CurrentUtteranceText">the utterance's current text; a changed or rejected state leaves it untouched.</param>
/// <param name="HasManualEdits">the utterance carries user edits the refinement must never overwrite.</param>
public sealed record OverlapRefinementContext(
    long UtteranceStartMs,
    long UtteranceEndMs,
    long WindowStartMs,
    string CurrentUtteranceText,
    bool HasManualEdits);

/// <summary>the finished utterance-level refinement: the text to apply plus what the state machine decided.</summary>
/// <param name="RefinedText">the text to apply — the stitched full segment, or the original when nothing was confirmed.</param>
/// <param name="OriginalText">the utterance text before the refinement.</param>
/// <param name="State">what the state machine concluded.</param>
/// <param name="RequiresSplicing">a spliced reprocessing audio buffer awaits the spin-up.</param>
/// <param name="ProcessingTime">wall-clock cost of the whole refinement for the debug ladder.</param>
/// <param name="SplicedAudio">the spliced buffer, present only while <see cref="RequiresSplicing"/> holds.</param>
public sealed record OverlapTextRefinement(
    string RefinedText,
    string OriginalText,
    OverlapRefinementState State,
    bool RequiresSplicing,
    TimeSpan ProcessingTime,
    float[]? SplicedAudio = null);

/// <summary>the constants of the relative timing protocol, in one place so the counts cannot drift.</summary>
internal sealed record OverlapRules
{
    /// <summary>the exact number of small frames one speaker's transposed shadow track carries.</summary>
    public const int AlignBlockSamples = 2048;

    /// <summary>the recognizer tail kept past the alignment blocks.</summary>
    public const int AlignTailSamples = 8;

    /// <summary>the minimum span two speakers must genuinely talk over each other.</summary>
    public int MinOverlapSamples { get; init; } = 4800; // 300 milliseconds at 16 kHz

    /// <summary>the cosine threshold marking a voice as a known speaker during diarization.</summary>
    public double SpeakerSimilarity { get; init; } = 0.44;

    /// <summary>the margin by which the best speaker must beat the runner-up to earn a transfer.</summary>
    public double TransferMargin { get; init; } = 0.05;

    /// <summary>the shortest chunk a forwarded voice may be embedded from.</summary>
    public int MinEmbeddingSamples { get; init; } = 16000; // one second of voice

    /// <summary>roughly the 25 seconds one voice profile takes to settle.</summary>
    public int MaxEmbeddingSamples { get; init; } = 400000; // roughly 25 seconds settles one profile

    /// <summary>the shortest refined track still worth a transfer verdict.</summary>
    public long MinTransferCentroidSamples { get; init; } = 160000L;

    /// <summary>the per-speaker cap on voice-profile input, so the profiling time stays bounded.</summary>
    public long MaxCentroidSamplesPerGroup { get; init; } = 1920000L;

    /// <summary>the shortest remainder worth the second recognizer pass.</summary>
    public int MinSecondVoiceSpeechSamples { get; init; } = 3200;

    /// <summary>the longest bridgeable silence between speech sharing one hypothesis's timing anchors.</summary>
    public int MaxSeparationSamples { get; init; } = 160000; // ten seconds of silence

    /// <summary>the track length a number of aligned blocks needs: each extra block adds 2048 samples.</summary>
    public static int AlignedLength(int samples)
    {
        // Rounds the samples past the 8-sample tail up to whole 2048-sample blocks, with at least
        // one block, so zero, negative or tiny inputs (up to 8) still get one block. The sum runs
        // in long so adding 2047 cannot overflow int for inputs near int.MaxValue. Worked numbers:
        // 2056 samples gives (2048 + 2047) / 2048 = 1 block, and 2057 samples gives 4096 / 2048 =
        // 2 blocks.
        int blocks = samples <= AlignTailSamples ? 1 : Math.Max(1, (int)((samples - AlignTailSamples + AlignBlockSamples - 1L) / AlignBlockSamples));
        // The result always has the form 2048 × blocks + 8, so it never comes out below the
        // requested samples. The 1-block and 2-block cases above give 2056 and 4104 samples, and
        // any input of 8 samples or fewer is padded to 2056.
        return AlignBlockSamples * blocks + AlignTailSamples;
    }

    /// <summary>the production rules the real pipeline runs with.</summary>
    public static OverlapRules Default { get; } = new();

    /// <summary>how far ahead of a shadow's start the track transposition begins to listen.</summary>
    public static TimeSpan ListenLeadIn { get; } = TimeSpan.FromSeconds(1);
}
