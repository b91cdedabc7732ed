/*
 * Builds the metadata line shown under an export's title and the bracketed timecode prefix for
 * each transcript line, both formatted through TranscriptFormatting.
 */
using System.Globalization;
using torraVik.Core.Output;

namespace torraVik.Core.Export;

/// <summary>
/// Shared human summary for export metadata and the timecode prefix of exported transcript lines.
/// </summary>
internal static class ExportSummaryLine
{
    public const string SimultaneousMark = " (одновременно)";
    private const string Separator = " · ";

    /// <summary>
    /// Parts are joined with " · "; duration and utterance counts are left out when absent or
    /// empty, and an empty participant list shows a dash, so the line has two to four parts.
    /// </summary>
    public static string Build(ExportDocument document)
    {
        var parts = new List<string>(3)
        {
            $"Дата: {document.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}",
        };
        if (document.Duration is { } duration)
        {
            parts.Add($"Длительность: {TranscriptFormatting.Duration(duration)}");
        }

        parts.Add($"Участники: {(document.Participants.Count == 0 ? "—" : string.Join(", ", document.Participants))}");
        if (!string.IsNullOrEmpty(document.UtteranceCounts))
        {
            parts.Add($"Реплик: {document.UtteranceCounts}");
        }

        return string.Join(Separator, parts);
    }

    public static string Timecode(TimeSpan start) => $"[{TranscriptFormatting.Timecode(start)}]";
}
