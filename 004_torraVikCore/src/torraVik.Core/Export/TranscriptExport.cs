/*
 * Builds an export document from a stored session and renders it as Markdown, plain text or DOCX,
 * with helpers for naming export files. CreateDocument is the common first step for ToMarkdown,
 * ToPlainText and SaveDocxAsync. It resolves speaker labels and turns each utterance into a line.
 * It places each recognized second voice directly after the utterance it overlaps, and it collects
 * participants, utterance counts and a state note. ToMarkdown and SaveDocxAsync pass the document
 * to Write, which dispatches to a format writer; ToPlainText lays the text out itself.
 * SuggestFileName, Extension and TryGetFormat map titles and extensions to file names and formats.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Export;

/// <summary>
/// Single export pipeline for a stored session's transcript.
/// </summary>
public static class TranscriptExport
{
    /// <summary>
    /// Added at the end of the document only when ExportOptions.IncludeSignature is set;
    /// SaveDocxAsync always uses default options.
    /// </summary>
    public const string Signature = "Сделано в torraVik — расшифровка созвонов без облака";

    /// <summary>
    /// Stands in for text that cleans to an empty string, so a line never shows a speaker with
    /// nothing after it.
    /// </summary>
    private const string EmptyLineText = "…";
    private const string UndeterminedSpeaker = "Говорящий не определён";
    private const string DefaultFileName = "Созвон";
    /// <summary>
    /// Measured in UTF-16 chars, not in user-visible characters.
    /// </summary>
    private const int MaxFileNameLength = 100;
    /// <summary>
    /// Control characters are not listed here; SanitizeFileName replaces them separately.
    /// </summary>
    private const string InvalidFileNameChars = "<>:\"/\\|?*";
    /// <summary>
    /// Holds 22 names: CON, PRN, AUX, NUL, COM1–COM9 and LPT1–LPT9. AvoidReservedName compares
    /// against them case-insensitively.
    /// </summary>
    private static readonly string[] ReservedDeviceNames = new[] { "CON", "PRN", "AUX", "NUL" }
        .Concat(Enumerable.Range(1, 9).Select(static i => "COM" + i))
        .Concat(Enumerable.Range(1, 9).Select(static i => "LPT" + i))
        .ToArray();

    public static ExportDocument CreateDocument(StoredSession session, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(options);

        var summary = session.Summary;
        // Every speaker gets an entry, so later lookups by a speaker's own Id cannot miss.
        var labels = new Dictionary<long, string>(session.Speakers.Count);
        foreach (var speaker in session.Speakers)
            labels[speaker.Id] = Label(speaker.Label, speaker.Role, speaker.Cluster);

        var secondVoices = VisibleSecondVoices(session);
        // Built only when there is a second-voice line to resolve. TryAdd keeps the first
        // utterance seen for a repeated sequence number.
        var speakerOfSequence = new Dictionary<long, long>();
        if (secondVoices.Count > 0)
        {
            // Overlaps may reference an utterance on either channel, so a lookup
            // limited to loopback could drop a visible second-voice line.
            foreach (var utterance in session.Utterances)
                speakerOfSequence.TryAdd(utterance.Sequence, utterance.SpeakerId);
        }

        var lines = new List<ExportLine>(session.Utterances.Count + secondVoices.Count);
        var speakersWithLines = new HashSet<long>();
        // ToDictionary throws if two speakers share an Id, so speaker Ids must be unique.
        var speakersById = session.Speakers.ToDictionary(static s => s.Id);
        foreach (var utterance in session.Utterances)
        {
            // An utterance whose speaker is missing from Speakers still gets a line, with its role
            // taken from the utterance's channel and a label built from that role alone.
            var role = speakersById.TryGetValue(utterance.SpeakerId, out var speaker)
                ? speaker.Role
                : SpeakerRoles.ForChannel(utterance.Channel);
            var name = labels.TryGetValue(utterance.SpeakerId, out var label)
                ? label
                : Label(null, role, null);
            var cleaned = ExportText.Clean(utterance.Text);

            lines.Add(new ExportLine(
                utterance.Start,
                name,
                role,
                cleaned.Length == 0 ? EmptyLineText : cleaned,
                Simultaneous: false));
            // Only utterance speakers count as participants, so a speaker heard only as a second
            // voice is not listed.
            speakersWithLines.Add(utterance.SpeakerId);

            // Lines keep utterance order, with each second voice inserted right after its
            // utterance; nothing is sorted by start time.
            if (secondVoices.TryGetValue(utterance.Id, out var moment))
                lines.Add(SecondVoiceLine(moment.SecondVoice, labels, speakerOfSequence, session.Speakers));
        }

        // Passing the same labels keeps the names in the counts identical to the names on the
        // lines.
        var utteranceCounts = FormatUtteranceCounts(session, labels);

        // Participants follow the order of session.Speakers, not the order of first appearance.
        var participants = session.Speakers
            .Where(s => speakersWithLines.Contains(s.Id))
            .Select(s => labels[s.Id])
            .ToArray();

        // A title that cleans to empty becomes "Созвон" followed by the start time in dd.MM.yyyy
        // HH:mm, formatted with the invariant culture.
        var title = ExportText.Clean(summary.Title);
        return new ExportDocument(
            title.Length == 0 ? DefaultTitle(summary.StartedAt) : title,
            summary.StartedAt,
            summary.Duration,
            participants,
            StateNote(summary),
            lines,
            options.IncludeSignature ? Signature : null,
            utteranceCounts);
    }

    public static string ToMarkdown(StoredSession session, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var document = CreateDocument(session, options ?? new ExportOptions());
        using var buffer = new MemoryStream();
        Write(document, ExportFormat.Markdown, buffer, CancellationToken.None);
        // The bytes the Markdown writer produced are decoded as UTF-8.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public static string ToPlainText(StoredSession session, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var document = CreateDocument(session, options ?? new ExportOptions());
        // Utterance counts are not part of this layout. Each line is preceded by a blank line and
        // reads "timecode speaker: text", with " (одновременно)" after the speaker for second
        // voices.
        var sb = new StringBuilder();
        sb.AppendLine(document.Title);
        sb.AppendLine(ExportSummaryLine.Build(document));
        if (document.StateNote is not null)
            sb.AppendLine(document.StateNote);
        foreach (var line in document.Lines)
        {
            sb.AppendLine();
            var suffix = line.Simultaneous ? " (одновременно)" : string.Empty;
            sb.Append(ExportSummaryLine.Timecode(line.Start)).Append(' ')
              .Append(line.Speaker).Append(suffix).Append(": ")
              .AppendLine(line.Text);
        }
        if (document.Signature is not null)
        {
            sb.AppendLine();
            sb.AppendLine(document.Signature);
        }
        return sb.ToString();
    }

    public static async Task SaveDocxAsync(StoredSession session, string filePath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // DOCX export always uses default options.
        var document = CreateDocument(session, new ExportOptions());
        // File.Create overwrites an existing file at this path.
        await using var stream = File.Create(filePath);
        Write(document, ExportFormat.Docx, stream, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Overall utterance count per microphone speaker and per group of remote
    /// voices, for the completed-call view and export subtitle. <c>null</c> when
    /// the transcript is empty.
    /// </summary>
    public static string? FormatUtteranceCounts(
        StoredSession session,
        Dictionary<long, string>? labels = null)
    {
        // An empty transcript yields null, not an empty string.
        if (session.Utterances.Count == 0)
            return null;

        var counts = new Dictionary<long, int>();
        foreach (var utterance in session.Utterances)
            counts[utterance.SpeakerId] = counts.GetValueOrDefault(utterance.SpeakerId) + 1;

        // Microphone speakers with the Me role come first. The rest are ordered by cluster, with a
        // missing cluster sorting last, then by Id; speakers without utterances are skipped.
        var microphones = session.Speakers
            .Where(s => s.Channel == Audio.AudioChannelKind.Microphone
                        && counts.GetValueOrDefault(s.Id) > 0)
            .OrderBy(s => s.Role != SpeakerRole.Me)
            .ThenBy(s => s.Cluster ?? int.MaxValue)
            .ThenBy(s => s.Id)
            .ToList();
        var remoteGroups = session.Speakers
            .Where(s => s.Channel == Audio.AudioChannelKind.Loopback
                        && counts.GetValueOrDefault(s.Id) > 0)
            .OrderBy(s => s.Cluster ?? int.MaxValue)
            .ThenBy(s => s.Id)
            .ToList();

        var parts = new List<string>();
        foreach (var speaker in microphones)
        {
            // Without a supplied map, the fallback label is built exactly as CreateDocument builds
            // it.
            var label = labels is not null && labels.TryGetValue(speaker.Id, out var value)
                ? value
                : Label(speaker.Label, speaker.Role, speaker.Cluster);
            parts.Add($"{label} — {counts[speaker.Id]}");
        }
        foreach (var speaker in remoteGroups)
        {
            var label = labels is not null && labels.TryGetValue(speaker.Id, out var value)
                ? value
                : Label(speaker.Label, speaker.Role, speaker.Cluster);
            parts.Add($"{label} — {counts[speaker.Id]}");
        }

        // Parts can be empty even with utterances present, for example when every utterance's
        // speaker is missing from Speakers or sits on another channel kind.
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static Dictionary<long, StoredOverlapMoment> VisibleSecondVoices(StoredSession session)
    {
        var result = new Dictionary<long, StoredOverlapMoment>();
        // A session without overlap data yields no second voices.
        foreach (var moment in session.Overlaps?.Moments ?? [])
        {
            // The dialog and the document must show the same second voice:
            // only a successfully recognized moment becomes an extra line.
            if (moment is not null
                && moment.State == OverlapMomentState.Done
                && moment.SecondVoice?.Text is not null)
            {
                // Only the first qualifying moment per utterance is kept.
                result.TryAdd(moment.UtteranceId, moment);
            }
        }
        return result;
    }

    private static ExportLine SecondVoiceLine(
        StoredSecondVoice voice,
        Dictionary<long, string> labels,
        Dictionary<long, long> speakerOfSequence,
        IReadOnlyList<StoredSpeaker> speakers)
    {
        StoredSpeaker? speaker = null;
        // The speaker is resolved in two steps, sequence to speaker Id to speaker. A break at
        // either step yields the undetermined label and the Remote role.
        if (voice.SpeakerSequence is { } sequence
            && speakerOfSequence.TryGetValue(sequence, out var speakerId))
        {
            // The match comes from session.Speakers, so the labels lookup below cannot miss.
            speaker = speakers.FirstOrDefault(item => item.Id == speakerId);
        }

        // Text is non-null here because VisibleSecondVoices only keeps moments whose second voice
        // has text.
        var text = ExportText.Clean(voice.Text);
        return new ExportLine(
            voice.Start,
            speaker is null ? UndeterminedSpeaker : labels[speaker.Id],
            speaker?.Role ?? SpeakerRole.Remote,
            text.Length == 0 ? EmptyLineText : text,
            Simultaneous: true);
    }

    public static void Write(ExportDocument document, ExportFormat format, Stream destination, CancellationToken cancellationToken)
    {
        switch (format)
        {
            case ExportFormat.Markdown:
                MarkdownExportWriter.Write(document, destination, cancellationToken);
                break;
            case ExportFormat.Docx:
                DocxExportWriter.Write(document, destination, cancellationToken);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат экспорта.");
        }
    }

    public static string Extension(ExportFormat format) => format switch
    {
        ExportFormat.Markdown => ".md",
        ExportFormat.Docx => ".docx",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат экспорта."),
    };

    public static bool TryGetFormat(string? extension, out ExportFormat format)
    {
        // Matching ignores case, so ".MD" and ".Markdown" are accepted.
        switch (extension?.ToLowerInvariant())
        {
            case ".md":
            case ".markdown":
                format = ExportFormat.Markdown;
                return true;
            case ".docx":
                format = ExportFormat.Docx;
                return true;
            default:
                // Markdown is only a placeholder here; callers must check the return value.
                format = ExportFormat.Markdown;
                return false;
        }
    }

    public static string SuggestFileName(ExportDocument document, ExportFormat format)
    {
        ArgumentNullException.ThrowIfNull(document);

        var baseName = SanitizeFileName(document.Title);
        if (baseName.Length > MaxFileNameLength)
        {
            // Never split a surrogate pair.
            var length = char.IsHighSurrogate(baseName[MaxFileNameLength - 1])
                ? MaxFileNameLength - 1
                : MaxFileNameLength;
            // Truncation can expose trailing dots or spaces again, so they are trimmed a second
            // time.
            baseName = baseName[..length].TrimEnd('.', ' ');
        }
        if (baseName.Length == 0)
            baseName = DefaultFileName;
        // The reserved-name check runs on the final base name, after truncation and the default
        // fallback.
        return AvoidReservedName(baseName) + Extension(format);
    }

    private static string SanitizeFileName(string title)
    {
        var builder = new StringBuilder(title.Length);
        // Leading spaces are dropped, a run of spaces collapses to one, and a trailing space is
        // never written. Only ' ' counts as a space; a tab is a control character.
        var pendingSpace = false;
        foreach (var ch in title)
        {
            if (ch == ' ')
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            // Example: "Итоги: Q1/Q2" becomes "Итоги- Q1-Q2".
            builder.Append(char.IsControl(ch) || InvalidFileNameChars.Contains(ch, StringComparison.Ordinal)
                ? '-'
                : ch);
        }
        return builder.ToString().TrimEnd('.', ' ');
    }

    private static string AvoidReservedName(string name)
    {
        // Only the part before the first dot is checked. "con.notes" becomes "con_.notes", and
        // "NUL" becomes "NUL_".
        var dot = name.IndexOf('.', StringComparison.Ordinal);
        var baseName = dot < 0 ? name : name[..dot];
        if (!ReservedDeviceNames.Contains(baseName.TrimEnd(), StringComparer.OrdinalIgnoreCase))
            return name;
        return baseName + "_" + name[baseName.Length..];
    }

    private static string Label(string? label, SpeakerRole role, int? cluster)
    {
        var trimmed = ExportText.Clean(label);
        // An explicit label wins when it is non-empty after cleaning; otherwise a label is derived
        // from role and cluster.
        return trimmed.Length > 0 ? trimmed : SpeakerLabels.For(role, cluster);
    }

    private static string DefaultTitle(DateTimeOffset startedAt)
        => "Созвон " + startedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    private static string? StateNote(SessionListItem summary)
    {
        // Any state other than Completed, Faulted or a live recording gets the interrupted note,
        // including a Recording state whose recording is no longer running.
        return summary.State switch
        {
            StoredSessionState.Completed => null,
            StoredSessionState.Faulted => "Запись завершилась с ошибкой: транскрипт может быть неполным.",
            StoredSessionState.Recording when summary.IsRecordingNow
                => "Запись идёт: в документе реплики на момент выгрузки.",
            _ => "Запись прервана: транскрипт может быть неполным.",
        };
    }
}
