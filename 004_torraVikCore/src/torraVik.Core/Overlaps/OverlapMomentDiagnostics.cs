/*
 * Immutable record of per-moment diagnostic values; every field except MainStream is nullable, so
 * unknown values stay null.
 */
namespace torraVik.Core.Overlaps;

public sealed record OverlapMomentDiagnostics(
    int MainStream,
    double? MainOwn,
    double? MainBestOther,
    double? SecondBest,
    long? SecondGroup,
    long? TransferFromGroup,
    long? TransferToGroup,
    long? HintGroup,
    string? SecondText,
    TimeSpan? VoiceStart,
    TimeSpan? VoiceEnd);
