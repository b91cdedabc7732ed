/*
 * Reads, checks and writes Ogg/Opus recording files. OggFormat parses page headers, computes the
 * page CRC and extracts the OpusHead pre-skip and the granule of the final end-of-stream page.
 * OggOpusFileInfo applies those checks to only the first 512 bytes and the last 64 KiB to report
 * completeness and duration without decoding. OggOpusReader loads the whole file, uses the same
 * checks to learn the length, then decodes packet by packet, dropping pre-skip and trimming
 * padding. OggOpusWriter encodes 20 ms frames into pages written straight to its stream and ends
 * with the end-of-stream page whose granule the reader and inspector depend on; granules count 48
 * kHz samples, so 16 kHz counts are multiplied or divided by 3.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Concentus;
using Concentus.Oggfile;

namespace torraVik.Core.Audio;

/// <summary>Разбор страниц Ogg и их CRC для файлов Ogg/Opus.</summary>
internal static class OggFormat
{
    /// <summary>
    /// Fixed Ogg page header length: byte 26 holds the segment count and the lacing table starts
    /// right after, at offset 27.
    /// </summary>
    public const int PageHeaderSize = 27;
    public const int MaxSegments = 255;
    public const int OpusHeadSize = 19;
    /// <summary>
    /// Header-type bits stored in byte 5 of each page.
    /// </summary>
    public const byte FlagBeginOfStream = 0x2;
    public const byte FlagEndOfStream = 0x4;
    /// <summary>
    /// The largest possible page is 27 + 255 + 255 × 255 = 65307 bytes, so a whole final page of
    /// any size fits in this tail window.
    /// </summary>
    public const int TailSize = 65536;

    /// <summary>Весь файл в память; файл может дописываться или удаляться другим процессом.</summary>
    public static byte[] ReadWholeFile(string path)
    {
        // ReadWrite and Delete sharing lets a file that another process is still writing or
        // deleting be opened; a buffer size of 1 turns off FileStream's own buffering, since
        // everything is read in one call.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            1,
            FileOptions.SequentialScan);
        // The checked cast throws OverflowException for files over int.MaxValue bytes instead of
        // wrapping; if the file shrinks after Length is read, ReadExactly throws
        // EndOfStreamException.
        var data = new byte[checked((int)stream.Length)];
        stream.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Built once at type initialisation; entry i is the CRC contribution of byte i shifted into
    /// the top of the register.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>CRC32 страниц: полином 0x04C11DB7 без отражения и без обращения</summary>
    public static uint Crc(ReadOnlySpan<byte> data, uint crc = 0)
    {
        var table = CrcTable;
        foreach (var value in data)
        {
            // MSB-first table step: the top register byte XOR the input byte picks the entry, and
            // the left shift drops that byte. There is no final XOR, so a result can be passed
            // back in as crc to continue over more data, as PageCrc does.
            crc = (crc << 8) ^ table[(int)(((crc >> 24) ^ value) & 0xFF)];
        }

        return crc;
    }

    /// <summary>CRC страницы с обнулённым полем контрольной суммы</summary>
    public static uint PageCrc(ReadOnlySpan<byte> page)
    {
        // Поле контрольной суммы (байты 22..25) считается нулями
        var crc = Crc(page[..22]);
        // Four zero bytes stand in for the stored checksum, so a page can be verified in place
        // without copying; WritePage also computes its CRC with the field zeroed, so the two
        // agree.
        crc = Crc(new byte[4], crc);
        return Crc(page[26..], crc);
    }

    /// <summary>Заголовок и размер одной страницы Ogg; false — нет сигнатуры или версии либо таблица сегментов не помещается в данные</summary>
    public static bool TryParsePage(
        ReadOnlySpan<byte> data,
        out byte flags,
        out long granule,
        out int pageSize)
    {
        flags = 0;
        granule = 0;
        pageSize = 0;
        // At least a full fixed header, the "OggS" capture pattern and stream structure version 0.
        if (data.Length < PageHeaderSize || !data[..4].SequenceEqual("OggS"u8) || data[4] != 0)
        {
            return false;
        }

        var segments = data[26];
        // Only the lacing table must fit; the body may extend past the data, so pageSize can
        // exceed data.Length and callers compare it themselves.
        if (data.Length < PageHeaderSize + segments)
        {
            return false;
        }

        var payload = 0;
        // Body length is the sum of the lacing values: lacing 255, 255, 10 gives 520 body bytes
        // and pageSize 27 + 3 + 520 = 550.
        foreach (var length in data.Slice(PageHeaderSize, segments))
        {
            payload += length;
        }

        flags = data[5];
        granule = BinaryPrimitives.ReadInt64LittleEndian(data[6..]);
        pageSize = PageHeaderSize + segments + payload;
        return true;
    }

    /// <summary>Предустановка (pre-skip) из OpusHead первой страницы потока</summary>
    public static bool TryReadOpusHead(ReadOnlySpan<byte> start, out int preSkip)
    {
        preSkip = 0;
        // Only a page flagged as beginning of stream can carry OpusHead.
        if (!TryParsePage(start, out var flags, out _, out _) || (flags & FlagBeginOfStream) == 0)
        {
            return false;
        }

        var segments = start[26];
        // The first lacing value is the OpusHead packet length; 255 would mean the packet
        // continues into further segments, which is rejected, as is anything shorter than 19 bytes
        // or extending past the data.
        var headLength = start[PageHeaderSize];
        var headOffset = PageHeaderSize + segments;
        if (segments < 1 || headLength < OpusHeadSize || headLength == MaxSegments
            || start.Length < headOffset + headLength)
        {
            return false;
        }

        var head = start.Slice(headOffset, headLength);
        // Magic, version 1 and channel count 1: only mono files like those OggOpusWriter produces
        // are accepted.
        if (!head[..8].SequenceEqual("OpusHead"u8) || head[8] != 1 || head[9] != 1)
        {
            return false;
        }

        // Pre-skip sits at offset 10 and counts 48 kHz samples.
        preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head[10..]);
        return true;
    }

    /// <summary>Гранула последней страницы в хвосте; true только для страницы конца потока с верным CRC</summary>
    /// <remarks>Кандидат должен заканчиваться ровно в конце данных; иначе ищется более ранняя сигнатура</remarks>
    public static bool TryFindFinalPage(ReadOnlySpan<byte> tail, out long granule)
    {
        granule = 0;
        // Each pass searches for the last "OggS" before end and treats everything from it to the
        // tail's end as one candidate page.
        for (var end = tail.Length; end > 0;)
        {
            var found = tail[..end].LastIndexOf("OggS"u8);
            if (found < 0)
            {
                return false;
            }

            var candidate = tail[found..];
            // A candidate qualifies only if its parsed size reaches exactly the end of the tail;
            // an "OggS" inside a payload or a cut-off last page fails this. With a truncated last
            // page no earlier page can end exactly at the tail end either, so the search ends in
            // false.
            if (TryParsePage(candidate, out var flags, out var candidateGranule, out var pageSize)
                && pageSize == candidate.Length)
            {
                // The first page that ends at the data end is the final one: without the
                // end-of-stream flag or with a wrong CRC the file counts as unfinished, and no
                // earlier page is tried.
                if ((flags & FlagEndOfStream) == 0
                    || PageCrc(candidate) != BinaryPrimitives.ReadUInt32LittleEndian(candidate[22..]))
                {
                    return false;
                }

                granule = candidateGranule;
                return true;
            }

            // The next search is limited to bytes before this occurrence.
            end = found;
        }

        return false;
    }
    /// <summary>
    /// Each table entry comes from 8 steps of MSB-first division by the polynomial, starting with
    /// the byte in the top 8 bits.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i << 24;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 0x80000000U) != 0
                    ? (value << 1) ^ 0x04C11DB7
                    : value << 1;
            }

            table[i] = value;
        }

        return table;
    }
}

/// <summary>Результат проверки файла Ogg/Opus: завершённость, длительность и объём</summary>
internal readonly record struct OggOpusInspection(bool IsComplete, TimeSpan? Duration, long Bytes);

/// <summary>Проверка файла Ogg/Opus считыванием только начала и конца: без декодирования и без полного чтения</summary>
internal static class OggOpusFileInfo
{
    /// <summary>
    /// Enough for the writer's first page: 27 header bytes, 1 lacing byte and a 19-byte OpusHead.
    /// </summary>
    private const int HeadWindow = 512;
    /// <summary>
    /// The cap keeps samples × TimeSpan.TicksPerSecond within a long: 2^38 × 10^7 ≈ 2.7 × 10^18,
    /// below long.MaxValue ≈ 9.2 × 10^18.
    /// </summary>
    internal const long MaxGranule = 274_877_906_944; // 2^38 сэмплов 48 кГц

    /// <summary>Проверка без декодирования: OpusHead, CRC финальной страницы, гранула не меньше предустановки и в пределах лимита</summary>
    public static OggOpusInspection Inspect(string path)
    {
        var bytes = 0L; // доступен после catch: частичный файл с известным объёмом надёжнее «неполный 0»
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                1,
                FileOptions.SequentialScan);
            bytes = stream.Length;
            // Files shorter than 512 bytes give a shorter span; an empty file gives an empty span,
            // which TryReadOpusHead rejects.
            Span<byte> head = stackalloc byte[(int)Math.Min(bytes, HeadWindow)];
            stream.ReadExactly(head);
            if (!OggFormat.TryReadOpusHead(head, out var preSkip))
            {
                return Incomplete(bytes);
            }

            // Up to the last 64 KiB; for a small file the tail is the whole file and overlaps the
            // head.
            var tail = new byte[(int)Math.Min(bytes, OggFormat.TailSize)];
            _ = stream.Seek(bytes - tail.Length, SeekOrigin.Begin);
            stream.ReadExactly(tail);
            if (!OggFormat.TryFindFinalPage(tail, out var granule)
                || granule < preSkip || granule > MaxGranule)
            {
                return Incomplete(bytes);
            }

            // Example: granule 960312 with pre-skip 312 gives 960000 samples, and 960000 × 10^7 /
            // 48000 = 200000000 ticks, which is 20 s.
            var samples = granule - preSkip;
            return new OggOpusInspection(
                true,
                TimeSpan.FromTicks(samples * TimeSpan.TicksPerSecond / 48_000),
                bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException)
        {
            // Open, read, seek and overflow failures all yield an unfinished result with the
            // length known so far, which stays 0 if the open itself failed.
            return Incomplete(bytes);
        }
    }

    private static OggOpusInspection Incomplete(long bytes) => new(false, null, bytes);
}

/// <summary>Читатель Ogg/Opus: файл целиком держится в памяти; без корректного хвоста
/// отдаются все декодированные пакеты до конца данных</summary>
internal sealed class OggOpusReader : IDisposable
{
    /// <summary>
    /// 120 ms is the longest Opus packet, so one packet always fits in _decoded.
    /// </summary>
    private const int MaxPacketSamples = 1920; // 120 мс при 16 кГц

    private readonly OpusOggReadStream _packets;
    private readonly IOpusDecoder? _decoder;
    private readonly long _totalSamples;
    private readonly float[] _decoded = new float[MaxPacketSamples];
    /// <summary>
    /// 16 kHz samples still to drop from the start of the decoded output.
    /// </summary>
    private long _toSkip;
    /// <summary>
    /// _decodedStart and _decodedEnd bound the decoded samples in _decoded that Read has not yet
    /// returned.
    /// </summary>
    private int _decodedStart;
    private int _decodedEnd;
    private bool _ended;

    private OggOpusReader(OpusOggReadStream packets, IOpusDecoder? decoder, long skip, long totalSamples)
    {
        _packets = packets;
        _decoder = decoder;
        _toSkip = skip;
        _totalSamples = totalSamples;
    }

    /// <summary>
    /// Samples returned by Read so far, at 16 kHz.
    /// </summary>
    public long Position { get; private set; }

    /// <summary>Длительность файла в сэмплах 16 кГц; -1 — хвост неполон</summary>
    public long TotalSamples => _totalSamples;

    public static OggOpusReader Open(string path)
    {
        // The whole file stays in memory and is wrapped in a MemoryStream for the Concentus packet
        // reader.
        byte[] data = OggFormat.ReadWholeFile(path);

        if (!OggFormat.TryReadOpusHead(data.AsSpan(0, Math.Min(data.Length, 512)), out var preSkip))
        {
            throw new InvalidDataException("Файл не Ogg Opus: " + path);
        }

        var totalSamples = -1L;
        // Длительность известна только при целой финальной странице; гранула 48 кГц переводится в сэмплы 16 кГц
        if (OggFormat.TryFindFinalPage(
                data.AsSpan(Math.Max(0, data.Length - OggFormat.TailSize)),
                out var granule)
            && granule >= preSkip && granule <= OggOpusFileInfo.MaxGranule)
        {
            // Example: granule 960312 and pre-skip 312 give 960000 / 3 = 320000 samples, which is
            // 20 s at 16 kHz.
            totalSamples = (granule - preSkip) / 3;
        }

        // The decoder is created first so it can be disposed if building the packet stream throws.
        var decoder = OpusCodecs.CreateDecoder();
        try
        {
            // Pre-skip is passed in 16 kHz samples, so 312 becomes 104.
            return new OggOpusReader(
                new OpusOggReadStream(decoder, new MemoryStream(data, false)),
                decoder,
                preSkip / 3,
                totalSamples);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            decoder?.Dispose();
            throw new InvalidDataException("Файл не читается как Ogg Opus: " + path, exception);
        }
    }

    public int Read(Span<float> destination)
    {
        if (destination.IsEmpty)
        {
            // An empty destination is rejected because a return of 0 is reserved for end of
            // stream.
            throw new ArgumentException("Буфер не может быть пустым: 0 означает конец потока.", nameof(destination));
        }

        // Loops because a packet can leave an empty window once pre-skip is dropped or the tail is
        // trimmed.
        while (_decodedStart == _decodedEnd)
        {
            if (_ended || !DecodeNextPacket())
            {
                return 0;
            }
        }

        // Copies as much as fits; the rest stays in the window for the next call.
        var count = Math.Min(destination.Length, _decodedEnd - _decodedStart);
        _decoded.AsSpan(_decodedStart, count).CopyTo(destination);
        _decodedStart += count;
        Position += count;
        return count;
    }

    public void Dispose()
    {
        // After Dispose, Read returns any samples already decoded and then 0, never touching the
        // closed stream.
        _ended = true;
        _packets.Close();
        _decoder?.Dispose();
    }

    private bool DecodeNextPacket()
    {
        byte[]? packet;
        try
        {
            packet = _packets.ReadNextRawPacket();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new InvalidDataException("Контейнер Ogg повреждён.", exception);
        }

        // A null packet marks the end of the container.
        if (packet is null)
        {
            _ended = true;
            return false;
        }

        int decoded;
        try
        {
            decoded = _decoder!.Decode(packet, _decoded, MaxPacketSamples, false);
        }
        catch (OpusException exception)
        {
            throw new InvalidDataException("Пакет Opus не декодируется.", exception);
        }

        // At most one packet's worth of pre-skip is dropped per packet; any remainder carries over
        // to the next.
        var skipped = (int)Math.Min(_toSkip, decoded);
        _toSkip -= skipped;
        var end = decoded;
        // With a known length, end is capped at the samples still owed, plus skipped because the
        // window starts there. Example: total 320000, Position 319900, 320 decoded, nothing
        // skipped, gives end 100 and sets _ended.
        if (_totalSamples >= 0)
        {
            // Известная длительность срезает дополнение нулями в последнем кадре
            end = (int)Math.Min(end, Math.Max(0, _totalSamples - Position + skipped));
            _ended = Position + end - skipped >= _totalSamples;
        }

        _decodedStart = skipped;
        // Math.Max keeps the window empty rather than negative when the cap falls below skipped.
        _decodedEnd = Math.Max(skipped, end);
        return true;
    }
}

/// <summary>Потоковая запись Ogg/Opus: каждая готовая страница сразу уходит в поток и не накапливается
/// в памяти. Писатель владеет потоком и закрывает его</summary>
internal sealed class OggOpusWriter : IDisposable
{
    /// <summary>
    /// 1275 bytes is the largest packet Opus produces for one frame.
    /// </summary>
    private const int MaxPacketBytes = 51 * 25;
    private const int PacketsPerPage = 50; // 50 × 20 мс: страница на секунду звука
    /// <summary>
    /// 320 × 3 = 960: the granule advance for each 20 ms packet.
    /// </summary>
    private const int Samples48PerFrame = OpusCodecs.FrameSamples * 3;
    /// <summary>
    /// 27 + 255 = 282: the body always starts here, leaving room for the largest header so that
    /// WritePage can place the header right before the body.
    /// </summary>
    private const int BodyOffset = OggFormat.PageHeaderSize + OggFormat.MaxSegments;

    private readonly Stream _stream;
    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// Random stream serial for each file.
    /// </summary>
    private readonly int _serial = Random.Shared.Next();
    private readonly short[] _frame = new short[OpusCodecs.FrameSamples];
    private readonly byte[] _packet = new byte[MaxPacketBytes];
    private readonly byte[] _page = new byte[BodyOffset + OggFormat.MaxSegments * 255];
    private readonly byte[] _lacing = new byte[OggFormat.MaxSegments];
    /// <summary>
    /// Pre-skip in 48 kHz samples, as written into OpusHead and used for the final granule.
    /// </summary>
    private readonly int _preSkip;
    /// <summary>
    /// Samples collected in _frame that are not yet encoded.
    /// </summary>
    private int _frameFill;
    private long _packetsEncoded;
    /// <summary>
    /// _pagePackets, _pageSegments and _pageBodyBytes describe the page being filled and are reset
    /// by WritePage.
    /// </summary>
    private int _pagePackets;
    private int _pageSegments;
    private int _pageBodyBytes;
    private int _pageSequence;
    private bool _completed;
    private bool _disposed;

    public OggOpusWriter(string path, Func<string, Stream> openStream)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(openStream);
        Path = path;
        _encoder = OpusCodecs.CreateEncoder();
        _preSkip = _encoder.Lookahead * 3;
        _stream = openStream(path);
        try
        {
            // The writer owns the stream, so it is disposed here if the header pages fail.
            WriteHeaderPages();
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public string Path { get; }
    public long SamplesWritten { get; private set; }

    public void WriteSamples(ReadOnlySpan<float> samples)
    {
        ThrowIfNotWritable();
        foreach (var sample in samples)
        {
            _frame[_frameFill++] = ToPcm16(sample);
            if (_frameFill == _frame.Length)
            {
                EncodeFrame();
            }
        }

        // Counts the caller's samples only; padding added in Complete is never included.
        SamplesWritten += samples.Length;
    }

    public void WriteSilence(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ThrowIfNotWritable();
        for (var i = 0; i < count; i++)
        {
            _frame[_frameFill++] = 0;
            if (_frameFill == _frame.Length)
            {
                EncodeFrame();
            }
        }

        SamplesWritten += count;
    }

    /// <summary>Кодирует остаток кадра, дописывает страницу конца потока и закрывает поток</summary>
    public void Complete()
    {
        // A second Complete does nothing; Complete after Dispose throws.
        if (_completed)
        {
            return;
        }

        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_frameFill > 0)
        {
            PadAndEncodeFrame();
        }

        // кодер отстаёт на Lookahead: кадры тишины дописываются, пока он не выдаст весь звук;
        // гранула конца — точная длина, лишнее срезается при чтении
        var totalSamples = SamplesWritten + _encoder.Lookahead;
        // Example: with 960 samples written and a lookahead of 104, three packets cover 960
        // samples, which is below 1064, so one more silent frame is encoded, giving 1280.
        while (_packetsEncoded * OpusCodecs.FrameSamples < totalSamples)
        {
            PadAndEncodeFrame();
        }

        // The final granule is pre-skip plus the exact input length in 48 kHz samples, so readers
        // recover SamplesWritten as (granule - preSkip) / 3.
        FlushPage(_preSkip + SamplesWritten * 3, true);
        if (_stream is FileStream file)
        {
            // Flush(true) also flushes the operating system's buffers to disk.
            file.Flush(true);
        }
        else
        {
            _stream.Flush();
        }

        // Both flags are set so that the later Dispose returns immediately.
        _completed = true;
        _disposed = true;
        _stream.Dispose();
    }

    /// <summary>Безопасный конец без Complete (ошибка потребителя): страница без флага конца отражает обрыв</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Pending packets go out as a page without the end-of-stream flag, so OggOpusFileInfo
        // reports the file as unfinished.
        _disposed = true;
        try
        {
            if (_pagePackets > 0)
            {
                FlushPage(_packetsEncoded * Samples48PerFrame, false);
            }

            _stream.Flush();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            // сбой дозаписи не мешает закрытию потока
        }
        finally
        {
            _stream.Dispose();
        }
    }

    private void ThrowIfNotWritable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_completed)
        {
            throw new InvalidOperationException("Файл уже завершён.");
        }
    }

    private void PadAndEncodeFrame()
    {
        // Zeroes the unfilled rest of the frame so the last frame is padded with silence.
        Array.Clear(_frame, _frameFill, _frame.Length - _frameFill);
        EncodeFrame();
    }

    private void EncodeFrame()
    {
        var length = _encoder.Encode(_frame, OpusCodecs.FrameSamples, _packet, _packet.Length);
        _frameFill = 0;
        if (length < 1)
        {
            throw new InvalidOperationException("Кодер вернул пакет нулевой длины.");
        }

        // A new page starts after 50 packets or when this packet's lacing entries (length / 255 +
        // 1) would exceed 255; the flushed page's granule is the 48 kHz count of all packets
        // already encoded.
        if (_pagePackets == PacketsPerPage || _pageSegments + length / 255 + 1 > OggFormat.MaxSegments)
        {
            FlushPage(_packetsEncoded * Samples48PerFrame, false);
        }

        // The packet is appended to the body after the page's earlier packets.
        _packet.AsSpan(0, length).CopyTo(_page.AsSpan(BodyOffset + _pageBodyBytes));
        _pageBodyBytes += length;
        AppendLacing(length);
        _pagePackets++;
        _packetsEncoded++;
    }

    private void WriteHeaderPages()
    {
        // OpusHead: версия 1, моно, предустановка, исходная частота 16 кГц, усиление 0, схема каналов 0
        Span<byte> head = stackalloc byte[OggFormat.OpusHeadSize];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1;
        head[9] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(head[10..], (ushort)_preSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(head[12..], 16_000);
        BinaryPrimitives.WriteInt16LittleEndian(head[16..], 0);
        head[18] = 0;
        WriteSinglePacketPage(head, OggFormat.FlagBeginOfStream);

        // OpusTags holds the encoder version as the vendor string and a user comment count of 0.
        var version = Encoding.UTF8.GetBytes(_encoder.GetVersionString());
        // 8 bytes of magic, a 4-byte vendor length, the vendor bytes and a 4-byte comment count.
        Span<byte> tags = stackalloc byte[12 + version.Length + 4];
        "OpusTags"u8.CopyTo(tags);
        BinaryPrimitives.WriteInt32LittleEndian(tags[8..], version.Length);
        version.CopyTo(tags[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(tags[(12 + version.Length)..], 0);
        WriteSinglePacketPage(tags, 0);
    }

    private void WriteSinglePacketPage(ReadOnlySpan<byte> packet, byte flags)
    {
        packet.CopyTo(_page.AsSpan(BodyOffset));
        _pageBodyBytes = packet.Length;
        AppendLacing(packet.Length);
        // Header pages carry granule 0.
        WritePage(0, flags);
    }

    private void AppendLacing(int length)
    {
        // длина кратна 255 — нуль в длине обязателен, иначе граница пакета неоднозначна
        for (; length >= 0xFF; length -= 0xFF)
        {
            _lacing[_pageSegments++] = 0xFF;
        }

        _lacing[_pageSegments++] = (byte)length;
    }

    private void FlushPage(long granule, bool endOfStream)
        => WritePage(granule, endOfStream ? OggFormat.FlagEndOfStream : (byte)0);

    private void WritePage(long granule, byte flags)
    {
        var headerSize = OggFormat.PageHeaderSize + _pageSegments;
        // The header is right-aligned against the body: with 3 segments it is 30 bytes long and
        // starts at 282 - 30 = 252, so header and body form one contiguous span.
        var offset = BodyOffset - headerSize;
        var header = _page.AsSpan(offset, headerSize);
        "OggS"u8.CopyTo(header);
        header[4] = 0;
        header[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(header[6..], granule);
        BinaryPrimitives.WriteInt32LittleEndian(header[14..], _serial);
        BinaryPrimitives.WriteInt32LittleEndian(header[18..], _pageSequence++);
        // The CRC field is zeroed first, then filled with the CRC of the whole page.
        BinaryPrimitives.WriteUInt32LittleEndian(header[22..], 0);
        header[26] = (byte)_pageSegments;
        _lacing.AsSpan(0, _pageSegments).CopyTo(header[27..]);
        var page = _page.AsSpan(offset, headerSize + _pageBodyBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(header[22..], OggFormat.Crc(page));
        // Page counters are reset so the next packet starts a fresh page.
        _pagePackets = 0;
        _pageSegments = 0;
        _pageBodyBytes = 0;
        _stream.Write(page);
    }

    /// <summary>
    /// Scales by 32767, rounds and clamps, with NaN mapped to silence: 1.5 clamps to 32767 and -1
    /// becomes -32767.
    /// </summary>
    private static short ToPcm16(float sample)
        => float.IsNaN(sample) ? (short)0 : (short)Math.Clamp(MathF.Round(sample * 32_767), short.MinValue, short.MaxValue);
}
