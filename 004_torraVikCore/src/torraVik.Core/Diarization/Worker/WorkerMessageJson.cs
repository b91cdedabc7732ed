/*
 * Turns worker-to-observer messages into single-line JSON and back again. Serialize writes an
 * object with "v" first, then a "type" tag and that type's fields. Parse reverses this, type by
 * type, through a small set of Try readers. Each reader checks that the property exists and has
 * the right JSON kind before reading it, so bad input makes Parse return null instead of throwing.
 * The one exception is a different protocol version, which throws. Enum values travel as their
 * member names with a lowercase first letter, via EnumText, and durations travel as whole
 * milliseconds.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization.Worker;

/// <summary>
/// Исключение на стороне <b>наблюдателя</b>: он не смог запустить исполнитель разметки.
/// </summary>
public sealed class WorkerStartException : Exception
{
    public WorkerStartException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Сообщения исполнителя наблюдателю — построчный JSON. Разметка живёт в отдельном
/// процессе, и наблюдатель узнаёт о её ходе только из этих строк.
/// </summary>
internal static class WorkerMessageJson
{
    /// <summary>Версия этого формата.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// Without indentation the writer emits no line breaks, and it escapes newlines inside string
    /// values. Each message therefore stays on exactly one line, as a line-by-line reader needs.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new() { Indented = false };
    /// <summary>
    /// The deepest valid message is three levels deep (root, the names array, one name object). A
    /// deeper document makes JsonDocument.Parse throw a JsonException, which Parse turns into null.
    /// </summary>
    private static readonly JsonDocumentOptions ReaderOptions = new() { MaxDepth = 8 };

    public static string Serialize(DiarizationWorkerMessage message)
    {
        // 256 bytes is only the starting capacity; the buffer grows when a message needs more.
        var buffer = new ArrayBufferWriter<byte>(256);
        // Disposing the writer at the end of this block flushes it. WrittenSpan is read only after
        // that, so the returned text holds the complete object.
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            // The version goes before the type in every message, and Parse checks it before it
            // even looks at the type.
            writer.WriteNumber("v", ProtocolVersion);
            switch (message)
            {
                case WorkerStarted started:
                    writer.WriteString("type", "started");
                    writer.WriteNumber("pid", started.ProcessId);
                    writer.WriteNumber("sessionId", started.SessionId);
                    break;
                case WorkerEngineLoaded loaded:
                    writer.WriteString("type", "engineLoaded");
                    // The duration is rounded to whole milliseconds, so 1234.6 ms is sent as 1235,
                    // and anything below a millisecond is lost.
                    writer.WriteNumber("loadMs", (long)Math.Round(loaded.LoadDuration.TotalMilliseconds));
                    writer.WriteNumber("threads", loaded.Threads);
                    break;
                case WorkerProgress progress:
                    writer.WriteString("type", "progress");
                    // ToText turns a member such as FooBar into "fooBar", and Parse only accepts
                    // that exact spelling.
                    writer.WriteString("phase", EnumText.ToText(progress.Phase));
                    writer.WriteNumber("processed", progress.Processed);
                    writer.WriteNumber("total", progress.Total);
                    break;
                case WorkerFinished finished:
                    writer.WriteString("type", "finished");
                    writer.WriteString("state", EnumText.ToText(finished.State));
                    writer.WriteString("reason", EnumText.ToText(finished.Reason));
                    writer.WriteNumber("speakers", finished.Speakers);
                    writer.WriteNumber("assigned", finished.Assigned);
                    writer.WriteNumber("kept", finished.Kept);
                    writer.WriteNumber("unassigned", finished.Unassigned);
                    writer.WriteNumber("inputMs", Milliseconds(finished.Input));
                    writer.WriteNumber("processingMs", Milliseconds(finished.Processing));
                    writer.WriteBoolean("audioErased", finished.AudioErased);
                    writer.WriteString("source", EnumText.ToText(finished.Source));
                    // When Names is null the "names" key is left out entirely. An empty list is
                    // written as [], and Parse reads that back as an empty list rather than null.
                    if (finished.Names is IReadOnlyList<SpeakerNameOutcome> names)
                    {
                        writer.WriteStartArray("names");
                        foreach (SpeakerNameOutcome name in names)
                        {
                            writer.WriteStartObject();
                            writer.WriteNumber("speakerId", name.SpeakerId);
                            writer.WriteNumber("before", name.UtterancesBefore);
                            writer.WriteNumber("after", name.UtterancesAfter);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                    }
                    // Overlaps are also written only when present, so Parse has to treat a missing
                    // "overlaps" block as normal.
                    if (finished.Overlaps is { } overlaps)
                    {
                        writer.WriteStartObject("overlaps");
                        writer.WriteNumber("found", overlaps.Found);
                        writer.WriteNumber("added", overlaps.Added);
                        writer.WriteNumber("gone", overlaps.Gone);
                        writer.WriteNumber("resultsReset", overlaps.ResultsReset);
                        writer.WriteNumber("decisionsKept", overlaps.DecisionsKept);
                        writer.WriteEndObject();
                    }
                    break;
                case WorkerInterrupted:
                    writer.WriteString("type", "interrupted");
                    break;
                case WorkerFailed failed:
                    writer.WriteString("type", "failed");
                    writer.WriteString("error", EnumText.ToText(failed.Error));
                    writer.WriteString("message", failed.Message);
                    break;
                default:
                    // A new message record must get a case here and a matching branch in Parse's
                    // type switch.
                    throw new ArgumentException(
                        $"Неизвестный вид сообщения протокола: {message.GetType().Name}.", nameof(message));
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// <see langword="null"/> — строка не из этого протокола: пустая, чужой JSON,
    /// повреждённый текст, документ глубже <see cref="ReaderOptions"/>, неизвестный
    /// тип сообщения или недостающее поле.
    ///
    /// Другая версия протокола — <see cref="NotSupportedException"/>.
    /// </summary>
    public static DiarizationWorkerMessage? Parse(string line)
    {
        JsonDocument document;
        try
        {
            // Malformed or empty text and over-deep nesting all end up in the catch below.
            document = JsonDocument.Parse(line, ReaderOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        // JsonElement values are only valid while the document exists. Every field is therefore
        // copied into a record before this block disposes the document.
        using (document)
        {
            JsonElement root = document.RootElement;
            // "v" must be a JSON number that fits an int; a line that fails this is treated as
            // foreign, not as a different version.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out JsonElement versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt32(out int version))
            {
                return null;
            }
            if (version != ProtocolVersion)
            {
                throw new NotSupportedException(
                    $"Версия протокола исполнителя {version} не поддерживается (ожидалась {ProtocolVersion}).");
            }
            // A line with a valid version but no string "type" is also rejected as null.
            if (!TryString(root, "type", out string noun))
                return null;

            // Type names are compared case-sensitively. "interrupted" needs no fields, so it
            // always succeeds.
            return noun switch
            {
                "started" => Started(root),
                "engineLoaded" => EngineLoaded(root),
                "progress" => Progress(root),
                "finished" => Finished(root),
                "interrupted" => new WorkerInterrupted(),
                "failed" => Failed(root),
                _ => null,
            };
        }
    }

    /// <summary>
    /// Each type reader requires all of its fields, and a single missing or wrongly typed field
    /// rejects the whole message.
    /// </summary>
    private static WorkerStarted? Started(JsonElement root)
        => TryInt(root, "pid", out int pid) && TryLong(root, "sessionId", out long sessionId)
            ? new WorkerStarted(pid, sessionId)
            : null;

    private static WorkerEngineLoaded? EngineLoaded(JsonElement root)
        => TryDuration(root, "loadMs", out TimeSpan load) && TryInt(root, "threads", out int threads)
            ? new WorkerEngineLoaded(load, threads)
            : null;

    private static WorkerProgress? Progress(JsonElement root)
        => TryEnum(root, "phase", out DiarizationPhase phase)
           && TryInt(root, "processed", out int processed)
           && TryInt(root, "total", out int total)
            ? new WorkerProgress(phase, processed, total)
            : null;

    /// <summary>
    /// Names and Overlaps are read separately and never reject the message. If they are missing or
    /// malformed, they just come through as null.
    /// </summary>
    private static WorkerFinished? Finished(JsonElement root)
        => TryEnum(root, "state", out DiarizationState state)
           && TryEnum(root, "reason", out DiarizationReason reason)
           && TryInt(root, "speakers", out int speakers)
           && TryInt(root, "assigned", out int assigned)
           && TryInt(root, "kept", out int kept)
           && TryInt(root, "unassigned", out int unassigned)
           && TryDuration(root, "inputMs", out TimeSpan input)
           && TryDuration(root, "processingMs", out TimeSpan processing)
           && TryBool(root, "audioErased", out bool audioErased)
           && TryEnum(root, "source", out DiarizationSource source)
            ? new WorkerFinished(state, reason, speakers, assigned, kept, unassigned,
                input, processing, audioErased, source, ReadNames(root), ReadOverlaps(root))
            : null;

    /// <summary>
    /// Блока перекрытий может не быть или он неполон: тогда <see langword="null"/>.
    /// </summary>
    private static OverlapRecount? ReadOverlaps(JsonElement root)
        => root.TryGetProperty("overlaps", out JsonElement element)
           && element.ValueKind == JsonValueKind.Object
           && TryInt(element, "found", out int found)
           && TryInt(element, "added", out int added)
           && TryInt(element, "gone", out int gone)
           && TryInt(element, "resultsReset", out int resultsReset)
           && TryInt(element, "decisionsKept", out int decisionsKept)
            ? new OverlapRecount(found, added, gone, resultsReset, decisionsKept)
            : null;

    /// <summary>
    /// One bad entry discards the whole list, not just that entry, so a caller never receives part
    /// of a list.
    /// </summary>
    private static List<SpeakerNameOutcome>? ReadNames(JsonElement root)
    {
        if (!root.TryGetProperty("names", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            return null;
        var names = new List<SpeakerNameOutcome>();
        foreach (JsonElement item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !TryLong(item, "speakerId", out long speakerId)
                || !TryInt(item, "before", out int before)
                || !TryInt(item, "after", out int after))
            {
                return null;
            }
            names.Add(new SpeakerNameOutcome(speakerId, before, after));
        }
        return names;
    }

    private static WorkerFailed? Failed(JsonElement root)
        => TryEnum(root, "error", out DiarizationWorkerError error) && TryString(root, "message", out string message)
            ? new WorkerFailed(error, message)
            : null;

    /// <summary>
    /// Uses the same rounding as the engine load time, so every duration field has the same
    /// precision.
    /// </summary>
    private static long Milliseconds(TimeSpan value)
        => (long)Math.Round(value.TotalMilliseconds);

    /// <summary>
    /// The out value is set before any check, so a caller that ignores a false result still sees an
    /// empty string and never null.
    /// </summary>
    private static bool TryString(JsonElement root, string name, out string text)
    {
        text = string.Empty;
        if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
            return false;
        text = element.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Fails on numbers that don't fit an int, such as 3000000000, and on fractional values such as
    /// 1.5.
    /// </summary>
    private static bool TryInt(JsonElement root, string name, out int number)
    {
        number = 0;
        return root.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out number);
    }

    private static bool TryLong(JsonElement root, string name, out long number)
    {
        number = 0;
        return root.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt64(out number);
    }

    /// <summary>
    /// Only the literals true and false are accepted; the string "true" or the numbers 0 and 1 are
    /// rejected.
    /// </summary>
    private static bool TryBool(JsonElement root, string name, out bool flag)
    {
        flag = false;
        if (!root.TryGetProperty(name, out JsonElement element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        flag = element.GetBoolean();
        return true;
    }

    /// <summary>
    /// Negative values fail, as do values above the largest millisecond count a TimeSpan can hold
    /// (about 922337203685477), so FromMilliseconds is never given a value that overflows.
    /// </summary>
    private static bool TryDuration(JsonElement root, string name, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (!TryLong(root, name, out long milliseconds)
            || milliseconds < 0
            || milliseconds > (long)TimeSpan.MaxValue.TotalMilliseconds)
            return false;
        duration = TimeSpan.FromMilliseconds(milliseconds);
        return true;
    }

    /// <summary>
    /// The field must be a string that matches exactly one of the lowercase enum names, or the read
    /// fails.
    /// </summary>
    private static bool TryEnum<T>(JsonElement root, string name, out T value) where T : struct, Enum
    {
        value = default;
        return TryString(root, name, out string text) && EnumText.TryParse(text, out value);
    }
}

/// <summary>Словарные имена перечислений в протоколе исполнителя.</summary>
internal static class EnumText
{
    /// <summary>Имя значения перечисления с маленькой буквы.</summary>
    public static string ToText<T>(T value) where T : struct, Enum
    {
        // Only the first character is lowered, so SessionInUse becomes "sessionInUse". An empty
        // name is returned unchanged.
        string name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>Несловарное значение не превращается в «догадку» — отказ, как в остальном протоколе.</summary>
    public static bool TryParse<T>(string text, out T value) where T : struct, Enum
    {
        // Searches every defined value and compares its wire name with ordinal, case-sensitive
        // equality, so "SessionInUse" with a capital S is not found.
        foreach (T candidate in Enum.GetValues<T>())
        {
            if (string.Equals(ToText(candidate), text, StringComparison.Ordinal))
            {
                value = candidate;
                return true;
            }
        }
        // On failure the enum's default is handed out together with false.
        value = default;
        return false;
    }
}
