using System.Buffers.Binary;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Diarization;

/// <summary>
/// Формат закрытого рабочего звука системы разметки: по одному файлу <c>*.iazd</c> на канал —
/// <c>remote-speech.iazd</c> (собеседники, loopback) и <c>mic-speech.iazd</c> (микрофон).
/// <para>
/// Заголовок из <see cref="HeaderSize"/> байт: сигнатура, версия, размер заголовка, частота
/// дискретизации, байт канала (12) и кодировка (13). Далее идут блоки: маркер, номер реплики,
/// сэмпловая позиция, число отсчётов и сами отсчёты PCM16.
/// </para>
/// </summary>
public static class DiarizationAudioFormat
{
    public const ushort Version = 1;
    public const int HeaderSize = 32;
    public const int SampleRate = 16000;
    public const byte ChannelMicrophone = 0;
    public const byte ChannelLoopback = 1;
    public const byte EncodingPcm16 = 1;
    public const int BlockHeaderSize = 24;
    public const int SegmentHeaderSize = 24;
    /// <summary>Наибольшее число отсчётов в одном блоке.</summary>
    public const int MaxBlockSamples = 400_000;
    /// <summary>Предел суммарной речи одного файла: при 16 кГц PCM16 — ≈ 230 МБ.</summary>
    public const int MaxSpeechSeconds = 7200;
    /// <summary>Предел суммарного объёма отсчётов одного файла в байтах.</summary>
    public const long MaxAudioBytes = (long)MaxSpeechSeconds * SampleRate * sizeof(short);
    public const string DirectoryName = "diarization";
    public const string FileName = "remote-speech.iazd";
    public const string LoopbackFileName = FileName;
    public const string MicFileName = "mic-speech.iazd";

    public static ReadOnlySpan<byte> Signature => "IAZD"u8;
    public static ReadOnlySpan<byte> Magic => Signature;
    public static ReadOnlySpan<byte> BlockMarker => "BLK1"u8;

    /// <summary>
    /// Every channel other than Microphone maps to the loopback file name.
    /// </summary>
    public static string GetFileName(AudioChannelKind channel)
        => channel == AudioChannelKind.Microphone ? MicFileName : FileName;

    public static byte GetChannelByte(AudioChannelKind channel)
        => channel == AudioChannelKind.Microphone ? ChannelMicrophone : ChannelLoopback;

    public static AudioChannelKind ParseChannel(byte channelByte) => channelByte switch
    {
        ChannelMicrophone => AudioChannelKind.Microphone,
        ChannelLoopback => AudioChannelKind.Loopback,
        _ => throw new InvalidDataException($"Недопустимый байт канала в заголовке IAZD: {channelByte}.")
    };

    /// <summary>Относительный (POSIX) путь хранения рабочего звука лукбэк-канала сессии.</summary>
    public static string GetRelativePath(string sessionUid) => GetRelativePath(sessionUid, AudioChannelKind.Loopback);

    /// <summary>Относительный (POSIX) путь хранения рабочего звука сессии для выбранного канала.</summary>
    public static string GetRelativePath(string sessionUid, AudioChannelKind channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionUid);
        return $"{DirectoryName}/{sessionUid}/{GetFileName(channel)}";
    }

    public static string ResolveAbsolutePath(string baseDirectory, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        return Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
    }

    /// <summary>Полный размер блока с данными указанного числа сэмплов.</summary>
    public static long BlockSize(int samples) => BlockHeaderSize + 2L * samples;
}

/// <summary>
/// Приёмник рабочего звука разметки: одна реплика — один блок с маркером, номером, позицией и
/// отсчётами PCM16. Запись потокобезопасна; после ошибки записи приёмник больше не пишет.
/// </summary>
public class DiarizationAudioWriter : IUtteranceAudioSink, IDisposable
{
    /// <summary>Имя файла канала собеседников.</summary>
    public const string FileName = DiarizationAudioFormat.LoopbackFileName;
    private const int FileBufferBytes = 64 * 1024;
    private const int ConvertChunkSamples = 4096;
    private readonly byte[] _chunk = new byte[ConvertChunkSamples * 2];
    private readonly byte[] _blockHeader = new byte[DiarizationAudioFormat.BlockHeaderSize];
    private readonly Lock _gate = new();

