using Concentus;
using Concentus.Oggfile;
using Concentus.Structs;

namespace torraVik.Core.Audio;

/// <summary>
/// Читатель Ogg/Opus с переходом к любому сэмплу: файл целиком держится в памяти, пакеты разбираются
/// один раз, а переход декодирует только предкрутку перед целью, а не весь файл с начала.
/// </summary>
/// <remarks>
/// Страницы читаются до первой повреждённой или недописанной; без корректной финальной страницы
/// длительностью считается всё, что декодируется до этого места, и файл считается незавершённым.
/// Сэмплы — моно 16 кГц.
/// </remarks>
internal sealed class OggOpusSeekableReader : IDisposable
{
    /// <summary>Наибольший пакет Opus: 120 мс при 16 кГц.</summary>
    private const int MaxPacketSamples = 1920;

    /// <summary>Предкрутка декодера перед целью перехода: 80 мс при 16 кГц (RFC 7845 §4.6).</summary>
    private const int PreRollSamples = 1280;

    private readonly IOpusDecoder _decoder;
    private readonly ReadOnlyMemory<byte>[] _packets;

    /// <summary>Номер первого декодированного сэмпла каждого пакета (16 кГц, с предустановкой).</summary>
    private readonly long[] _packetStarts;

    /// <summary>Предустановка в сэмплах 16 кГц: столько сэмплов в начале декодированного звука отбрасывается.</summary>
    private readonly long _preSkip;

    private readonly float[] _decoded = new float[MaxPacketSamples];
    private int _nextPacket;

    /// <summary>Номер декодированного сэмпла, лежащего в начале <see cref="_decoded"/>.</summary>
    private long _decodedStart;
    private int _decodedCount;
    private bool _disposed;

    private OggOpusSeekableReader(
        IOpusDecoder decoder,
        ReadOnlyMemory<byte>[] packets,
        long[] packetStarts,
        long preSkip,
        long totalSamples,
        bool isComplete)
    {
        _decoder = decoder;
        _packets = packets;
        _packetStarts = packetStarts;
        _preSkip = preSkip;
        TotalSamples = totalSamples;
        IsComplete = isComplete;
    }

    /// <summary>Длительность звука в сэмплах 16 кГц.</summary>
    public long TotalSamples { get; }

    /// <summary>Длительность звука.</summary>
    public TimeSpan Duration => TimeSpan.FromTicks(TotalSamples * TimeSpan.TicksPerSecond / 16_000);

    /// <summary>Файл дописан до страницы конца потока и прочитан целиком без повреждений.</summary>
    public bool IsComplete { get; }

    /// <summary>Номер следующего отдаваемого сэмпла.</summary>
    public long Position { get; private set; }

    /// <summary>Открывает файл и разбирает его пакеты.</summary>
    /// <param name="path">Путь к файлу Ogg/Opus.</param>
    /// <returns>Читатель, стоящий в начале звука.</returns>
    /// <exception cref="InvalidDataException">Файл не Ogg Opus.</exception>
    public static OggOpusSeekableReader Open(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        byte[] data = OggFormat.ReadWholeFile(path);

        if (!OggFormat.TryReadOpusHead(data.AsSpan(0, Math.Min(data.Length, 512)), out int preSkip48))
        {
            throw new InvalidDataException("Файл не Ogg Opus: " + path);
        }

        bool finalPage = OggFormat.TryFindFinalPage(
                data.AsSpan(Math.Max(0, data.Length - OggFormat.TailSize)),
                out long granule)
            && granule >= preSkip48 && granule <= OggOpusFileInfo.MaxGranule;

        bool readToEnd = ReadPackets(data, out List<ReadOnlyMemory<byte>> packets, out List<long> starts, out long decodedSamples);
        long preSkip = preSkip48 / 3;
        long total = Math.Max(0, decodedSamples - preSkip);
        if (finalPage)
        {
            // Гранула конца срезает дополнение нулями в последнем кадре
            total = Math.Min(total, (granule - preSkip48) / 3);
        }

        IOpusDecoder decoder = OpusCodecs.CreateDecoder();
        return new OggOpusSeekableReader(
            decoder,
            [.. packets],
            [.. starts],
            preSkip,
            total,
            finalPage && readToEnd);
    }

