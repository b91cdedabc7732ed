using System.Buffers.Binary;
using torraVik.Core.Audio;

namespace torraVik.Core.Diarization;

/// <summary>
/// Один нераспакованный блок рабочего звука канала.
/// <see cref="StartSample"/> — позиция блока в общей шкале транскрипта;
/// <see cref="DataOffset"/> — смещение его PCM16-данных от начала файла.
/// </summary>
public readonly record struct DiarizationAudioBlock(long Sequence, long StartSample, int Samples, long DataOffset);

/// <summary>
/// Неизменяемый предварительно просканированный файл рабочего звука разметки одного
/// аудиоканала: его блоки с абсолютными сэмпловыми позициями и смещениями данных. Сканирование
/// только читает заголовки блоков (данные PCM при этом не загружаются); полные данные читаются
/// лениво потоком, только для выбранных для эмбеддингов блоков.
/// Потоки открываются только для чтения и допускают одновременную запись.
/// </summary>
public sealed class DiarizationAudioFile
{
    private const FileShare SharedRead = FileShare.ReadWrite | FileShare.Delete;

    private DiarizationAudioFile(
        string path,
        AudioChannelKind channel,
        IReadOnlyList<DiarizationAudioBlock> blocks,
        bool truncated,
        bool corrupted)
    {
        Path = path;
        Channel = channel;
        Blocks = blocks;
        Truncated = truncated;
        Corrupted = corrupted;
    }

    public string Path { get; }

    /// <summary>Канал, к которому отнесены реплики файла (байт заголовка 12).</summary>
    public AudioChannelKind Channel { get; }

    /// <summary>Нативное представление канала файла: 0 — микрофон, 1 — собеседники.</summary>
    public byte ChannelByte => DiarizationAudioFormat.GetChannelByte(Channel);

    /// <summary>Корректно записанные блоки, отсортированные по сэмпловой позиции.</summary>
    public IReadOnlyList<DiarizationAudioBlock> Blocks { get; }

    /// <summary>Файл заканчивается незавершённым блоком — такой блок не попал в список.</summary>
    public bool Truncated { get; }

    /// <summary>Сканирование встретило нераспознаваемый байт вместо ожидаемого маркера блока.</summary>
    public bool Corrupted { get; }

    public static DiarizationAudioFile Open(string path) => Scan(path);

    public static DiarizationAudioFile Scan(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, SharedRead, 4096);
        if (!ReadHeader(stream, out var channel))
            return new DiarizationAudioFile(path, AudioChannelKind.Loopback, [], truncated: true, corrupted: false);