    private FileStream? _stream;
    private bool _disposed, _faulted;

    public DiarizationAudioWriter(string path) : this(path, AudioChannelKind.Loopback) { }

    public DiarizationAudioWriter(string path, AudioChannelKind channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (channel is not (AudioChannelKind.Loopback or AudioChannelKind.Microphone))
            throw new ArgumentOutOfRangeException(nameof(channel), channel,
                $"Поддерживаются только каналы {AudioChannelKind.Microphone} (0) и {AudioChannelKind.Loopback} (1).");
        Path = path;
        Channel = channel;
    }

    /// <summary>Создаёт приёмник по байту канала в представлении формата.</summary>
    public DiarizationAudioWriter(string path, byte channel) : this(path, DiarizationAudioFormat.ParseChannel(channel)) { }

    public string Path { get; }

    /// <summary>Канал реплик файла: принимаются только реплики этого канала.</summary>
    public AudioChannelKind Channel { get; }

    public byte ChannelByte => DiarizationAudioFormat.GetChannelByte(Channel);

    public int Blocks { get; private set; }

    /// <summary>Суммарная длина файла: заголовок и записанные блоки.</summary>
    public long Bytes { get; private set; }

    /// <summary>Суммарный объём записанных отсчётов в байтах (без заголовков).</summary>
    public long AudioBytes { get; private set; }

    public bool Accepts(AudioChannelKind channel) => channel == Channel;

    /// <summary>Записывает отсчёты реплики отдельным блоком.</summary>
    public void Write(Utterance utterance, long startSample, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        ArgumentNullException.ThrowIfNull(samples);
        using (_gate.EnterScope()) WriteLocked(utterance.Sequence, utterance.Channel, startSample, samples);
    }

    /// <summary>Низкоуровневая запись блока с заданным номером.</summary>
    public void Write(long sequence, long startSample, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        using (_gate.EnterScope()) WriteLocked(sequence, Channel, startSample, samples);
    }

    private void WriteLocked(long sequence, AudioChannelKind channel, long startSample, float[] samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the Utterance overload can fail here; the sequence overload always passes the
        // writer's own channel.
        if (!Accepts(channel)) throw new ArgumentException($"Рабочий звук разметки принимает только реплики канала {Channel}.", nameof(channel));
        if (samples.Length is < 1 or > DiarizationAudioFormat.MaxBlockSamples)
            throw new ArgumentOutOfRangeException(nameof(samples), samples.Length,
                $"Блок рабочего звука — от 1 до {DiarizationAudioFormat.MaxBlockSamples} отсчётов.");
        // Argument errors are reported before the fault state, so a bad call to a faulted writer
        // still gets the argument exception.
        if (_faulted) throw new InvalidOperationException("Запись рабочего звука прервана предыдущей ошибкой.");

        // Once the per-file audio budget is used up, further blocks are dropped silently: nothing
        // is thrown and the counters stay unchanged.
        var budget = DiarizationAudioFormat.MaxAudioBytes - AudioBytes;
        if (budget <= 0) return;
        // A block that would exceed the budget is shortened to the samples that still fit. The cap
        // is 7200 × 16000 × 2 = 230,400,000 bytes, so with 100 bytes left a 1000-sample block
        // keeps only 50 samples. The int cast holds because the count never exceeds
        // samples.Length.
        var count = (int)Math.Min(samples.Length, budget / 2);
        if (count <= 0) return;
        var written = samples.AsSpan(0, count);

        try
        {
            // The file is only created on the first block that gets written. A writer that never
            // accepts a block leaves no file on disk.
            var stream = _stream ?? CreateFile();
            WriteBlock(stream, sequence, startSample, written);
            // Flushing after every block hands whole blocks to the OS, so readers opening the file
            // with FileShare.Read see complete blocks.
            stream.Flush();
            Blocks++;
            Bytes += DiarizationAudioFormat.BlockSize(written.Length);
            AudioBytes += written.Length * 2;
        }
        catch
        {
            // Any failure while creating, writing or flushing may leave a partial block in the
            // file. Later blocks would then sit at the wrong offsets, so every later write is
            // refused.
            _faulted = true;
            throw;
        }
    }

