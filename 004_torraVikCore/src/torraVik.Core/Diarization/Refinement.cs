using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization;

/// <summary>
/// The refinement rules. Constants, not settings: no
/// threshold slider, and nothing else benefits from being tunable, so they are reviewed
/// as code like the rest of the vocabulary.
/// </summary>
/// <remarks>
/// <para>
/// Utterance sizes mean — and are read as — *block durations*, which are contiguous VAD
/// segments by construction. Their sum is speech time, not audio-window coverage:
/// in a VAD block nothing is a silent gap, so nearly
/// every window counts — which the files show, from Composite down to the file with only
/// 23% speech.
/// </para>
/// <para>
/// The consequence must be stated rather than left to be rediscovered: an utterance that
/// spreads across two cluster rows is high-cosine *within* speech — each half matches the
/// other — yet is not self-coverage, because one of its halves gets ignored and the other
/// carries the whole thing. *most* is read proportionally, so a 50/50 split torn by
/// exactly the measured margin would be rewritten one way by calibration and the other by
/// chance. Mitigated rather than eliminated: a long side is stable across models at the
/// measured level (consensus 0.88–0.92), and fast-mode 1.5 s–20 s utterances, which seed
/// refinement, are both more stable still (0.95–0.99) and their split counts feed the
/// eligibility cap — so a cluster manufactured this way mostly proves a weaker basis
/// rather than creating a duplicate speaker. Re-measure after the scan if
/// the per-file table gives occasion.
/// </para>
/// </remarks>
internal sealed record RefinementRules
{
    /// <summary>One second of 16 kHz audio.</summary>
    public int MinUtteranceSamples { get; init; } = 16_000;

    /// <summary>25 s. Ignored from the refinement capability only; the utterance is
    /// embedded and written either way.</summary>
    public int MaxUtteranceSamples { get; init; } = 400_000;

    /// <summary>The second, independent evidence gate: 10 s of utterance speech. Without
    /// it a model with no self-coverage proof emptied the list on every eligible file
    /// (measured).</summary>
    public long MinClusterSpeechSamples { get; init; } = 160_000;

    /// <summary>Margin = the largest cosine the same model gives between
    /// speakers on a file that has both.</summary>
    public double Margin { get; init; } = 0.05;

    /// <summary>
    /// A single shared instance is enough because init-only properties make the record immutable.
    /// Variants are built with `with` and leave this one untouched.
    /// </summary>
    public static RefinementRules Default { get; } = new();
}

/// <summary>
/// One eligible utterance with its embedding kept in memory instead of on disk. The scan
/// does not persist the receipt because a partial one after a cancellation would carry a
/// null fingerprint forever; keeping it in memory makes a pause, a restart and a failure
/// redo the embedding rather than resume it.
/// </summary>
internal readonly record struct RefinementItem(
    long Sequence,
    int Cluster,
    long Samples,
    float[] Embedding);
