namespace torraVik.Core.Overlaps;

/// <summary>one span of imprecise speaker-1 speech awaiting transposition into a shadow track.</summary>
/// <param name="Samples">the source samples of the span.</param>
/// <param name="Start">where the span sits in the hypothesis track, relative to the listen window.</param>
/// <param name="End">where the span ends in the hypothesis track, relative to the listen window.</param>
internal readonly record struct OverlapSpeechSpan(int Samples, int Start, int End);