    /// <summary>Закрывает файл с принудительной записью буферов на диск.</summary>
    public void Dispose()
    {
        FileStream? stream;
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            // The flag is set and the stream detached under the lock, so a concurrent Write gets
            // ObjectDisposedException. The slow disk flush then runs outside the lock.
            _disposed = true;
            stream = _stream;
            _stream = null;
        }
        if (stream is null) return;
        try { stream.Flush(flushToDisk: true); }
        finally { stream.Dispose(); }
    }

    /// <summary>Закрывает файл без сброса на диск и запрещает дальнейшую запись.</summary>
    public void Abandon()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _faulted = true;
            _stream?.Dispose();
            _stream = null;
        }
    }

    private FileStream CreateFile()
    {
        // CreateNew: уже существующий файл не перезаписывается.
        var stream = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, FileBufferBytes);
        try
        {
            Span<byte> header = stackalloc byte[DiarizationAudioFormat.HeaderSize];
            DiarizationAudioFormat.Signature.CopyTo(header);
            // Header layout (little-endian): bytes 0–3 signature, 4 version, 6 header size, 8
            // sample rate, 12 channel, 13 encoding.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[4..], DiarizationAudioFormat.Version);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[6..], DiarizationAudioFormat.HeaderSize);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[8..], DiarizationAudioFormat.SampleRate);
            header[12] = ChannelByte;
            header[13] = DiarizationAudioFormat.EncodingPcm16;
            stream.Write(header);
        }
        catch { stream.Dispose(); throw; }
        // The stream is kept only after the full header has been written. If the header write
        // fails, the stream is disposed and _stream stays null.
        _stream = stream;
        Bytes = DiarizationAudioFormat.HeaderSize;
        return stream;
    }

    private void WriteBlock(FileStream stream, long sequence, long startSample, ReadOnlySpan<float> samples)
    {
        // _blockHeader and _chunk are shared buffers, so this must only run while _gate is held.
        Span<byte> header = _blockHeader;
        DiarizationAudioFormat.BlockMarker.CopyTo(header);
        // The block header is 24 bytes: 4 for the marker, 8 for the sequence, 8 for the start
        // sample and 4 for the sample count. For example, BlockSize(1000) = 24 + 2000 = 2024.
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(header[4..], sequence);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(header[12..], startSample);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[20..], samples.Length);
        stream.Write(header);
        // Samples are converted in 4096-sample pieces through one reused buffer, so a
        // 400,000-sample block needs no large allocation.
        for (var start = 0; start < samples.Length; start += ConvertChunkSamples)
        {
            var chunk = Math.Min(ConvertChunkSamples, samples.Length - start);
            for (var j = 0; j < chunk; j++)
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(_chunk.AsSpan(j * 2), ToPcm16(samples[start + j]));
            stream.Write(_chunk, 0, chunk * 2);
        }
    }

    private static short ToPcm16(float sample)
    {
        if (float.IsNaN(sample)) return 0;
        // 1.0 maps to 32767 and -1.0 to -32767. Values outside that range are clamped, and NaN has
        // already been mapped to 0.
        return (short)Math.Clamp(MathF.Round(sample * 32767f), short.MinValue, short.MaxValue);
    }
}