    /// <summary>Отдаёт следующие сэмплы звука.</summary>
    /// <param name="destination">Приёмник; не пустой.</param>
    /// <returns>Число отданных сэмплов; 0 — конец звука.</returns>
    /// <exception cref="InvalidDataException">Пакет Opus не декодируется.</exception>
    public int Read(Span<float> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (destination.IsEmpty)
        {
            throw new ArgumentException("Буфер не может быть пустым: 0 означает конец потока.", nameof(destination));
        }

        if (Position >= TotalSamples)
        {
            return 0;
        }

        long wanted = Position + _preSkip;
        while (_decodedStart + _decodedCount <= wanted)
        {
            if (!DecodeNextPacket())
            {
                return 0;
            }
        }

        int offset = (int)(wanted - _decodedStart);
        int count = (int)Math.Min(
            Math.Min(destination.Length, _decodedCount - offset),
            TotalSamples - Position);
        _decoded.AsSpan(offset, count).CopyTo(destination);
        Position += count;
        return count;
    }

    /// <summary>Переходит к сэмплу <paramref name="sample"/>; позиция прижимается к длине звука.</summary>
    /// <param name="sample">Номер сэмпла 16 кГц.</param>
    public void Seek(long sample)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        sample = Math.Clamp(sample, 0, TotalSamples);
        if (sample == Position)
        {
            return;
        }

        // Декодер начинает с пакета не позже чем за предкрутку до цели
        long from = Math.Max(0, sample + _preSkip - PreRollSamples);
        int index = Array.BinarySearch(_packetStarts, from);
        if (index < 0)
        {
            index = Math.Max(0, ~index - 1);
        }

        _decoder.ResetState();
        _nextPacket = index;
        _decodedStart = index < _packetStarts.Length ? _packetStarts[index] : 0;
        _decodedCount = 0;
        Position = sample;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _decoder.Dispose();
    }

    private bool DecodeNextPacket()
    {
        if (_nextPacket >= _packets.Length)
        {
            return false;
        }

        long start = _packetStarts[_nextPacket];
        ReadOnlyMemory<byte> packet = _packets[_nextPacket];
        _nextPacket++;
        int decoded;
        try
        {
            decoded = _decoder.Decode(packet.Span, _decoded, MaxPacketSamples, false);
        }
        catch (OpusException exception)
        {
            throw new InvalidDataException("Пакет Opus не декодируется.", exception);
        }

        _decodedStart = start;
        _decodedCount = Math.Max(0, decoded);
        return true;
    }

    /// <summary>
    /// Разбирает страницы читателем пакетов Ogg до первой повреждённой: звуковые пакеты и номера их
    /// первых сэмплов (16 кГц).
    /// </summary>
    /// <returns><see langword="true"/>, если страницы прочитаны до конца данных без повреждений.</returns>
    private static bool ReadPackets(
        byte[] data,
        out List<ReadOnlyMemory<byte>> packets,
        out List<long> starts,
        out long decodedSamples)
    {
        packets = [];
        starts = [];
        decodedSamples = 0;
        OpusOggReadStream stream;
        try
        {
            stream = new OpusOggReadStream(null, new MemoryStream(data, false));
        }
        catch (InvalidDataException)
        {
            return false;
        }

        try
        {
            while (stream.ReadNextRawPacket() is { } packet)
            {
                int samples = PacketSamples(packet);
                if (samples <= 0)
                {
                    return false;
                }

                packets.Add(packet);
                starts.Add(decodedSamples);
                decodedSamples += samples;
            }

            return true;
        }
        catch (InvalidDataException)
        {
            // Страница с неверной контрольной суммой: звук кончается на ней
            return false;
        }
        finally
        {
            stream.Close();
        }
    }

    /// <summary>Число сэмплов пакета при 16 кГц; не больше нуля — пакет испорчен.</summary>
    private static int PacketSamples(ReadOnlySpan<byte> packet)
    {
        if (packet.IsEmpty)
        {
            return 0;
        }

        try
        {
            return OpusPacketInfo.GetNumSamples(packet, 16_000);
        }
        catch (OpusException)
        {
            return 0;
        }
    }
}
