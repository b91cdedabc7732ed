/*
 * Reduces text to word-by-word search keys. NextWord and WordEnd scan rune by rune, treating
 * letters, marks and digits as word characters. Fold applies NFC, invariant lowercasing and the
 * ё-to-е merge, and Stem then runs a per-thread Snowball Russian stemmer on Cyrillic words.
 * Normalize joins the keys with single spaces, while Split keeps each word's offsets next to its
 * key.
 */
using System.Globalization;
using System.Text;

namespace torraVik.Core.Storage;

internal static class SearchText
{
    public const string Version = "ru-snowball-2.2/1";

    // The stemmer isn't documented as thread-safe; one per thread avoids a race without a shared lock.
    [ThreadStatic] private static Snowball.RussianStemmer? _stemmer;

    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        StringBuilder result = new(text.Length);
        int index = 0;
        // NextWord advances index past each word; empty or separator-only text yields an empty
        // string.
        while (NextWord(text, ref index, out int start, out int end))
        {
            if (result.Length > 0) result.Append(' ');
            result.Append(Stem(Fold(text.AsSpan(start, end - start))));
        }
        return result.ToString();
    }

    public readonly record struct Word(int Start, int Length, string Stem);

    public static IReadOnlyList<Word> Split(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<Word> result = [];
        int index = 0;
        while (NextWord(text, ref index, out int start, out int end))
            result.Add(new(start, end - start, Stem(Fold(text.AsSpan(start, end - start)))));
        return result;
    }

    public static string Fold(ReadOnlySpan<char> word)
    {
        string result = word.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        // Lowercasing runs first, so Ё has already become ё and both spellings fold to е.
        return result.Contains('ё') ? result.Replace('ё', 'е') : result;
    }

    public static string Normalize(ReadOnlySpan<char> word) => Stem(Fold(word));

    private static string Stem(string folded)
    {
        // The check runs on folded text, so capitals are already lowercase and ё is gone, which is
        // why the а–я range suffices.
        if (!ContainsRussianLetter(folded)) return folded;
        _stemmer ??= new Snowball.RussianStemmer();
        string stem = _stemmer.Stem(folded);
        // An empty stem falls back to the folded word, so a word never normalizes to nothing.
        return stem.Length > 0 ? stem : folded;
    }


    // Only Cyrillic goes through the stemmer; other text is returned unchanged.
    private static bool ContainsRussianLetter(string word)
    {
        foreach (char character in word)
            if (character is >= '\u0430' and <= '\u044F') return true;

        return false;
    }

    public static bool IsWordRune(Rune rune)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }

    /// <summary>
    /// Words are runs of letters, combining marks and digits; everything else separates them.
    /// Scanning by rune keeps astral letters intact.
    /// </summary>
    public static bool NextWord(string text, ref int index, out int start, out int end)
    {
        start = end = 0;
        while (index < text.Length)
        {
            // Width is 2 for a surrogate pair and 1 otherwise; a lone surrogate decodes as U+FFFD,
            // a symbol, so it acts as a separator.
            Rune.DecodeFromUtf16(text.AsSpan(index), out Rune rune, out int width);
            if (IsWordRune(rune))
            {
                start = index;
                end = WordEnd(text, index);
                index = end;
                return true;
            }
            index += width;
        }
        return false;
    }

    public static int WordEnd(string text, int start)
    {
        int index = start;
        while (index < text.Length)
        {
            Rune.DecodeFromUtf16(text.AsSpan(index), out Rune rune, out int width);
            if (!IsWordRune(rune)) break;
            index += width;
        }
        // Exclusive end; equals start when the rune at start is not a word rune.
        return index;
    }
}
