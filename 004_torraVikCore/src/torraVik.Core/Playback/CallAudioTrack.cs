using torraVik.Core.Audio;

namespace torraVik.Core.Playback;

/// <summary>One complete, durable captured channel of a recorded call.</summary>
public sealed record CallAudioTrack(
    AudioChannelKind Channel,
    string FullPath,
    TimeSpan Duration,
    long Bytes,
    bool Complete,
    TimeSpan? FailedAt);
