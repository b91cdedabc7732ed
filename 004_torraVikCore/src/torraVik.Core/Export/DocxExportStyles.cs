/*
 * Builds the Word styles part for a text export. Document defaults set the font, size and language
 * of every run, and four paragraph styles set the look of ordinary, title, meta and signature
 * paragraphs. Create builds each style through ParagraphStyle, which sets the default flag and
 * inheritance by whether a base style is given. Paragraphs must reference the public constant IDs
 * for these styles to apply.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace torraVik.Core.Export;

/// <summary>
/// The docx part of a text export: the style definitions used by the
/// exported paragraphs.
/// </summary>
internal static class DocxExportStyles
{
    /// <summary>
    /// The ID is also the display name, and the other three styles inherit from it.
    /// </summary>
    public const string Normal = "Normal";
    public const string Title = "Title";
    public const string Meta = "TalvetecMeta";
    public const string Signature = "TalvetecSignature";

    private const string Font = "Calibri";
    private const string Language = "ru-RU";

    /// <summary>
    /// Sizes are in half-points and spacing in twentieths of a point, so "22" is 11 pt, "36" is 18
    /// pt, After "120" is 6 pt and Before "240" is 12 pt.
    /// </summary>
    public static Styles Create() =>
        new(
            // The language of every run that does not override it.
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts
                        {
                            Ascii = Font,
                            HighAnsi = Font,
                            ComplexScript = Font,
                            EastAsia = Font,
                        },
                        new FontSize { Val = "22" },
                        new FontSizeComplexScript { Val = "22" },
                        new Languages { Val = Language, EastAsia = Language }))),
            ParagraphStyle(
                Normal,
                Normal,
                basedOn: null,
                new SpacingBetweenLines { After = "120" },
                run: null),
            ParagraphStyle(
                Title,
                Title,
                Normal,
                spacing: null,
                new StyleRunProperties(
                    new Bold(),
                    new FontSize { Val = "36" },
                    new FontSizeComplexScript { Val = "36" })),
            ParagraphStyle(
                Meta,
                "Talvetec Meta",
                Normal,
                spacing: null,
                new StyleRunProperties(
                    new Color { Val = "595959" },
                    new FontSize { Val = "20" },
                    new FontSizeComplexScript { Val = "20" })),
            ParagraphStyle(
                Signature,
                "Talvetec Signature",
                Normal,
                new SpacingBetweenLines { Before = "240" },
                new StyleRunProperties(
                    new Italic(),
                    new Color { Val = "808080" },
                    new FontSize { Val = "18" },
                    new FontSizeComplexScript { Val = "18" })));

    /// <summary>
    /// A null basedOn marks the style as the document's default paragraph style, and Create passes
    /// null only for Normal. Any other style inherits from its base and sets Normal as the style of
    /// the next paragraph.
    /// </summary>
    private static Style ParagraphStyle(
        string id,
        string name,
        string? basedOn,
        SpacingBetweenLines? spacing,
        StyleRunProperties? run)
    {
        var style = new Style
        {
            Type = StyleValues.Paragraph,
            StyleId = id,
        };
        if (basedOn is null)
        {
            style.Default = OnOffValue.FromBoolean(true);
        }

        // Children are appended in the order the WordprocessingML schema sets for a style: name,
        // basedOn, next, qFormat, pPr, rPr. Reordering these calls can give a part that Word
        // rejects.
        style.Append(new StyleName { Val = name });
        if (basedOn is not null)
        {
            style.Append(new BasedOn { Val = basedOn });
            style.Append(new NextParagraphStyle { Val = Normal });
        }

        // PrimaryStyle is qFormat, which lists the style in Word's quick style gallery.
        style.Append(new PrimaryStyle());
        if (spacing is not null)
        {
            style.Append(new StyleParagraphProperties(spacing));
        }

        if (run is not null)
        {
            style.Append(run);
        }

        return style;
    }
}
