namespace torraVik.Core.Playback;

/// <summary>
/// Local playback behavior metrics for QA thresholds.
/// </summary>
/// <param name="Plays">Number of started playback sessions.</param>
/// <param name="Seeks">Number of set-position operations.</param>
/// <param name="UnderrunFrames">Frames played as zero because PCM was absent.</param>
/// <param name="StartP95">95th percentile command-to-first-PCM-buffer time.</param>
/// <param name="SeekP95">95th percentile seek-to-first-buffer time.</param>
public sealed record PlaybackStatistics(
    int Plays,
    int Seeks,
    long UnderrunFrames,
    TimeSpan? StartP95,
    TimeSpan? SeekP95);
