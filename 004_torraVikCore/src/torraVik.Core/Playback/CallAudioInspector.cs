/*
 * Turns a stored session into a CallAudioInfo by testing its states in a fixed order: recording,
 * deleted, no registered audio, no opus-sealed file, then a metadata read of each sealed file.
 * InspectAsync runs the synchronous Inspect on the thread pool. TryReadTrack reads one file's
 * metadata. RegisteredBytes supplies the byte total that every outcome carries. Result builds the
 * outcomes that have no tracks.
 */
using torraVik.Core.Audio;
using torraVik.Core.Storage;

namespace torraVik.Core.Playback;

/// <summary>
/// Inspects registered audio without decoding PCM.
/// </summary>
public static class CallAudioInspector
{
    /// <summary>
    /// Maps a stored session to user-facing registration-derived audio state.
    /// </summary>
    /// <param name="session">Loaded index session.</param>
    /// <param name="cancellationToken">Cooperative cancellation token.</param>
    /// <returns>Availability and readable opus-sealed track metadata.</returns>
    public static Task<CallAudioInfo> InspectAsync(
        StoredSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // If the token is already cancelled, the task is cancelled before Inspect runs. After
        // that, cancellation is checked once per sealed file.
        return Task.Run(() => Inspect(session, cancellationToken), cancellationToken);
    }

    private static CallAudioInfo Inspect(
        StoredSession session,
        CancellationToken cancellationToken)
    {
        long sessionId = session.Summary.Id;
        // The total is computed before any branch, so Recording, Deleted and NoAudio results still
        // report a size.
        long bytes = RegisteredBytes(session.Audio, session.Overlaps);
        // Recording wins over every other state, even when a deletion timestamp is set or no audio
        // is registered.
        if (session.Summary.IsRecordingNow)
        {
            return Result(
                sessionId,
                CallAudioAvailability.Recording,
                bytes);
        }

        if (session.AudioDeletedAt is { } deletedAt)
        {
            return Result(
                sessionId,
                CallAudioAvailability.Deleted,
                bytes,
                deletedAt);
        }

        if (session.Audio.Count == 0)
        {
            return Result(
                sessionId,
                CallAudioAvailability.NoAudio,
                bytes);
        }

        // Only files with exactly this format string count as sealed, but unsealed files still add
        // to the byte total. Tracks are ordered by channel.
        List<StoredAudioFile> opusFiles = session.Audio
            .Where(static file => file.Format == "ogg/opus/16000/1")
            .OrderBy(static file => file.Channel)
            .ToList();
        if (opusFiles.Count == 0)
        {
            return Result(
                sessionId,
                CallAudioAvailability.Processing,
                bytes);
        }

        List<CallAudioTrack> readable = [];
        List<AudioChannelKind> missing = [];
        var anyFilePresent = false;
        foreach (StoredAudioFile file in opusFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file that is registered as existing but absent from disk is treated like an
            // unregistered one and goes to missing.
            if (file.Exists && File.Exists(file.FullPath))
            {
                anyFilePresent = true;
                if (TryReadTrack(file, out CallAudioTrack? track))
                {
                    readable.Add(track!);
                    continue;
                }
            }

            // A file that is present but unreadable is also listed as missing. It has already set
            // anyFilePresent, which later selects Failed.
            missing.Add(file.Channel);
        }

        if (readable.Count == 0)
        {
            // For example, with two channels where one file is absent and one is present but
            // unreadable, the result is Failed and both channels are listed as missing.
            CallAudioAvailability availability = anyFilePresent
                ? CallAudioAvailability.Failed
                : CallAudioAvailability.Missing;
            return Result(sessionId, availability, bytes, missing: missing);
        }

        // Tracks of 1:30 and 2:05 give a duration of 2:05. An Available result can still list
        // missing channels.
        TimeSpan duration = readable.Max(track => track.Duration);
        return new(
            sessionId,
            CallAudioAvailability.Available,
            readable,
            duration,
            bytes,
            null,
            missing);
    }

    private static bool TryReadTrack(StoredAudioFile file, out CallAudioTrack? track)
    {
        track = null;
        try
        {
            long bytes = new FileInfo(file.FullPath).Length;
            // A complete registration with a recorded duration uses that duration once a
            // lightweight completeness check passes, so the seekable reader is not opened. Any
            // other case, including an incomplete file, falls back to the reader's duration and
            // its completeness flag.
            if (file.State == StoredAudioState.Complete
                && file.Duration is { } registeredDuration)
            {
                OggOpusInspection inspection = OggOpusFileInfo.Inspect(file.FullPath);
                if (inspection.IsComplete)
                {
                    track = new(
                        file.Channel,
                        file.FullPath,
                        registeredDuration,
                        bytes,
                        true,
                        file.FailedAt);
                    return true;
                }
            }

            using var reader = OggOpusSeekableReader.Open(file.FullPath);
            track = new(
                file.Channel,
                file.FullPath,
                reader.Duration,
                bytes,
                reader.IsComplete,
                file.FailedAt);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException
                or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or OverflowException)
        {
            return false;
        }
    }

    private static long RegisteredBytes(
        IReadOnlyList<StoredAudioFile> files,
        StoredOverlaps? overlaps)
    {
        // Second-voice overlap files add their registered bytes. A null overlap set, voice or file
        // contributes 0.
        long bytes = overlaps?.Moments
            .Sum(static moment => moment.SecondVoice?.File?.Bytes ?? 0) ?? 0L;
        foreach (StoredAudioFile file in files)
        {
            // A registered size always takes precedence. Disk size is measured only for files
            // flagged as existing, and a failed measurement leaves that file out of the sum.
            if (file.Bytes is { } registeredBytes)
            {
                bytes += registeredBytes;
            }
            else if (file.Exists)
            {
                try
                {
                    bytes += new FileInfo(file.FullPath).Length;
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    // Without a registered byte count, confirmed disk bytes cannot be invented.
                }
            }
        }

        return bytes;
    }

    /// <summary>
    /// Builds an outcome with no tracks and zero duration. The missing list is empty unless one is
    /// given.
    /// </summary>
    private static CallAudioInfo Result(
        long id,
        CallAudioAvailability availability,
        long bytes,
        DateTimeOffset? deletedAt = null,
        List<AudioChannelKind>? missing = null) =>
        new(
            id,
            availability,
            [],
            TimeSpan.Zero,
            bytes,
            deletedAt,
            missing ?? []);
}
