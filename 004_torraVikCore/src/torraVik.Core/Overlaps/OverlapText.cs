/*
 * Scores how alike two transcripts are, from 0 to 1. Each text is normalized, then scored as twice
 * its longest common subsequence divided by the sum of the two lengths. For example, "ab" against
 * "ac" gives 2·1/4 = 0.5, and "Hi!" against "hi" gives 1.
 */
namespace torraVik.Core.Overlaps;

internal static class OverlapText
{
    /// <summary>
    /// Lowercases the text and keeps only letters and digits. Each run of other characters becomes
    /// one space, and leading and trailing runs are dropped because a space is only added before a
    /// kept character once output exists.
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var lower = text.ToLowerInvariant();
        var builder = new System.Text.StringBuilder(lower.Length);
        bool separator = false;
        foreach (char c in lower)
        {
            if (char.IsLetterOrDigit(c))
            {
                if (separator && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                separator = false;
                // Replaces U+0451 with U+0435 so the two compare as equal.
                builder.Append(c == 0x0451 ? (char)0x0435 : c);
            }
            else
            {
                separator = true;
            }
        }

        return builder.ToString();
    }

    public static double Similarity(string a, string b)
    {
        string left = Normalize(a);
        string right = Normalize(b);
        int denominator = left.Length + right.Length;
        // Two empty texts score 0, not 1.
        return denominator == 0 ? 0 : 2.0 * LongestCommonSubsequence(left, right) / denominator;
    }

    private static int LongestCommonSubsequence(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        // The dynamic programming row is the shorter string's dimension.
        if (b.Length > a.Length)
        {
            (a, b) = (b, a);
        }

        // Only two rows are kept. Column 0 is never written, so it stays 0.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        foreach (char action in a)
        {
            for (int i = 1; i <= b.Length; i++)
            {
                current[i] = action == b[i - 1] ? previous[i - 1] + 1 : Math.Max(previous[i], current[i - 1]);
            }

            (previous, current) = (current, previous);
        }

        // The swap at the end of each pass leaves the last computed row in previous.
        return previous[b.Length];
    }
}
