// Заглушка вместо пакета Concentus.Oggfile (класс Concentus.Oggfile.OpusOggReadStream), который здесь
// не раздаётся. Собственный разбор страниц Ogg (RFC 3533) по вызовам torraVik.Core
// (torraVik.Core/Audio/OggFormat.cs, OggOpusReader): конструктор (декодер, поток), ReadNextRawPacket(), Close().
// Запись Ogg через этот пакет в коде нет: OggOpusWriter пишет страницы сам.

using System.Buffers.Binary;
using Concentus;

namespace Concentus.Oggfile;

/// <summary>
/// Читатель пакетов Opus из контейнера Ogg. Пакеты заголовков (OpusHead, OpusTags) разбираются
/// при создании и наружу не отдаются: <see cref="ReadNextRawPacket"/> возвращает только звуковые пакеты.
/// Пакет может занимать несколько страниц (кружево 255 и флаг продолжения). Страница с неверной
/// контрольной суммой — ошибка контейнера; оборванная последняя страница — конец данных.
/// </summary>
public sealed class OpusOggReadStream
{
    private const int PageHeaderSize = 27;
    private const byte FlagContinued = 0x1;
    private const byte FlagBeginOfStream = 0x2;
    private const byte FlagEndOfStream = 0x4;
    private static readonly uint[] CrcTable = BuildCrcTable();

    private readonly Stream _stream;
    private readonly Queue<byte[]> _packets = new();
    private readonly MemoryStream _partial = new();
    private readonly byte[] _header = new byte[PageHeaderSize];
    private readonly byte[] _lacing = new byte[255];
    private int? _serial;
    private bool _hasPartial;
    private bool _endOfStream;
    private bool _closed;

    /// <summary>
    /// Открывает поток и читает заголовки Opus. Декодер здесь не нужен: наружу отдаются сырые пакеты.
    /// </summary>
    /// <exception cref="InvalidDataException">Нет первой страницы потока, OpusHead или OpusTags.</exception>
    public OpusOggReadStream(IOpusDecoder? decoder, Stream oggStream)
    {
        // The decoder argument is ignored in this stub, whereas Concentus.Oggfile keeps it to
        // decode packets.
        ArgumentNullException.ThrowIfNull(oggStream);
        _stream = oggStream;

        var head = NextPacket()
            ?? throw new InvalidDataException("В потоке Ogg нет пакета OpusHead.");
        if (head.Length < 19 || !head.AsSpan(0, 8).SequenceEqual("OpusHead"u8) || head[8] != 1)
            throw new InvalidDataException("Первый пакет потока Ogg — не OpusHead версии 1.");
        var tags = NextPacket()
            ?? throw new InvalidDataException("В потоке Ogg нет пакета OpusTags.");
        if (tags.Length < 8 || !tags.AsSpan(0, 8).SequenceEqual("OpusTags"u8))
            throw new InvalidDataException("Второй пакет потока Ogg — не OpusTags.");
    }

    /// <summary>Следующий звуковой пакет; null — конец потока или данных.</summary>
    /// <exception cref="InvalidDataException">Повреждена страница Ogg.</exception>
    public byte[]? ReadNextRawPacket()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        return NextPacket();
    }

    /// <summary>Закрывает исходный поток.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _packets.Clear();
        _stream.Dispose();
    }

    private byte[]? NextPacket()
    {
        while (_packets.Count == 0)
        {
            if (_endOfStream || !ReadPage())
                return null;
        }
        return _packets.Dequeue();
    }

    /// <summary>Читает одну страницу своего логического потока и ставит её законченные пакеты в очередь.</summary>
    private bool ReadPage()
    {
        while (true)
        {
            var got = ReadFully(_header);
            if (got == 0) return false;
            if (got < PageHeaderSize) return false; // оборванный заголовок — конец данных
            if (!_header.AsSpan(0, 4).SequenceEqual("OggS"u8))
                throw new InvalidDataException("Нет сигнатуры страницы Ogg «OggS».");
            if (_header[4] != 0)
                throw new InvalidDataException($"Неизвестная версия страницы Ogg: {_header[4]}.");

            var flags = _header[5];
            var serial = BinaryPrimitives.ReadInt32LittleEndian(_header.AsSpan(14));
            var segments = _header[26];
            if (ReadFully(_lacing.AsSpan(0, segments)) < segments) return false;
            var bodyLength = 0;
            for (var i = 0; i < segments; i++) bodyLength += _lacing[i];
            var body = new byte[bodyLength];
            if (ReadFully(body) < bodyLength) return false; // оборванное тело — конец данных

            var expected = BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(22));
            var crc = Crc(_header.AsSpan(0, 22), 0);
            crc = Crc([0, 0, 0, 0], crc);
            crc = Crc(_header.AsSpan(26, 1), crc);
            crc = Crc(_lacing.AsSpan(0, segments), crc);
            crc = Crc(body, crc);
            if (crc != expected)
                throw new InvalidDataException("Неверная контрольная сумма страницы Ogg.");

            if (_serial is null)
            {
                if ((flags & FlagBeginOfStream) == 0)
                    throw new InvalidDataException("Первая страница Ogg без флага начала потока.");
                _serial = serial;
            }
            else if (serial != _serial)
            {
                continue; // страница другого логического потока
            }

            // Продолжение без начала (или начало без продолжения) — обрывок пакета отбрасывается.
            var continued = (flags & FlagContinued) != 0;
            var skipFragment = continued && !_hasPartial;
            if (!continued) ResetPartial();

            var offset = 0;
            for (var i = 0; i < segments; i++)
            {
                int length = _lacing[i];
                if (!skipFragment)
                {
                    _partial.Write(body, offset, length);
                    _hasPartial = true;
                }
                offset += length;
                if (length < 255)
                {
                    if (!skipFragment) _packets.Enqueue(_partial.ToArray());
                    ResetPartial();
                    skipFragment = false;
                }
            }

            if ((flags & FlagEndOfStream) != 0)
            {
                _endOfStream = true;
                ResetPartial();
            }
            return true;
        }
    }

    private void ResetPartial()
    {
        _partial.SetLength(0);
        _hasPartial = false;
    }

    private int ReadFully(Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = _stream.Read(buffer[total..]);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    // CRC32 страниц Ogg: полином 0x04C11DB7, без отражения, начальное значение 0.
    private static uint Crc(ReadOnlySpan<byte> data, uint crc)
    {
        foreach (var value in data)
            crc = (crc << 8) ^ CrcTable[(int)(((crc >> 24) ^ value) & 0xFF)];
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i << 24;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 0x80000000U) != 0 ? (value << 1) ^ 0x04C11DB7 : value << 1;
            table[i] = value;
        }
        return table;
    }
}
