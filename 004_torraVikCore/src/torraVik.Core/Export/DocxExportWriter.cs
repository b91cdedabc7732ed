/*
 * Builds a Word package in a caller-supplied seekable stream: Write validates its arguments and
 * reads the clock once. It then adds styles from DocxExportStyles, a body from BuildBody, an
 * extended-properties part naming the application, and finally a hand-built core-properties part
 * with the title and timestamps. BuildBody lays out the title, summary, optional state note, one
 * paragraph per transcript line and optional signature, ending with page settings, using Paragraph
 * and Run to create every element. Cancellation is checked once before the package exists and then
 * periodically while lines are added.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using PageMargin = DocumentFormat.OpenXml.Wordprocessing.PageMargin;
using PageOrientationValues = DocumentFormat.OpenXml.Wordprocessing.PageOrientationValues;
using PageSize = DocumentFormat.OpenXml.Wordprocessing.PageSize;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using ParagraphStyleId = DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using SectionProperties = DocumentFormat.OpenXml.Wordprocessing.SectionProperties;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace torraVik.Core.Export;

/// <summary>
/// DOCX transcript writer: app title in the core properties, options summary paragraph, optional
/// state note, localized simultaneous mark, no top-level transcript heading, and terminal SectPr.
/// </summary>
internal static class DocxExportWriter
{
    public const string ApplicationName = "torraVik";

    /// <summary>
    /// Cancellation is polled at line indexes 0, 500, 1000 and so on, so a token cancelled before
    /// the loop is seen before the first line is added, without a check on every line.
    /// </summary>
    private const int CancellationCheckInterval = 500;
    private const string NoLinesText = "Реплик нет.";

    /// <summary>
    /// Page size and margins go into w:pgSz and w:pgMar, whose unit is a twentieth of a point;
    /// height exceeding width matches the portrait orientation set in BuildBody.
    /// </summary>
    private const uint PageWidth = 11906;
    private const uint PageHeight = 16838;
    private const int Margin = 1134;
    private const int HeaderFooterDistance = 709;

    public static void Write(ExportDocument document, Stream destination,
        CancellationToken cancellationToken, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);
        // Non-seekable streams are rejected before any package is created on them.
        if (!destination.CanSeek)
        {
            throw new ArgumentException("Для DOCX поток должен поддерживать Seek.", nameof(destination));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // One clock reading serves both the created and modified stamps; a null timeProvider falls
        // back to the system clock.
        var utcNow = (timeProvider ?? TimeProvider.System).GetUtcNow().UtcDateTime;

        // The package is created with autosave on, so its parts are saved into destination when
        // this using scope ends, and every part must be added before then.
        using var package = WordprocessingDocument.Create(destination, WordprocessingDocumentType.Document, true);
        var mainPart = package.AddMainDocumentPart();
        mainPart.AddNewPart<StyleDefinitionsPart>().Styles = DocxExportStyles.Create();
        mainPart.Document = new Document(BuildBody(document, cancellationToken));
        package.AddExtendedFilePropertiesPart().Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties(
            new DocumentFormat.OpenXml.ExtendedProperties.Application(ApplicationName));
        // Core properties are added after the body is built, so a cancellation inside BuildBody
        // leaves them unwritten.
        WriteCoreProperties(package, document.Title, utcNow);
    }

    private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    private static void WriteCoreProperties(WordprocessingDocument package, string title, DateTime utcNow)
    {
        // Whole-second UTC stamp with a literal Z and no fraction, formatted with the invariant
        // culture so local settings cannot alter it.
        var timestamp = utcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var document = new XDocument(
            new XElement(Cp + "coreProperties",
                new XAttribute(XNamespace.Xmlns + "cp", Cp),
                new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XAttribute(XNamespace.Xmlns + "dcterms", DcTerms),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement(Dc + "title", title),
                new XElement(DcTerms + "created", new XAttribute(Xsi + "type", "dcterms:W3CDTF"), timestamp),
                new XElement(DcTerms + "modified", new XAttribute(Xsi + "type", "dcterms:W3CDTF"), timestamp)));
        using var output = package.AddCoreFilePropertiesPart().GetStream(FileMode.Create, FileAccess.Write);
        using var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
        });
        document.Save(writer);
    }

    private static Body BuildBody(ExportDocument document, CancellationToken cancellationToken)
    {
        var body = new Body();
        body.Append(Paragraph("Title", Run(document.Title)));
        body.Append(Paragraph("TalvetecMeta", Run(ExportSummaryLine.Build(document))));
        // A null StateNote adds nothing, but an empty string still adds an empty italic paragraph.
        if (document.StateNote is not null)
        {
            body.Append(Paragraph("TalvetecMeta", Run(document.StateNote, italic: true)));
        }

        // An empty export must still contain at least one paragraph before the terminal SectPr.
        if (document.Lines.Count == 0)
        {
            body.Append(Paragraph("Normal", Run(NoLinesText)));
        }

        for (var index = 0; index < document.Lines.Count; index++)
        {
            if (index % CancellationCheckInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var line = document.Lines[index];
            // Each line is one paragraph of a bold prefix run and a plain text run; for a
            // simultaneous line by speaker A the prefix is the bracketed timecode, a space, A, the
            // simultaneous mark, a colon and a trailing space that Run preserves.
            body.Append(Paragraph("Normal",
                Run($"{ExportSummaryLine.Timecode(line.Start)} {line.Speaker}{(line.Simultaneous ? ExportSummaryLine.SimultaneousMark : string.Empty)}: ",
                    bold: true),
                Run(line.Text)));
        }

        if (document.Signature is not null)
        {
            body.Append(Paragraph("TalvetecSignature", Run(document.Signature)));
        }

        // Section properties are appended after every paragraph so they are the body's final
        // child, the position body-level page settings occupy.
        body.Append(new SectionProperties(
            new PageSize { Width = PageWidth, Height = PageHeight, Orient = PageOrientationValues.Portrait },
            new PageMargin
            {
                Top = Margin,
                Right = Margin,
                Bottom = Margin,
                Left = Margin,
                Header = HeaderFooterDistance,
                Footer = HeaderFooterDistance,
                Gutter = 0,
            }));
        return body;
    }

    private static Paragraph Paragraph(string styleId, params Run[] runs)
    {
        // The style id is written as given and resolved against the styles part added in Write;
        // nothing here checks that it exists.
        var paragraph = new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
        paragraph.Append(runs);
        return paragraph;
    }

    private static Run Run(string text, bool bold = false, bool italic = false)
    {
        var run = new Run();
        // Run properties are created only for bold or italic text and appended before the text
        // element, because rPr must come first inside a run.
        if (bold || italic)
        {
            var properties = new RunProperties();
            if (bold)
            {
                properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold());
            }
            if (italic)
            {
                properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Italic());
            }

            run.Append(properties);
        }

        // Text with a leading or trailing space is marked xml:space preserve so readers keep those
        // spaces; the length guard keeps an empty string from indexing and leaves it unmarked.
        var preserveSpace = text.Length > 0 && (text[0] == ' ' || text[^1] == ' ');
        run.Append(new Text(text)
        {
            Space = preserveSpace ? SpaceProcessingModeValues.Preserve : null,
        });
        return run;
    }
}
