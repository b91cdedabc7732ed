using torraVik.Core.Audio;
using torraVik.Core.Storage;

namespace torraVik.Core.Playback;

/// <summary>
/// User-facing availability of a session's opus-sealed audio tracks.
/// </summary>
public enum CallAudioAvailability
{
    /// <summary>At least one readable opus-sealed track is playable.</summary>
    Available,

    /// <summary>The session has no registered audio.</summary>
    NoAudio,

    /// <summary>The call and its audio were deleted.</summary>
    Deleted,

    /// <summary>The session is still being recorded.</summary>
    Recording,

    /// <summary>The registration references audio and the files cannot be located.</summary>
    Missing,

    /// <summary>The session audio is registered and not yet opus-sealed.</summary>
    Processing,

    /// <summary>The sealed audio files exist and none of them can be read.</summary>
    Failed,
}

// Запись CallAudioTrack объявлена в CallAudioTrack.cs.

/// <summary>
/// Registration-derived audio state for one saved call.
/// </summary>
/// <param name="SessionId">Saved call identifier.</param>
/// <param name="Availability">User-facing state.</param>
/// <param name="Tracks">Readable tracks, ordered by deterministic channel.</param>
/// <param name="Duration">The longest readable opus-sealed track.</param>
/// <param name="Bytes">Sum of registered or measured file sizes in bytes.</param>
/// <param name="DeletedAt">Retention deletion timestamp when applicable.</param>
/// <param name="MissingChannels">Registered channels whose file is unavailable.</param>
public sealed record CallAudioInfo(
    long SessionId,
    CallAudioAvailability Availability,
    IReadOnlyList<CallAudioTrack> Tracks,
    TimeSpan Duration,
    long Bytes,
    DateTimeOffset? DeletedAt,
    IReadOnlyList<AudioChannelKind> MissingChannels)
{
    /// <summary>Builds audio information for the registered second-voice track.</summary>
    /// <param name="sessionId">Saved call identifier.</param>
    /// <param name="file">Registered second-voice file reference.</param>
    public static CallAudioInfo ForSecondVoice(
        long sessionId,
        StoredOverlapVoiceFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Exists && File.Exists(file.FullPath))
        {
            try
            {
                long bytes = new FileInfo(file.FullPath).Length;
                using var reader = OggOpusSeekableReader.Open(file.FullPath);
                CallAudioTrack track = new(
                    AudioChannelKind.Loopback,
                    file.FullPath,
                    reader.Duration,
                    bytes,
                    reader.IsComplete,
                    null);
                return new(
                    sessionId,
                    CallAudioAvailability.Available,
                    [track],
                    reader.Duration,
                    bytes,
                    null,
                    Array.Empty<AudioChannelKind>());
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException
                    or UnauthorizedAccessException or ArgumentException
                    or NotSupportedException or OverflowException)
            {
                // Fall through to Missing with the registered byte count.
            }
        }

        return new(
            sessionId,
            CallAudioAvailability.Missing,
            [],
            TimeSpan.Zero,
            file.Bytes,
            null,
            [AudioChannelKind.Loopback]);
    }
}
