/*
 * Normalizes user edits of utterance text, speaker names and session titles through one shared
 * path. Control characters and unpaired surrogates are dropped, runs of whitespace collapse to one
 * space with the ends trimmed, and the result is converted to NFC and checked against a length cap
 * for each kind. Utterance text and speaker names fail on empty or too-long input with a message
 * and a problem code, while a session title fails only when it is too long.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace torraVik.Core.Storage;

/// <summary>Канонически нормализует текст исправлений.</summary>
public static class TranscriptEditRules
{
    public const int MaxUtteranceTextLength = 10_000;
    public const int MaxSpeakerNameLength = 100;
    public const int MaxSessionTitleLength = 200;

    public static bool TryNormalizeUtteranceText(string? text, [NotNullWhen(true)] out string normalized,
                                                 [NotNullWhen(false)] out string error) =>
        TryNormalizeUtteranceText(text, out normalized, out error, out _);

    public static bool TryNormalizeUtteranceText(
        string? text, [NotNullWhen(true)] out string normalized, [NotNullWhen(false)] out string error,
        out EditTextProblem problem)
    {
        if (!TryNormalize(text, MaxUtteranceTextLength, out normalized!, out var tooLong))
        {
            // A failure with tooLong false means the input was null, empty, or made only of
            // whitespace and control characters.
            problem = tooLong ? EditTextProblem.TooLong : EditTextProblem.Empty;
            error = tooLong
                ? $"Текст реплики длиннее {MaxUtteranceTextLength} символов. Сократите его."
                : "Текст реплики пуст после удаления пробелов и управляющих символов. " +
                  "Чтобы вернуть исходное распознавание, используйте возврат к исходному тексту.";
            return false;
        }
        problem = EditTextProblem.None;
        error = null!;
        return true;
    }

    /// <summary>Нормализует имя говорящего.</summary>
    public static bool TryNormalizeSpeakerName(
        string? name, [NotNullWhen(true)] out string normalized, [NotNullWhen(false)] out string error) =>
        TryNormalizeSpeakerName(name, out normalized, out error, out _);

    public static bool TryNormalizeSpeakerName(
        string? name, [NotNullWhen(true)] out string normalized, [NotNullWhen(false)] out string error,
        out EditTextProblem problem)
    {
        if (!TryNormalize(name, MaxSpeakerNameLength, out normalized!, out var tooLong))
        {
            problem = tooLong ? EditTextProblem.TooLong : EditTextProblem.Empty;
            error = tooLong
                ? $"Имя говорящего длиннее {MaxSpeakerNameLength} символов. Сократите его."
                : "Имя говорящего пусто после удаления пробелов и управляющих символов. " +
                  "Чтобы вернуть имя по умолчанию, используйте сброс имени.";
            return false;
        }
        problem = EditTextProblem.None;
        error = null!;
        return true;
    }

    public static bool TryNormalizeSessionTitle(string? title, out string? normalized,
                                               out string error, out EditTextProblem problem)
    {
        // An empty or blank title counts as success. TryNormalize left normalized null, so the
        // caller receives null with problem None.
        if (TryNormalize(title, MaxSessionTitleLength, out normalized!, out var tooLong) || !tooLong)
        {
            problem = EditTextProblem.None;
            error = null!;
            return true;
        }
        problem = EditTextProblem.TooLong;
        error = $"Название созвона длиннее {MaxSessionTitleLength} символов. Сократите его.";
        return false;
    }

    private static bool TryNormalize(string? text, int maxLength, [NotNullWhen(true)] out string normalized,
                                     out bool tooLong)
    {
        normalized = null!;
        tooLong = false;
        if (String.IsNullOrEmpty(text)) return false;
        var cleaned = CleanAndCollapse(text);
        if (cleaned.Length == 0) return false;
        // Единая NFC-форма без изменения смысла текста.
        var value = cleaned.Normalize(NormalizationForm.FormC);
        // Length is counted in UTF-16 chars after NFC, so a letter plus a combining mark that
        // compose into one char counts once.
        if (value.Length > maxLength)
        {
            tooLong = true;
            return false;
        }
        normalized = value;
        return normalized.Length > 0;
    }

    /// <summary>
    /// Удаляет управляющие символы и схлопывает пробельные последовательности одним
    /// проходом по символам без побайтовой перезаписи результата.
    /// </summary>
    private static string CleanAndCollapse(string text)
    {
        var result = new StringBuilder(text.Length);
        var pendingSpace = false;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (Char.IsHighSurrogate(character) && i + 1 < text.Length &&
                Char.IsLowSurrogate(text[i + 1]))
            {
                // A valid pair is appended as two chars together, so it is never split.
                Append(result, ref pendingSpace, character, text[i + 1]);
                i++;
                continue;
            }
            if (Char.IsSurrogate(character)) continue;   // Одиночный суррогат отбрасывается.
            // Whitespace is tested before IsControl, so tab and newline become a pending space
            // instead of being dropped.
            if (Char.IsWhiteSpace(character))
            {
                // Whitespace before any kept character leaves pendingSpace false, and trailing
                // whitespace sets it with no later Append to write it out, so both ends are
                // trimmed. For example, two spaces, "a", a tab, a bell character, a space and "b
                // " give "a b", because the bell is dropped without clearing the pending space.
                pendingSpace = result.Length > 0;
                continue;
            }
            if (Char.IsControl(character)) continue;
            Append(result, ref pendingSpace, character);
        }
        return result.ToString();
    }

    private static void Append(StringBuilder result, ref bool pendingSpace,
                               char first, char? second = null)
    {
        // The pending space is written only when a kept character follows, so at most one space
        // ever separates two characters.
        if (pendingSpace)
        {
            result.Append(' ');
            pendingSpace = false;
        }
        result.Append(first);
        if (second is { } low) result.Append(low);
    }
}
