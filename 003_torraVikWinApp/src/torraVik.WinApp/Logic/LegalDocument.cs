/*
 * Turns plain legal text into paragraph and heading blocks. Consecutive non-blank lines join into
 * one paragraph, and a blank line or a heading ends it.
 */
namespace torraVik.WinApp.Logic;

/// <summary>Абзац юридического текста; <see cref="IsHeading"/> — заголовок раздела.</summary>
public sealed record LegalBlock(string Text, bool IsHeading);

/// <summary>Юридический текст, разобранный на абзацы. Формат встроенного файла: абзацы разделены
/// пустой строкой, строка с «# » в начале — заголовок.</summary>
public sealed class LegalDocument
{
    private LegalDocument(IReadOnlyList<LegalBlock> blocks) => Blocks = blocks;

    public IReadOnlyList<LegalBlock> Blocks { get; }

    public static LegalDocument Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var blocks = new List<LegalBlock>();
        var paragraph = new List<string>();

        void Flush()
        {
            if (paragraph.Count > 0)
            {
                // Lines join with one space: "a" and "b" on adjacent lines become "a b".
                blocks.Add(new LegalBlock(string.Join(' ', paragraph), false));
                paragraph.Clear();
            }
        }

        // CRLF becomes LF before splitting; Trim then also removes a stray carriage return.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Because of the trim, an indented "# " line still counts as a heading, and extra
            // blank lines add no blocks.
            var line = raw.Trim();
            if (line.Length == 0)
            {
                Flush();
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();
                // The text after the "# " marker is trimmed again: "#  Terms" gives "Terms".
                blocks.Add(new LegalBlock(line[2..].Trim(), true));
            }
            else
            {
                paragraph.Add(line);
            }
        }

        // This keeps a final paragraph with no blank line after it; empty text gives no blocks.
        Flush();
        return new LegalDocument(blocks);
    }
}
