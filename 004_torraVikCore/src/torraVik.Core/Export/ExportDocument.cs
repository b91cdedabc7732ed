namespace torraVik.Core.Export;

using torraVik.Core.Transcription;

/// <summary>
/// Configuration for a session export. The signature defaults to enabled.
/// </summary>
public sealed record ExportOptions
{
    /// <summary>
    /// Being init-only on a record, this can be set only in an object initializer or a
    /// with-expression, and option sets with equal values compare equal.
    /// </summary>
    public bool IncludeSignature { get; init; } = true;
}

/// <summary>
/// One speaker turn as it appears in an export, carried in order. Kept free of
/// view-model and persistence types so the exporter has no storage dependency.
/// </summary>
public sealed record ExportLine(
    TimeSpan Start, string Speaker, SpeakerRole Role, string Text, bool Simultaneous = false);

/// <summary>
/// Everything required to render one export.
/// </summary>
public sealed record ExportDocument(
    string Title,
    DateTimeOffset StartedAt,
    TimeSpan? Duration,
    IReadOnlyList<string> Participants,
    string? StateNote,
    IReadOnlyList<ExportLine> Lines,
    string Signature,
    // Speaker-filter utterance counts line; null when unavailable.
    string? UtteranceCounts = null);
