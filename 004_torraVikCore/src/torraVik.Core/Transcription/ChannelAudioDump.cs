using NAudio.Wave;

namespace torraVik.Core.Transcription;

/// <summary>
/// Непрерывная запись шкалы канала в WAV (16 кГц, 16 бит, моно) для диагностики:
/// сэмплы и вставленная тишина идут подряд, так что файл повторяет шкалу канала.
/// </summary>
internal sealed class ChannelAudioDump : IDisposable
{
    private const int ChunkSamples = 4096;
    private const int FlushEverySamples = 5 * 16000; // ~5 с шкалы: потеря при падении ограничена

    private readonly Stream _stream;
    private readonly WaveFileWriter _writer;
    private readonly byte[] _bytes = new byte[ChunkSamples * 2];
    private readonly byte[] _zeros = new byte[ChunkSamples * 2];
    private int _sinceFlush;

    public ChannelAudioDump(string path, Func<string, Stream> openStream)
    {
        _stream = openStream(path);
        try
        {
            _writer = new WaveFileWriter(_stream, new WaveFormat(16000, 16, 1));
        }
        catch
        {
            _stream.Dispose();   // writer не создан — поток не должен утечь
            throw;
        }
    }

    public void WriteSamples(ReadOnlySpan<float> samples)
    {
        while (samples.Length > 0)
        {
            int n = Math.Min(samples.Length, ChunkSamples);
            for (int i = 0; i < n; i++)
            {
                short v = (short)Math.Clamp(MathF.Round(samples[i] * 32767f), short.MinValue, short.MaxValue);
                _bytes[2 * i] = (byte)v;
                _bytes[2 * i + 1] = (byte)(v >> 8);
            }
            _writer.Write(_bytes, 0, n * 2);
            samples = samples.Slice(n);
            AfterWrite(n);
        }
    }

    public void WriteSilence(int count)
    {
        while (count > 0)
        {
            int n = Math.Min(count, ChunkSamples);
            _writer.Write(_zeros, 0, n * 2);
            count -= n;
            AfterWrite(n);
        }
    }

    public void Dispose()
    {
        try
        {
            _writer.Dispose();   // пишет заголовок с итоговым размером
        }
        finally
        {
            _stream.Dispose();
        }
    }

    private void AfterWrite(int count)
    {
        _sinceFlush += count;
        if (_sinceFlush >= FlushEverySamples)
        {
            _sinceFlush = 0;
            _writer.Flush();
        }
    }
}
