/*
 * Converts overlap worker messages to and from one compact JSON object per line. Serialize writes
 * a "v" version field, a "type" discriminator and then the fields of the concrete record.
 * Durations go out as whole milliseconds and enums as text through EnumText. Parse reads the line
 * with JsonDocument, throws on a mismatched version, and hands the root to a per-type reader. Each
 * reader builds the record only when every required field has the expected JSON kind and range.
 * Otherwise Parse returns null, as it also does for malformed JSON, a missing version or type, and
 * an unknown type.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>
/// Ручной JSON записью по байтам: десериализация читает <see cref="JsonDocument"/> и разбирает
/// поля через <see cref="JsonElement.TryGetProperty(string, out JsonElement)"/> на типизированные значения.
/// </summary>
internal static class OverlapWorkerJson
{
    /// <summary>
    /// Written as "v" in every message and compared exactly on read, so a peer sending another
    /// value gets a NotSupportedException from Parse rather than a null.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// No indentation means no line breaks between tokens, so each message stays on the single line
    /// the line-based exchange needs.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new() { Indented = false };
    /// <summary>
    /// Messages are flat objects, so deeper input makes JsonDocument.Parse throw a JsonException,
    /// which Parse turns into null.
    /// </summary>
    private static readonly JsonDocumentOptions ReaderOptions = new() { MaxDepth = 8 };

    public static string Serialize(OverlapWorkerMessage message)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        // Disposing the writer flushes its pending bytes into the buffer, which is why WrittenSpan
        // is read only after this block ends.
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", ProtocolVersion);
            switch (message)
            {
                case OverlapWorkerStarted m:
                    writer.WriteString("type", "started");
                    writer.WriteNumber("pid", m.ProcessId);
                    writer.WriteNumber("sessionId", m.SessionId);
                    writer.WriteNumber("moments", m.Moments);
                    break;
                case OverlapWorkerModelsLoaded m:
                    writer.WriteString("type", "modelsLoaded");
                    writer.WriteNumber("loadMs", Milliseconds(m.LoadDuration));
                    writer.WriteNumber("threads", m.Threads);
                    writer.WriteString("runtime", m.Runtime);
                    break;
                case OverlapWorkerCentroids m:
                    writer.WriteString("type", "centroids");
                    writer.WriteNumber("speakers", m.Speakers);
                    writer.WriteNumber("durationMs", Milliseconds(m.Duration));
                    break;
                case OverlapWorkerMomentStarted m:
                    writer.WriteString("type", "momentStarted");
                    writer.WriteNumber("momentId", m.MomentId);
                    break;
                case OverlapWorkerMomentFinished m:
                    writer.WriteString("type", "momentFinished");
                    writer.WriteNumber("momentId", m.MomentId);
                    writer.WriteString("state", EnumText.ToText(m.State));
                    // An absent failure is written as an explicit JSON null, so the key is always
                    // present; MomentFinished accepts either null or a missing key.
                    if (m.Failure is { } failure) writer.WriteString("failure", EnumText.ToText(failure)); else writer.WriteNull("failure");
                    writer.WriteBoolean("autoMoved", m.AutoMoved);
                    writer.WriteBoolean("keptUserEdit", m.KeptUserEdit);
                    writer.WriteNumber("audioMs", Milliseconds(m.Audio));
                    writer.WriteNumber("processingMs", Milliseconds(m.Processing));
                    break;
                case OverlapWorkerFinished m:
                    writer.WriteString("type", "finished");
                    writer.WriteNumber("processed", m.Processed);
                    writer.WriteNumber("failed", m.Failed);
                    writer.WriteNumber("autoMoved", m.AutoMoved);
                    writer.WriteNumber("processingMs", Milliseconds(m.Processing));
                    break;
                case OverlapWorkerInterrupted:
                    writer.WriteString("type", "interrupted");
                    break;
                case OverlapWorkerFailed m:
                    writer.WriteString("type", "failed");
                    writer.WriteString("error", EnumText.ToText(m.Error));
                    writer.WriteString("message", m.Message);
                    break;
                default:
                    // An unhandled subtype throws instead of emitting an object that would carry
                    // only "v".
                    throw new ArgumentException($"Неизвестный вид сообщения протокола: {message.GetType().Name}.", nameof(message));
            }
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Returns null for anything that is not a usable protocol line, but throws for a well-formed
    /// line carrying another version.
    /// </summary>
    public static OverlapWorkerMessage? Parse(string line)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line, ReaderOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            // Non-objects and non-integer versions count as noise, not as a version mismatch; for
            // example {"v":1.5} returns null, while {"v":2,"type":"started"} reaches the throw
            // below.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("v", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number || !versionElement.TryGetInt32(out var version))
                return null;
            if (version != ProtocolVersion)
                throw new NotSupportedException($"Версия протокола исполнителя {version} не поддерживается (ожидалась {ProtocolVersion}).");
            if (!TryString(root, "type", out var type))
                return null;

            // Parses the type before any fields, so an unrecognised type returns null without
            // reading the other fields; "interrupted" carries no fields at all.
            return type switch
            {
                "started" => Started(root),
                "modelsLoaded" => ModelsLoaded(root),
                "centroids" => Centroids(root),
                "momentStarted" => TryLong(root, "momentId", out var moment)
                    ? new OverlapWorkerMomentStarted(moment)
                    : null,
                "momentFinished" => MomentFinished(root),
                "finished" => Finished(root),
                "interrupted" => new OverlapWorkerInterrupted(),
                "failed" => Failed(root),
                _ => null
            };
        }
    }

    /// <summary>
    /// Each reader here returns null as soon as one required field is missing or has the wrong
    /// kind, so partial records are never built.
    /// </summary>
    private static OverlapWorkerStarted? Started(JsonElement root)
    {
        if (!TryInt(root, "pid", out var pid) || !TryLong(root, "sessionId", out var session)
            || !TryInt(root, "moments", out var moments))
            return null;
        return new OverlapWorkerStarted(pid, session, moments);
    }

    private static OverlapWorkerModelsLoaded? ModelsLoaded(JsonElement root)
    {
        if (!TryDuration(root, "loadMs", out var loadDuration) || !TryInt(root, "threads", out var threads)
            || !TryString(root, "runtime", out var runtime))
            return null;
        return new OverlapWorkerModelsLoaded(loadDuration, threads, runtime);
    }

    private static OverlapWorkerCentroids? Centroids(JsonElement root)
    {
        if (!TryInt(root, "speakers", out var speakers) || !TryDuration(root, "durationMs", out var duration))
            return null;
        return new OverlapWorkerCentroids(speakers, duration);
    }

    private static OverlapWorkerMomentFinished? MomentFinished(JsonElement root)
    {
        // All six required fields must parse before the optional failure is considered.
        if (!TryLong(root, "momentId", out var moment) || !TryEnum(root, "state", out OverlapMomentState state)
            || !TryBool(root, "autoMoved", out var autoMoved) || !TryBool(root, "keptUserEdit", out var kept)
            || !TryDuration(root, "audioMs", out var audio) || !TryDuration(root, "processingMs", out var processing))
            return null;

        OverlapFailure? failure = null;
        // A missing key or JSON null gives no failure, but a present value must be valid enum
        // text; for example "failure":5 rejects the whole message.
        if (root.TryGetProperty("failure", out var failureElement) && failureElement.ValueKind != JsonValueKind.Null)
        {
            if (!TryEnum(root, "failure", out OverlapFailure value))
                return null;
            failure = value;
        }

        return new OverlapWorkerMomentFinished(moment, state, failure, autoMoved, kept, audio, processing);
    }

    private static OverlapWorkerFinished? Finished(JsonElement root)
    {
        if (!TryInt(root, "processed", out var processed) || !TryInt(root, "failed", out var failed)
            || !TryInt(root, "autoMoved", out var autoMoved) || !TryDuration(root, "processingMs", out var processing))
            return null;
        return new OverlapWorkerFinished(processed, failed, autoMoved, processing);
    }

    private static OverlapWorkerFailed? Failed(JsonElement root)
    {
        if (!TryEnum(root, "error", out OverlapWorkerError error) || !TryString(root, "message", out var text))
            return null;
        return new OverlapWorkerFailed(error, text);
    }

    /// <summary>
    /// Math.Round defaults to rounding halves to even, so 1.5 ms becomes 2 and 2.5 ms also becomes
    /// 2; sub-millisecond precision is lost on the wire.
    /// </summary>
    private static long Milliseconds(TimeSpan value) => (long)Math.Round(value.TotalMilliseconds);

    private static bool TryString(JsonElement root, string name, out string text)
    {
        // The out value is reset first so callers see an empty string rather than a stale value
        // whenever the result is false.
        text = string.Empty;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String) return false;
        text = element.GetString() ?? string.Empty;
        return true;
    }

    private static bool TryInt(JsonElement root, string name, out int number)
    {
        number = 0;
        // TryGetInt32 fails for fractions and values outside the int range, such as 1.5 or
        // 2147483648, which makes the caller reject the message.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out number);
    }

    private static bool TryLong(JsonElement root, string name, out long number)
    {
        number = 0L;
        // Used for identifiers and durations, whose values can exceed the int range.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out number);
    }

    private static bool TryBool(JsonElement root, string name, out bool flag)
    {
        flag = false;
        // Only JSON true or false is accepted; strings like "true" and the numbers 0 or 1 fail.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        flag = element.GetBoolean();
        return true;
    }

    private static bool TryDuration(JsonElement root, string name, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        // Rejects negative values and values above the largest TimeSpan in whole milliseconds, so
        // FromMilliseconds below cannot overflow; "audioMs":-1 makes the message null.
        if (!TryLong(root, name, out var milliseconds) || milliseconds < 0 || milliseconds > (long)TimeSpan.MaxValue.TotalMilliseconds)
            return false;
        duration = TimeSpan.FromMilliseconds(milliseconds);
        return true;
    }

    private static bool TryEnum<T>(JsonElement root, string name, out T value) where T : struct, Enum
    {
        value = default;
        // Enums travel only as strings, so a numeric value fails TryString before
        // EnumText.TryParse is reached.
        return TryString(root, name, out var text) && EnumText.TryParse(text, out value);
    }
}
