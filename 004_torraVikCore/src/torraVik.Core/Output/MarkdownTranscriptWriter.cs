/*
 * Renders a session as a Markdown transcript: a header built from SessionInfo, one bold timecoded
 * line per utterance appended and flushed as it arrives, and a footer with duration and per-role
 * counts. The first Stopped or Faulted session state ends the transcript, and later utterances are
 * ignored. At the end the stored utterances are emitted again, sorted by start time. A FileStream
 * is replaced by writing a temp file and moving it over the original. A seekable stream is
 * overwritten from position zero and truncated, and any other stream only gets the footer
 * appended.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Transcription;

namespace torraVik.Core.Output;

/// <summary>Passive transcript: utterances are appended in arrival order; on session end a file or seekable stream is rewritten sorted by time.</summary>
public sealed class MarkdownTranscriptWriter : ITranscriptWriter
{
    /// <summary>
    /// No byte-order mark, so the header starts at byte zero both in the live file and in the
    /// rewritten one.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Stream _stream;
    private readonly StreamWriter _writer;
    /// <summary>
    /// Kept so the sorted rewrite can reproduce the same header.
    /// </summary>
    private readonly string _header;
    /// <summary>
    /// Count utterances whose role is Me; any other role counts toward _remote.
    /// </summary>
    private long _me;
    private long _remote;
    /// <summary>
    /// Latest utterance end seen so far, used for the footer's duration.
    /// </summary>
    private TimeSpan _lastEnd;
    /// <summary>
    /// Set once the session ends. It blocks later utterances and a second footer.
    /// </summary>
    private bool _finished;
    private readonly List<Utterance> _utterances = [];

    public MarkdownTranscriptWriter(Stream stream, SessionInfo info)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(info);
        _stream = stream;
        _writer = new StreamWriter(stream, Utf8, 1024) { NewLine = "\n" };
        _header = Header(info);
        _writer.Write(_header);
        _writer.Flush();
    }

    public async ValueTask WriteAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transcriptEvent);
        if (transcriptEvent is UtteranceRecognized recognized)
        {
            if (!_finished)
                await WriteUtteranceAsync(recognized.Utterance, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every other event, such as status changes, warnings or non-final states, is ignored by
        // this writer.
        if (transcriptEvent is SessionStateChanged state and { State: SessionState.Stopped or SessionState.Faulted }
            && !_finished)
        {
            // Set before finishing, so a failure inside FinishAsync still leaves the writer
            // finished and the footer is not attempted twice.
            _finished = true;
            await FinishAsync(Footer(state), cancellationToken).ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        return _writer.DisposeAsync();
    }

    private async Task WriteUtteranceAsync(Utterance utterance, CancellationToken cancellationToken)
    {
        // Takes the maximum rather than the last value, because utterances arrive out of time
        // order.
        if (utterance.End > _lastEnd) _lastEnd = utterance.End;
        if (utterance.Role == SpeakerRole.Me) _me++; else _remote++;
        _utterances.Add(utterance);
        await _writer.WriteAsync(Line(utterance).AsMemory(), cancellationToken).ConfigureAwait(false);
        await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string Line(Utterance utterance)
    {
        return $"**[{TranscriptFormatting.Timecode(utterance.Start)}] " +
               $"{SpeakerLabels.For(utterance.Role)}:** {utterance.Text}\n\n";
    }

    private string SortedDocument(string footer)
    {
        var builder = new StringBuilder(_header);
        // Orders by start time. On equal starts microphone lines come before other channels, then
        // sequence breaks ties. Example: two utterances both starting at 00:05, one from loopback
        // and one from the microphone, print microphone first.
        foreach (var utterance in _utterances.OrderBy(u => u.Start).ThenBy(u => u.Channel != AudioChannelKind.Microphone ? 1 : 0).ThenBy(u => u.Sequence))
            builder.Append(Line(utterance));
        return builder.Append(footer).ToString();
    }

    private async Task FinishAsync(string footer, CancellationToken cancellationToken)
    {
        if (_stream is FileStream file)
        {
            string path = file.Name;
            // The temp file sits beside the target, so the final move replaces it in the same
            // directory.
            string tempPath = path + ".tmp";
            byte[] bytes = Utf8.GetBytes(SortedDocument(footer));
            try
            {
                await using (var temp = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                                 FileShare.None, bufferSize: 4096, options: FileOptions.Asynchronous))
                {
                    await temp.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    // Forced to disk before the move, so the replaced file never points at
                    // unwritten content.
                    temp.Flush(flushToDisk: true);
                }

                // The StreamWriter also disposes the original stream, and this must happen before
                // the move so an open handle does not hold the target.
                await _writer.DisposeAsync().ConfigureAwait(false);
                File.Move(tempPath, path, overwrite: true);
            }
            catch
            {
                // Removes the partial temp file and rethrows, leaving the arrival-order transcript
                // in place.
                TryDelete(tempPath);
                throw;
            }
            return;
        }

        if (_stream.CanSeek)
        {
            // Buffered appended text is flushed first, or it would be written after the reposition
            // and corrupt the rewrite.
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            _stream.Position = 0;
            await _writer.WriteAsync(SortedDocument(footer).AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Trims any bytes left beyond the new content.
            _stream.SetLength(_stream.Position);
            return;
        }
        // A non-seekable stream cannot be rewritten, so its lines stay in arrival order and only
        // the footer is added.
        await _writer.WriteAsync(footer.AsMemory(), cancellationToken).ConfigureAwait(false);
        await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed, so the exception that triggered the cleanup is
        // the one that propagates.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static string Header(SessionInfo info)
    {
        var builder = new StringBuilder();
        builder.Append("# Созвон ").Append(info.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)).Append("\n\n");
        var parts = new List<string> { "Режим: " + info.Mode };
        // Only inputs present in the map appear in the header.
        if (info.Inputs.TryGetValue(AudioChannelKind.Microphone, out var mic))
            parts.Add($"Микрофон: {mic}");
        if (info.Inputs.TryGetValue(AudioChannelKind.Loopback, out var loopback))
            parts.Add($"Loopback: {loopback}");
        parts.Add("Распознавание: " + RecognizerTitle(info.RecognizerModelId));
        builder.Append(string.Join(" · ", parts)).Append("\n\n");
        return builder.ToString();
    }

    private static string RecognizerTitle(string modelId)
    {
        ModelSpec? required = Models.ModelCatalog.RequiredForTranscription
            .FirstOrDefault(m => m.Id == modelId);
        if (required is null) return modelId;
        int separator = required.DisplayName.IndexOf(" (", StringComparison.Ordinal);
        // Cuts the display name before its first " (". For example "Name (large)" becomes "Name".
        // A separator at position 0, or an id not in the catalog, leaves the text unchanged.
        return separator > 0 ? required.DisplayName[..separator] : required.DisplayName;
    }

    private string Footer(SessionStateChanged finished)
    {
        var builder = new StringBuilder("---\n");
        if (finished.State == SessionState.Faulted)
        {
            builder.Append("Сессия завершилась с ошибкой");
            // Line endings in the reason become spaces so the message stays on one Markdown line.
            builder.Append(string.IsNullOrWhiteSpace(finished.Reason) ? "" : ": " + finished.Reason.ReplaceLineEndings(" "))
                .Append('\n');
        }
        // Duration is the later of the stop event and the last utterance end. For example, a stop
        // at 10:00 with an utterance ending at 10:02 reports 10:02.
        TimeSpan end = finished.At > _lastEnd ? finished.At : _lastEnd;
        builder.Append(CultureInfo.InvariantCulture, $"Длительность {TranscriptFormatting.Duration(end)} · реплик: Я — {_me}, Собеседник — {_remote}\n");
        return builder.ToString();
    }
}
