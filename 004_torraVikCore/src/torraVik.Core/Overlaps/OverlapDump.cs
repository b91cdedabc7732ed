using NAudio.Wave;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Overlaps;

// WAV-дамп разделения для одного момента: микс и два потока. Пишется только когда задан
// каталог; файлы именуются по sequence.
internal static class OverlapDump
{
    public static string MixFileName(long sequence) => $"mix_{sequence}.wav";
    public static string StreamFileName(long sequence, int stream) => $"stream_{sequence}_{stream}.wav";

    // Дамп WAV: IOException/UnauthorizedAccessException глотаются и идут в лог; прочее не ловится.
    public static void Write(string directory, long sequence, float[] mix, float[] first, float[] second, ILogger logger)
    {
        if (directory is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(directory);
            // If a later file fails, the files already written stay on disk.
            WriteWav(Path.Combine(directory, MixFileName(sequence)), mix);
            WriteWav(Path.Combine(directory, StreamFileName(sequence, 1)), first);
            WriteWav(Path.Combine(directory, StreamFileName(sequence, 2)), second);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, not its message.
            logger.LogWarning("Дамп момента реплики {Sequence} не записан ({ErrorType})", sequence, ex.GetType().Name);
        }
    }

    private static void WriteWav(string path, float[] samples)
    {
        // 16 kHz mono 32-bit float. Disposing the writer completes the WAV header.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    }
}
