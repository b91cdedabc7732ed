/*
 * Serializes transcript events as JSON Lines, one compact JSON object per line, onto a
 * caller-supplied stream. The constructor writes a session_started header line and flushes it
 * before any event can arrive. Each WriteAsync call clears the shared byte buffer and
 * Utf8JsonWriter, serializes one known event type into the buffer, adds a newline, then writes and
 * flushes that whole line to the stream. Event types the switch does not match produce no output.
 * The buffer and JSON writer are reused by every call, so calls must not run concurrently.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Output;

/// <summary>JSON Lines stream contract. Consumers must tolerate future event types.</summary>
public sealed class JsonlTranscriptWriter : ITranscriptWriter
{
    /// <summary>
    /// Goes into the header's format field so readers can tell which line schema follows.
    /// </summary>
    public const string FormatId = "torravik-transcript-jsonl/0";

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false
    };

    private readonly Stream _stream;
    private readonly Utf8JsonWriter _json;
    /// <summary>
    /// Holds exactly one serialized line at a time; it starts at 1024 bytes and grows for longer
    /// lines.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _buffer = new(1024);

    public JsonlTranscriptWriter(Stream stream, SessionInfo info)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(info);
        _stream = stream;
        // The JSON writer targets the buffer, not the stream, so bytes reach the stream only after
        // FinishLine has flushed them and added the newline.
        _json = new Utf8JsonWriter(_buffer, WriterOptions);
        // The header is written and flushed synchronously here, so it is always the first line,
        // before any event.
        WriteHeader(info);
        _stream.Write(_buffer.WrittenSpan);
        _stream.Flush();
    }

    public async ValueTask WriteAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transcriptEvent);
        // Drops the previous line's bytes and clears the writer's state. Without Reset the writer
        // would refuse to start a second top-level object.
        _buffer.ResetWrittenCount();
        _json.Reset(_buffer);

        switch (transcriptEvent)
        {
            case UtteranceRecognized recognized:
                WriteUtterance(recognized);
                break;
            case ChannelStatusChanged status:
                WriteStatus(status);
                break;
            case PipelineWarning warning:
                WriteWarning(warning);
                break;
            case SessionStateChanged state:
                WriteSessionState(state);
                break;
            // Unrecognized events are skipped without writing or flushing anything, in line with
            // the contract that the event set can grow.
            default:
                return;
        }
        FinishLine();
        // Each line is written and flushed whole, so a reader tailing the stream sees only
        // complete records.
        await _stream.WriteAsync(_buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The JSON writer is disposed before the stream it ultimately feeds.
        await _json.DisposeAsync().ConfigureAwait(false);
        await _stream.DisposeAsync().ConfigureAwait(false);
    }

    private void WriteHeader(SessionInfo info)
    {
        _json.WriteStartObject();
        _json.WriteString("type", "session_started");
        _json.WriteString("format", FormatId);
        // Millisecond precision with the UTC offset, using the invariant culture so the text does
        // not depend on the machine's locale.
        _json.WriteString("started_at", info.StartedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
        _json.WriteString("app_version", info.AppVersion);
        _json.WriteString("mode", info.Mode);
        _json.WriteString("recognizer_model", info.RecognizerModelId);
        _json.WriteString("vad_model", info.VadModelId);
        _json.WriteStartObject("inputs");
        // Sorting by key gives the same field order for the same set of inputs; each key becomes a
        // snake_case field name.
        foreach (var (kind, device) in info.Inputs.OrderBy(pair => pair.Key))
            _json.WriteString(TranscriptFormatting.SnakeCase(kind), device);
        _json.WriteEndObject();
        _json.WriteEndObject();
        // The header finishes its own line because the constructor copies the buffer to the stream
        // directly.
        FinishLine();
    }

    private void WriteUtterance(UtteranceRecognized recognized)
    {
        Utterance utterance = recognized.Utterance;
        _json.WriteStartObject();
        _json.WriteString("type", "utterance");
        _json.WriteNumber("at_ms", TranscriptFormatting.Milliseconds(recognized.At));
        _json.WriteNumber("seq", utterance.Sequence);
        _json.WriteString("channel", TranscriptFormatting.SnakeCase(utterance.Channel));
        _json.WriteString("role", TranscriptFormatting.SnakeCase(utterance.Role));
        _json.WriteNumber("start_ms", TranscriptFormatting.Milliseconds(utterance.Start));
        _json.WriteNumber("end_ms", TranscriptFormatting.Milliseconds(utterance.End));
        _json.WriteString("text", utterance.Text);
        // latency_ms is always present and is null when there is no latency, so consumers can rely
        // on the key existing.
        if (utterance.Latency is { } latency)
            _json.WriteNumber("latency_ms", TranscriptFormatting.Milliseconds(latency));
        else
            _json.WriteNull("latency_ms");
        _json.WriteEndObject();
    }

    private void WriteStatus(ChannelStatusChanged status)
    {
        _json.WriteStartObject();
        _json.WriteString("type", "status");
        _json.WriteNumber("at_ms", TranscriptFormatting.Milliseconds(status.At));
        _json.WriteString("channel", TranscriptFormatting.SnakeCase(status.Channel));
        _json.WriteString("state", TranscriptFormatting.SnakeCase(status.Status.State));
        _json.WriteString("device", status.Status.DeviceName);
        _json.WriteString("detail", status.Status.Detail);
        _json.WriteEndObject();
    }

    private void WriteWarning(PipelineWarning warning)
    {
        _json.WriteStartObject();
        _json.WriteString("type", "warning");
        _json.WriteNumber("at_ms", TranscriptFormatting.Milliseconds(warning.At));
        _json.WriteString("code", TranscriptFormatting.SnakeCase(warning.Code));
        // channel is always emitted, as null for warnings not tied to a channel.
        if (warning.Channel is { } channel)
            _json.WriteString("channel", TranscriptFormatting.SnakeCase(channel));
        else
            _json.WriteNull("channel");
        _json.WriteString("message", warning.Message);
        _json.WriteEndObject();
    }

    private void WriteSessionState(SessionStateChanged state)
    {
        _json.WriteStartObject();
        _json.WriteString("type", "session_state");
        _json.WriteNumber("at_ms", TranscriptFormatting.Milliseconds(state.At));
        _json.WriteString("state", TranscriptFormatting.SnakeCase(state.State));
        _json.WriteString("reason", state.Reason);
        _json.WriteEndObject();
    }

    private void FinishLine()
    {
        // Flush commits the writer's pending bytes into _buffer. The newline must be requested
        // after that, or the span it lands in would sit before the uncommitted JSON and be
        // overwritten.
        _json.Flush();
        var span = _buffer.GetSpan(1);
        span[0] = (byte)'\n';
        _buffer.Advance(1);
    }
}
