/*
 * Writes an ExportDocument to a stream as UTF-8 Markdown without a byte order mark, with "\n" line
 * endings. The output runs in order: a title heading, the summary block, an optional italic state
 * note, one paragraph per line, then an optional rule and italic signature. Title, summary, note,
 * speaker, line text and signature pass through ExportText.EscapeMarkdown first. The destination
 * stays open after writing.
 */
namespace torraVik.Core.Export;

using System.Text;

/* Renders an export document as Markdown. Every transcript- or title-controlled value
   is escaped so it cannot forge headings, membership, emphasis, or the signature. */
internal static class MarkdownExportWriter
{
    private const string NoLinesText = "Реплик нет.";

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private const int BufferSize = 32_768;
    private const int CancellationCheckInterval = 500;

    public static void Write(
        ExportDocument document, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);
        cancellationToken.ThrowIfCancellationRequested();

        using StreamWriter writer = new(destination, Utf8NoBom, BufferSize, leaveOpen: true)
        {
            NewLine = "\n",
        };

        writer.Write("# ");
        writer.WriteLine(ExportText.EscapeMarkdown(document.Title));
        WriteBlock(writer, ExportText.EscapeMarkdown(ExportSummaryLine.Build(document)));
        if (document.StateNote is not null)
        {
            WriteBlock(writer, "*" + ExportText.EscapeMarkdown(document.StateNote) + "*");
        }

        if (document.Lines.Count == 0)
        {
            // This fixed placeholder stands in for the transcript only when there are no lines,
            // and it is written unescaped.
            WriteBlock(writer, NoLinesText);
        }
        /* Cancellation is checked once per bounded chunk of lines. */
        for (int i = 0; i < document.Lines.Count; i++)
        {
            // The check runs at indexes 0, 500, 1000 and so on, so a 1,200-line document checks
            // three times.
            if (i % CancellationCheckInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            ExportLine line = document.Lines[i];
            writer.WriteLine();
            writer.Write("**");
            // The timecode and the simultaneous marker are written unescaped, unlike the speaker
            // and text around them.
            writer.Write(ExportSummaryLine.Timecode(line.Start));
            writer.Write(' ');
            writer.Write(ExportText.EscapeMarkdown(line.Speaker));
            writer.Write(line.Simultaneous ? " (одновременно)" : string.Empty);
            writer.Write(":** ");
            writer.WriteLine(ExportText.EscapeMarkdown(line.Text));
        }

        if (document.Signature is not null)
        {
            WriteBlock(writer, "---");
            WriteBlock(writer, "*" + ExportText.EscapeMarkdown(document.Signature) + "*");
        }

        writer.Flush();
    }

    /// <summary>
    /// Each block is preceded by a blank line, which separates it from the previous block as its
    /// own Markdown paragraph.
    /// </summary>
    private static void WriteBlock(StreamWriter writer, string text)
    {
        writer.WriteLine();
        writer.WriteLine(text);
    }
}
