/*
 * Finds the microphone and loopback track files in a session's audio/<uid> folder and describes
 * each one for registration. For each channel an Ogg Opus file is preferred over a WAV file. Opus
 * files are described by OggOpusFileInfo. WAV files are described from their NAudio header
 * together with the real size on disk. Relative paths always use '/', so
 * AudioFileRegistry.ToStored can turn them into absolute paths.
 */
using System.IO;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;
using NAudio.Wave;

namespace torraVik.Core.Storage;

/// <summary>
/// State defaults to Complete. Describe never passes a state, so every WAV description, including
/// one that could not be parsed, counts as Complete.
/// </summary>
internal sealed record ScannedAudioFile(
    AudioChannelKind Channel,
    string RelativePath,
    string Format,
    long Bytes,
    TimeSpan? Duration,
    StoredAudioState State = StoredAudioState.Complete);

/// <summary>
/// Сканирует подкаталог сессии на файлы дорожек. Файл Ogg Opus описывается через
/// <see cref="OggOpusFileInfo"/>; его длительность учитывается только для завершённого файла.
/// </summary>
internal static class AudioFileScanner
{
    /// <summary>
    /// The order of this array sets the order of Scan's result, which holds at most one entry per
    /// channel.
    /// </summary>
    private static readonly AudioChannelKind[] Channels =
    [
        AudioChannelKind.Microphone,
        AudioChannelKind.Loopback,
    ];

    /// <summary>
    /// The forward slash is written on every OS. Scan reuses this prefix, so registered paths do
    /// not depend on the platform.
    /// </summary>
    public static string RelativeDirectory(string uid) => "audio/" + uid;

    public static IReadOnlyList<ScannedAudioFile> Scan(string rootDirectory, string uid)
    {
        var directory = Path.Combine(rootDirectory, "audio", uid);
        var found = new List<ScannedAudioFile>(Channels.Length);
        foreach (var channel in Channels)
        {
            var opusName = StoredAudioFormat.FileName(channel);
            // The WAV name is the Opus name with its extension swapped, so both formats share one
            // base name per channel.
            var wavName = Path.ChangeExtension(opusName, ".wav");
            // IO and access errors from the existence check or from describing the file skip only
            // this channel. Any other exception leaves Scan.
            try
            {
                // If both files exist, only the Opus file is described and the WAV file is
                // ignored.
                if (File.Exists(Path.Combine(directory, opusName)))
                {
                    found.Add(DescribeOpus(channel, RelativeDirectory(uid) + "/" + opusName, Path.Combine(directory, opusName)));
                }
                else if (File.Exists(Path.Combine(directory, wavName)))
                {
                    found.Add(Describe(channel, RelativeDirectory(uid) + "/" + wavName, Path.Combine(directory, wavName)));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Недоступный файл: дорожка канала не учитывается.
                continue;
            }
        }

        return found;
    }

    /// <summary>
    /// Размер и состояние — по инспектору <see cref="OggOpusFileInfo"/>.
    /// </summary>
    private static ScannedAudioFile DescribeOpus(AudioChannelKind channel, string relativePath, string path)
    {
        var inspection = OggOpusFileInfo.Inspect(path);
        // When the inspector reports zero or fewer bytes, the size on disk is used instead.
        var bytes = inspection.Bytes > 0 ? inspection.Bytes : new FileInfo(path).Length;
        return new ScannedAudioFile(
            channel,
            relativePath,
            "ogg/opus/16000/1",
            bytes,
            inspection.IsComplete ? inspection.Duration : null,
            inspection.IsComplete ? StoredAudioState.Complete : StoredAudioState.Incomplete);
    }

    private static ScannedAudioFile Describe(AudioChannelKind channel, string relativePath, string path)
    {
        // Sharing ReadWrite and Delete lets the scan open a file that another process is still
        // writing or removing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        // Описывается фактический объём файла на диске
        var size = stream.Length;

        WaveFileReader? reader;
        try
        {
            reader = new WaveFileReader(stream);
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException
            or EndOfStreamException or ArgumentException)
        {
            // не разобранный WAV: факт записи есть, формат — неизвестен
            return new ScannedAudioFile(channel, relativePath, "wav", size, null);
        }

        using (reader)
        {
            var format = reader.WaveFormat;
            // The stream position right after the header has been parsed is taken as the start of
            // the audio data.
            var dataOffset = stream.Position;
            var bytesOnDisk = Math.Max(0L, size - dataOffset);
            // нормальное завершение пересчитывает длину в header'е; после обрыва
            // длина header'а может оказаться старой или нулевой
            var dataBytes = reader.Length != 0 && reader.Length <= bytesOnDisk
                ? reader.Length
                : bytesOnDisk;
            // A zero BlockAlign yields zero frames instead of dividing by zero.
            var frames = format.BlockAlign > 0 ? dataBytes / format.BlockAlign : 0L;

            return new ScannedAudioFile(
                channel,
                relativePath,
                FormatName(format),
                size,
                format.SampleRate > 0 ? TimeSpan.FromSeconds(frames / (double)format.SampleRate) : null);
        }
    }

    private static string FormatName(WaveFormat format)
    {
        // For example, 16-bit PCM at 16000 Hz mono becomes "wav/pcm16/16000/1". Other encodings
        // use the lower-cased enum name.
        var encoding = format.Encoding switch
        {
            WaveFormatEncoding.Pcm => "pcm" + format.BitsPerSample,
            WaveFormatEncoding.IeeeFloat => "float" + format.BitsPerSample,
            _ => format.Encoding.ToString().ToLowerInvariant(),
        };

        return $"wav/{encoding}/{format.SampleRate}/{format.Channels}";
    }
}
