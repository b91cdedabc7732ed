namespace torraVik.Core.Export;

using System.Buffers;
using System.Text;

internal static class ExportText
{
    /* U+FFFD REPLACEMENT CHARACTER — substituted for any UTF-16 surrogate that
       is not part of a valid surrogate pair, so the output is always valid UTF-8. */
    private const char Replacement = '\uFFFD';

    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        StringBuilder result = new(text.Length);
        bool pendingSpace = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Whitespace is tested before controls, so tab, CR and LF become one space instead of
            // being dropped: "a\t\n b" yields "a b".
            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace never sets a pending space, and trailing whitespace is never
                // flushed, so the result has no outer spaces.
                pendingSpace = result.Length > 0;
                continue;
            }

            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                AppendPending(result, ref pendingSpace);
                // The pre-increment consumes the low surrogate so the loop does not visit it
                // again.
                result.Append(ch).Append(text[++i]);
                continue;
            }

            /* An unpaired surrogate, high or low, cannot be UTF-8 encoded and is
               replaced rather than copied. */
            if (char.IsSurrogate(ch))
            {
                AppendPending(result, ref pendingSpace);
                result.Append(Replacement);
                continue;
            }

            /* Control characters and the noncharacters U+FFFE and U+FFFF are not
               accepted plain text and are dropped. */
            if (char.IsControl(ch) || ch is '\uFFFE' or '\uFFFF')
            {
                continue;
            }

            AppendPending(result, ref pendingSpace);
            result.Append(ch);
        }

        return result.ToString();
    }

    /* Characters that carry meaning in Markdown and must be neutralised so a
       transcript cannot inject structure into the exported document. */
    private static readonly SearchValues<char> MarkdownSpecials =
        SearchValues.Create("\\`*_[]<>~|&#");

    public static string EscapeMarkdown(string text)
    {
        // With nothing to escape, the same instance is returned without allocating.
        if (text.AsSpan().IndexOfAny(MarkdownSpecials) < 0)
        {
            return text;
        }

        StringBuilder builder = new(text.Length + 8);
        foreach (char ch in text)
        {
            if (MarkdownSpecials.Contains(ch))
            {
                builder.Append('\\');
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /* A pending space is flushed as a single separator before the next character, so
       interior runs collapse while boundaries around removed controls stay joined. */
    private static void AppendPending(StringBuilder result, ref bool pendingSpace)
    {
        if (pendingSpace)
        {
            result.Append(' ');
            pendingSpace = false;
        }
    }
}
