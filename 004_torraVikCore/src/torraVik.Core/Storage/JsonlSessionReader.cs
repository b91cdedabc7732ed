/*
 * Reads a diagnostic JSONL session file in one forward pass, hashing the raw bytes with SHA-256 as
 * they are read. Read opens the file through OpenFile and wraps it in HashingStream, so the
 * StreamReader's reads feed the hash. The first non-blank line goes to ParseHeader, which throws
 * InvalidDataException if it is not a valid header. Every later non-blank line goes to
 * TryParseEvent, and a failed line only raises the skipped count. The small ReadString, ReadLong,
 * TryTime and TryChannel helpers return null or false on a missing field or wrong JSON kind, so
 * bad field types never throw.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

/// <summary>
/// Строгий чтец диагностического JSONL-файла torraVik.
///
/// Файл по природе может обрываться посреди строки при kill -9 или падении — читатель
/// требует корректный заголовок и принимает каждую успешно разобранную строку события;
/// всё остальное учитывается как пропущенные строки и отбрасывается.
/// </summary>
internal static class JsonlSessionReader
{
    /// <summary>Верхняя граница отметок времени в миллисекундах.</summary>
    private const long MaxMilliseconds = 1_000_000_000_000;

    /// <summary>Граница показываемого имени format.</summary>
    private const int MaxFormatLength = 64;

    /// <summary>afterLine вызывается один раз на каждую строку файла (в том числе пустую); параметр — её порядковый номер для прогресса на вызывающей стороне.</summary>
    public static JsonlSession Read(string path, Action<int>? afterLine, CancellationToken cancellationToken)
    {
        using FileStream file = OpenFile(path);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using HashingStream hashing = new(file, hash);
        using StreamReader reader = new(hashing, new UTF8Encoding(false), true);

        // info stays null until the first non-blank line, which must be the header; every
        // non-blank line after it is treated as an event.
        SessionInfo? info = null;
        List<TranscriptEvent> events = [];
        int skipped = 0;
        int lineNumber = 0;

        // ReadLine also returns a final line that has no terminator, so a line cut off mid-write
        // still arrives here and simply fails event parsing.
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The counter rises for blank lines too, so reported numbers match physical lines: the
            // file's first line reports 1.
            afterLine?.Invoke(++lineNumber);
            // Whitespace-only lines are neither the header nor counted as skipped.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (info is null)
            {
                // ParseHeader throws rather than returning null, so a bad first line aborts the
                // whole read instead of trying a later line as the header.
                info = ParseHeader(line, path);
            }
            else if (TryParseEvent(line, out TranscriptEvent? result))
            {
                events.Add(result!);
            }
            else
            {
                // Counts lines that are not JSON, have an unknown or missing type, or fail field
                // validation; a truncated last line adds exactly one.
                skipped++;
            }
        }

        // Reached only for an empty file or one whose lines are all blank.
        if (info is null)
            throw new InvalidDataException(
                $"Файл не похож на JSONL torraVik: нет строки session_started ({path}).");

        // ReadLine has returned null, so the inner stream reached its end and the digest covers
        // every byte of the file, including any BOM; the hex string is 64 lowercase characters.
        byte[] digest = hash.GetCurrentHash();
        return new JsonlSession(info, events, skipped, Convert.ToHexStringLower(digest));
    }

    /// <summary>FileShare.ReadWrite | FileShare.Delete намеренно позволяет читать активно пишущийся сеанс. DirectoryNotFoundException сообщается как FileNotFoundException.</summary>
    private static FileStream OpenFile(string path)
    {
        try
        {
            return new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
        }
        catch (DirectoryNotFoundException exception)
        {
            // Callers then handle one exception type for a missing directory and a missing file
            // alike.
            throw new FileNotFoundException($"Файл не найден: {path}", path, exception);
        }
    }

    private static SessionInfo ParseHeader(string line, string path)
    {
        // Declared outside the try so that the catch covers only parsing, while the using block
        // below disposes the document on every later exit.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Первая строка есть, но не JSON вообще: по-прежнему «файл не похож на сеанс
            // torraVik», а не сырое исключение парсера.
            throw new InvalidDataException(
                $"Файл не похож на JSONL torraVik: нет строки session_started, первая строка не JSON ({path}).");
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            // The type is checked before the format, so an unrelated JSON object on the first line
            // gets the "no session_started" message rather than a format error.
            if (root.ValueKind != JsonValueKind.Object
                || ReadString(root, "type") != "session_started")
                throw new InvalidDataException(
                    $"Файл не похож на JSONL torraVik: нет строки session_started ({path}).");

            string? format = ReadString(root, "format");
            // Only this exact string is accepted; any other version, including a newer one, is
            // rejected.
            if (format != "torravik-transcript-jsonl/0")
            {
                // Truncate limits how much of an unexpected value is echoed into the exception
                // message.
                string shown = format is null ? "не указан" : Truncate(format);
                throw new InvalidDataException(
                    $"Неподдерживаемый формат JSONL: {shown}; поддерживается " +
                    $"torravik-transcript-jsonl/0 ({path}).");
            }

            // Arguments are evaluated left to right, so a bad started_at is reported before a
            // missing field; each Required call throws when its field is absent or not a string.
            return new SessionInfo(
                ParseStartedAt(ReadString(root, "started_at"), path),
                Required(root, "app_version", path),
                Required(root, "mode", path),
                Required(root, "recognizer_model", path),
                Required(root, "vad_model", path),
                ParseInputs(root));
        }
    }

    private static DateTimeOffset ParseStartedAt(string? text, string path)
    {
        // With DateTimeStyles.None, a timestamp without an offset is taken as local time instead
        // of being rejected.
        if (text is not null
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed))
            return parsed;
        throw new InvalidDataException($"В заголовке JSONL нет корректного started_at ({path}).");
    }

    private static string Required(JsonElement root, string name, string path)
        => ReadString(root, name) ?? throw new InvalidDataException($"В заголовке JSONL нет поля {name} ({path}).");

    /// <summary>
    /// inputs is optional: if it is absent or not an object, the result is an empty dictionary.
    /// Unknown channel names and non-string values are dropped, and a repeated channel keeps its
    /// last value.
    /// </summary>
    private static Dictionary<AudioChannelKind, string> ParseInputs(JsonElement root)
    {
        Dictionary<AudioChannelKind, string> result = [];
        if (root.TryGetProperty("inputs", out JsonElement inputs)
            && inputs.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in inputs.EnumerateObject())
            {
                if (TranscriptFormatting.TryParseSnakeCase(property.Name, out AudioChannelKind channel)
                    && property.Value.ValueKind == JsonValueKind.String)
                    result[channel] = property.Value.GetString()!;
            }
        }
        return result;
    }

    /// <summary>Обрезает показываемое значение до MaxFormatLength символов.</summary>
    private static string Truncate(string text)
        => text.Length > MaxFormatLength ? text[..MaxFormatLength] + "…" : text;

    private static bool TryParseEvent(string line, out TranscriptEvent? result)
    {
        result = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            // at_ms is required for every event type, and a line without it is skipped whatever
            // its type.
            if (root.ValueKind != JsonValueKind.Object || !TryTime(root, "at_ms", out TimeSpan at))
                return false;

            // A missing or unknown type hits the default arm, so the line counts as skipped
            // instead of failing the read.
            result = ReadString(root, "type") switch
            {
                "utterance" => ParseUtterance(root, at),
                "status" => ParseStatus(root, at),
                "warning" => ParseWarning(root, at),
                "session_state" => ParseState(root, at),
                _ => null
            };
            return result is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static TranscriptEvent? ParseUtterance(JsonElement root, TimeSpan at)
    {
        // seq must be a positive integer that fits in a long, and end_ms may equal start_ms but
        // not precede it: start 1500 with end 1200 rejects the line.
        if (!ReadLong(root, "seq", out long sequence) || sequence < 1
            || !TryChannel(root, "channel", out AudioChannelKind channel)
            || !TryTime(root, "start_ms", out TimeSpan startOffset)
            || !TryTime(root, "end_ms", out TimeSpan endOffset)
            || endOffset < startOffset)
            return null;

        string? text = ReadString(root, "text");
        // A missing or empty text rejects the utterance.
        if (text is not { Length: > 0 })
            return null;

        TimeSpan? latency = null;
        // An absent or null latency_ms gives no latency; a present but invalid value rejects the
        // whole line rather than just dropping the field.
        if (root.TryGetProperty("latency_ms", out JsonElement latencyElement)
            && latencyElement.ValueKind != JsonValueKind.Null)
        {
            if (!TryTime(root, "latency_ms", out TimeSpan latencyValue))
                return null;
            latency = latencyValue;
        }

        // The speaker role is not read from the file; it is derived from the channel.
        return new UtteranceRecognized(at, new Utterance(
            sequence, channel, SpeakerRoles.ForChannel(channel), startOffset, endOffset, text, latency));
    }

    private static TranscriptEvent? ParseStatus(JsonElement root, TimeSpan at)
    {
        if (!TryChannel(root, "channel", out AudioChannelKind channel)
            || !TranscriptFormatting.TryParseSnakeCase(ReadString(root, "state"), out AudioSourceState state))
            return null;

        // device and detail are optional, and they become null when they are absent or not
        // strings.
        return new ChannelStatusChanged(at, channel, new AudioSourceStatus(
            state, ReadString(root, "device"), ReadString(root, "detail")));
    }

    private static TranscriptEvent? ParseWarning(JsonElement root, TimeSpan at)
    {
        if (!TranscriptFormatting.TryParseSnakeCase(ReadString(root, "code"), out PipelineWarningCode code))
            return null;

        AudioChannelKind? channel = null;
        // Same rule as latency: an absent or null channel means a session-wide warning, while an
        // unparseable channel rejects the line.
        if (root.TryGetProperty("channel", out JsonElement channelElement)
            && channelElement.ValueKind != JsonValueKind.Null)
        {
            if (!TryChannel(root, "channel", out AudioChannelKind value))
                return null;
            channel = value;
        }

        // A missing message becomes an empty string, so the warning still needs only at_ms and
        // code.
        return new PipelineWarning(at, code, channel, ReadString(root, "message") ?? string.Empty);
    }

    private static TranscriptEvent? ParseState(JsonElement root, TimeSpan at)
    {
        if (!TranscriptFormatting.TryParseSnakeCase(ReadString(root, "state"), out SessionState state))
            return null;
        return new SessionStateChanged(at, state, ReadString(root, "reason"));
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // A value of the wrong kind, such as a number where a string is expected, is treated
        // exactly like a missing field.
        if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
            return null;
        return element.GetString();
    }

    private static bool ReadLong(JsonElement root, string name, out long value)
    {
        value = 0;
        // TryGetInt64 fails for fractions such as 12.5 and for integers beyond the long range, so
        // such fields count as invalid.
        return root.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value);
    }

    private static bool TryTime(JsonElement root, string name, out TimeSpan value)
    {
        value = default;
        // The accepted range is 0 to MaxMilliseconds inclusive: 1_000_000_000_000 passes, one more
        // fails, and any negative value fails.
        if (!ReadLong(root, name, out long ms) || ms < 0 || ms > MaxMilliseconds)
            return false;
        value = TimeSpan.FromMilliseconds(ms);
        return true;
    }

    private static bool TryChannel(JsonElement root, string name, out AudioChannelKind channel)
        => TranscriptFormatting.TryParseSnakeCase(ReadString(root, name), out channel);

    /// <summary>Пропускает прочитанные байты через SHA-256 без дополнительного прохода по файлу.</summary>
    private sealed class HashingStream : Stream
    {
        /// <summary>
        /// The wrapper does not dispose inner or hash; Read disposes them through its own using
        /// declarations.
        /// </summary>
        private readonly Stream inner;
        private readonly IncrementalHash hash;

        public HashingStream(Stream inner, IncrementalHash hash)
        {
            this.inner = inner;
            this.hash = hash;
        }

        public override bool CanRead => true;
        /// <summary>
        /// Only sequential reads are offered, which is all StreamReader needs.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// The array overload routes through the span overload, so both read paths feed the hash.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            // inner may return fewer bytes than requested, so only the slice actually filled is
            // hashed; at end of stream, read is 0 and nothing is appended.
            int read = inner.Read(buffer);
            hash.AppendData(buffer[..read]);
            return read;
        }

        /// <summary>
        /// Nothing is ever written, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
