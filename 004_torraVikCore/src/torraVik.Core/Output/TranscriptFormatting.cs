/*
 * Converts enum member names to lower snake_case and back again. It also formats time spans as
 * whole milliseconds, as a short clock timecode, or as a fixed hh:mm:ss duration.
 */
using System.Globalization;
using System.Text;

namespace torraVik.Core.Output;

internal static class TranscriptFormatting
{
    /// <summary>
    /// Each uppercase letter after the first becomes an underscore plus the lowercase letter, so a
    /// member named MicPeak becomes "mic_peak". Consecutive capitals are split one by one, so "AB"
    /// becomes "a_b".
    /// </summary>
    public static string SnakeCase<TEnum>(TEnum value)
        where TEnum : struct, Enum
    {
        var name = value.ToString();
        var builder = new StringBuilder(name.Length + 4);
        for (var index = 0; index < name.Length; index++)
        {
            var character = name[index];
            if (char.IsUpper(character))
            {
                if (index > 0)
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    public static bool TryParseSnakeCase<TEnum>(string? text, out TEnum value)
        where TEnum : struct, Enum
    {
        // The lookup is exact and case-sensitive against the cached names. Null or unknown text
        // yields default and false.
        if (text is not null
            && SnakeCaseValues<TEnum>.Map.TryGetValue(text, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Sub-millisecond ticks are truncated, and negative values stay negative.
    /// </summary>
    public static long Milliseconds(TimeSpan value) => value.Ticks / TimeSpan.TicksPerMillisecond;

    public static string Timecode(TimeSpan value)
    {
        // Negative spans are clamped to zero, and fractions of a second are dropped.
        var totalSeconds = Math.Max(0L, value.Ticks / TimeSpan.TicksPerSecond);
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds / 60 % 60;
        var seconds = totalSeconds % 60;
        // Hours are shown only when present, so 3725 seconds gives "1:02:05" and 65 seconds gives
        // "01:05".
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{seconds:00}");
    }

    public static string Duration(TimeSpan value)
    {
        var totalSeconds = Math.Max(0L, value.Ticks / TimeSpan.TicksPerSecond);
        // Hours always have at least two digits, so 3725 seconds gives "01:02:05". Values of 100
        // hours or more print with more digits.
        return string.Create(CultureInfo.InvariantCulture, $"{totalSeconds / 3600:00}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}");
    }

    private static class SnakeCaseValues<TEnum>
        where TEnum : struct, Enum
    {
        /// <summary>
        /// This is built once per enum type, on first use, from the same SnakeCase conversion, so
        /// parsing mirrors formatting exactly.
        /// </summary>
        public static readonly Dictionary<string, TEnum> Map = Enum.GetValues<TEnum>()
            .ToDictionary(value => SnakeCase(value), value => value, StringComparer.Ordinal);
    }
}
