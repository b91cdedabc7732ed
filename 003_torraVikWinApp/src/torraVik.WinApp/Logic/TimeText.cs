/*
 * Formats times for the screen with invariant digits: line timecodes, the recording clock, and
 * word durations through the resource strings. Each method clamps negative input to zero.
 */
using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>Время на экране: метка строки, часы записи и длительность разговора.</summary>
public static class TimeText
{
    /// <summary>Метка строки: «01:23», с часа — «1:02:03».</summary>
    public static string Timecode(TimeSpan time)
    {
        var value = time < TimeSpan.Zero ? TimeSpan.Zero : time;
        // TotalHours keeps hours past a day. For 3723 s the result is "1" plus ":02:03"; for 83 s
        // it is "01:23".
        return value.TotalHours >= 1
            ? ((int)value.TotalHours).ToString(CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Часы идущей записи: всегда «чч:мм:сс».</summary>
    public static string Clock(TimeSpan time)
    {
        var value = time < TimeSpan.Zero ? TimeSpan.Zero : time;
        // Hours are padded to at least two digits and do not wrap: 25 h gives "25:00:00".
        return ((int)value.TotalHours).ToString("00", CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Длительность словами: «1 ч 05 мин», «12 мин», «40 с».</summary>
    public static string Duration(TimeSpan duration, CultureInfo culture)
    {
        var value = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        if (value.TotalHours >= 1)
        {
            // Only the minutes component goes with the hours: 65 minutes give 1 and 5.
            return UiText.Format("Common_Duration_HoursMinutes", culture, (int)value.TotalHours, value.Minutes);
        }

        // Minutes are truncated, so 12.5 minutes show as 12; under a minute, the seconds component
        // is used, so 40.9 s shows 40.
        return value.TotalMinutes >= 1
            ? UiText.Format("Common_Duration_Minutes", culture, (int)value.TotalMinutes)
            : UiText.Format("Common_Duration_Seconds", culture, value.Seconds);
    }
}
