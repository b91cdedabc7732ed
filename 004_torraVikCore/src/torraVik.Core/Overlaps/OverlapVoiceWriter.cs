/*
 * Writes one separated voice stream as an Ogg Opus file under the store's audio directory, and
 * removes the file unless writing completed. Create resolves the path from the utterance uid,
 * sequence and generation, and creates the directory. Write encodes the stream and completes the
 * file. Dispose erases the file if Write never got that far.
 */
namespace torraVik.Core.Overlaps;

using torraVik.Core.Audio;
using torraVik.Core.Storage;

internal sealed class OverlapVoiceWriter : IDisposable
{
    private readonly OggOpusWriter _writer;
    private readonly string _fullPath;
    /// <summary>
    /// Set only after Complete succeeds. Dispose reads it to decide whether to erase.
    /// </summary>
    private bool _completed;

    private OverlapVoiceWriter(OggOpusWriter writer, string fullPath, string relativePath)
    {
        _writer = writer;
        _fullPath = fullPath;
        RelativePath = relativePath;
    }

    // Forward slashes on every platform.
    public string RelativePath { get; }

    /// <summary>
    /// For example, ("u1", 7, 2, true) gives "audio/u1/overlaps/7.2.first.opus".
    /// </summary>
    public static string RelativePathOf(string uid, long sequence, int generation, bool firstVoice = false)
    {
        string suffix = firstVoice ? ".first.opus" : ".opus";
        return $"audio/{uid}/overlaps/{sequence}.{generation}{suffix}";
    }

    public static OverlapVoiceWriter Create(string storeRoot,
                                            string uid,
                                            long sequence,
                                            int generation,
                                            Func<string, Stream>? openStream = null,
                                            bool firstVoice = false)
    {
        string relativePath = RelativePathOf(uid, sequence, generation, firstVoice);
        // A null result from ResolveAudioPath stops creation before any directory or file is made.
        string path = DiarizationRows.ResolveAudioPath(storeRoot, relativePath)
            ?? throw new InvalidOperationException("Путь файла голоса лежит вне каталога аудио хранилища.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            return new OverlapVoiceWriter(new OggOpusWriter(path, openStream ?? OpenFile), path, relativePath);
        }
        catch
        {
            // Don't leave a partial file behind.
            EraseQuietly(path);
            throw;
        }
    }

    // Writes the whole stream, completes the file and returns the file's size and the
    // stream's duration at 16 kHz.
    public (long OriginalBytes, TimeSpan OriginalDuration) Write(float[] stream)
    {
        _writer.WriteSamples(stream);
        _writer.Complete();
        _completed = true;
        // The size is read after Complete, so it covers everything written.
        long size = new FileInfo(_fullPath).Length;
        // Integer division by 16 samples per millisecond: 16000 samples give 1000 ms, and a
        // remainder under 16 is dropped.
        return (size, TimeSpan.FromMilliseconds(stream.Length / 16));
    }

    public void Dispose()
    {
        _writer.Dispose();
        if (!_completed)
        {
            EraseQuietly(_fullPath);
        }
    }

    /// <summary>
    /// IO and access errors are swallowed so that cleanup neither masks the exception being
    /// rethrown in Create nor makes Dispose throw.
    /// </summary>
    private static void EraseQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                SecureFileErase.Erase(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // Readers may open the file while it is being written.
    private static FileStream OpenFile(string path) => new(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
}