        var blocks = new List<DiarizationAudioBlock>();
        // Блок с уже просканированным sequence (повторная запись) в список не попадает.
        var sequences = new HashSet<long>();
        bool truncated = false, corrupted = false;
        Span<byte> blockHeader = stackalloc byte[DiarizationAudioFormat.BlockHeaderSize];
        long fileLength = stream.Length, position = DiarizationAudioFormat.HeaderSize;
        while (position < fileLength)
        {
            if (fileLength - position < DiarizationAudioFormat.BlockHeaderSize)
            {
                truncated = true;
                break;
            }
            stream.Position = position;
            stream.ReadExactly(blockHeader);
            var samples = BinaryPrimitives.ReadInt32LittleEndian(blockHeader[20..]);
            if (!blockHeader[..4].SequenceEqual(DiarizationAudioFormat.BlockMarker) ||
                samples is < 1 or > DiarizationAudioFormat.MaxBlockSamples)
            {
                corrupted = true;
                break;
            }
            var blockEnd = position + DiarizationAudioFormat.BlockSize(samples);
            if (blockEnd > fileLength)
            {
                truncated = true;
                break;
            }
            var sequence = BinaryPrimitives.ReadInt64LittleEndian(blockHeader[4..]);
            if (sequences.Add(sequence))
                blocks.Add(new DiarizationAudioBlock(
                    sequence,
                    BinaryPrimitives.ReadInt64LittleEndian(blockHeader[12..]),
                    samples,
                    position + DiarizationAudioFormat.BlockHeaderSize));
            position = blockEnd;
        }
        blocks.Sort((a, b) => a.StartSample == b.StartSample
            ? a.Sequence.CompareTo(b.Sequence)
            : a.StartSample.CompareTo(b.StartSample));
        return new DiarizationAudioFile(path, channel, blocks, truncated, corrupted);
    }

    /// <summary>
    /// Читает данные блоков в <paramref name="destination"/> по смещениям <paramref name="offsets"/>:
    /// блок <c>i</c> занимает <c>Samples</c> значений начиная с <c>offsets[i]</c>. Длина
    /// назначения должна совпадать с суммой длин выбранных блоков.
    /// </summary>
    public void ReadSamples(float[] destination, ReadOnlySpan<int> offsets, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (offsets.Length != Blocks.Count)
            throw new ArgumentException("Смещений должно быть столько же, сколько блоков.", nameof(offsets));
        if (Blocks.Count == 0) return;

        using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, SharedRead, 4096);
        var buffer = new byte[4096 * 2];
        for (var i = 0; i < Blocks.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var block = Blocks[i];
            stream.Position = block.DataOffset;
            var destinationPart = destination.AsSpan(offsets[i], block.Samples);
            for (var chunkStart = 0; chunkStart < destinationPart.Length; chunkStart += 4096)
            {
                var chunk = Math.Min(4096, destinationPart.Length - chunkStart);
                stream.ReadExactly(buffer, 0, chunk * 2);
                for (var j = 0; j < chunk; j++)
                    destinationPart[chunkStart + j] = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(j * 2)) / 32768f;
            }
        }
    }

    /// <summary>Читает отсчёты блока, начиная со смещения от его начала, в назначение; возвращает число прочитанных.</summary>
    public int ReadRange(DiarizationAudioBlock block, int startInBlock, Span<float> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startInBlock);
        var count = Math.Min(destination.Length, block.Samples - startInBlock);
        if (count <= 0) return 0;
        using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, SharedRead, 4096);
        stream.Position = block.DataOffset + 2L * startInBlock;
        var buffer = new byte[4096 * 2];
        for (var chunkStart = 0; chunkStart < count; chunkStart += 4096)
        {
            var chunk = Math.Min(4096, count - chunkStart);
            stream.ReadExactly(buffer, 0, chunk * 2);
            for (var j = 0; j < chunk; j++)
                destination[chunkStart + j] = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(j * 2)) / 32768f;
        }
        return count;
    }

    /// <summary>Возвращает <c>false</c>, если заголовок файла ещё не записан целиком.</summary>
    private static bool ReadHeader(FileStream stream, out AudioChannelKind channel)
    {
        channel = AudioChannelKind.Loopback;
        Span<byte> header = stackalloc byte[DiarizationAudioFormat.HeaderSize];
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        // Неполный заголовок с совпадающим началом сигнатуры — файл ещё не готов;
        // расхождение с сигнатурой — повреждение.
        var magic = DiarizationAudioFormat.Signature;
        if (read < DiarizationAudioFormat.HeaderSize)
        {
            if (!header[..Math.Min(read, magic.Length)].SequenceEqual(magic[..Math.Min(read, magic.Length)]))
                throw new InvalidDataException("Файл не является рабочим звуком разметки: неверная сигнатура.");
            return false;
        }
        if (!header[..4].SequenceEqual(magic))
            throw new InvalidDataException("Файл не является рабочим звуком разметки: неверная сигнатура.");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        if (version != DiarizationAudioFormat.Version)
            throw new InvalidDataException($"Неизвестная версия формата рабочего звука: {version}.");
        var channelByte = header[12];
        if (channelByte > DiarizationAudioFormat.ChannelLoopback)
            throw new InvalidDataException(
                $"Неподдерживаемый канал рабочего звука: {channelByte}. " +
                $"Ожидается {DiarizationAudioFormat.ChannelMicrophone} (микрофон) или {DiarizationAudioFormat.ChannelLoopback} (собеседники).");
        channel = channelByte == DiarizationAudioFormat.ChannelMicrophone ? AudioChannelKind.Microphone : AudioChannelKind.Loopback;
        var headerSize = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
        var sampleRate = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        var encoding = header[13];
        if (headerSize != DiarizationAudioFormat.HeaderSize ||
            sampleRate != DiarizationAudioFormat.SampleRate || encoding != DiarizationAudioFormat.EncodingPcm16)
            throw new InvalidDataException("Неподдерживаемые параметры рабочего звука: ожидается PCM16 16 кГц.");
        return true;
    }
}
