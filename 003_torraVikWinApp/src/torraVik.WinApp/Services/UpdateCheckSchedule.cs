namespace torraVik.WinApp.Services;

/// <summary>Когда автоматическая проверка обновлений при запуске нужна.</summary>
public static class UpdateCheckSchedule
{
    /// <summary>
    /// Проверка при запуске — раз в календарный день (по местному времени): сегодня ещё не было удачной
    /// проверки или её время позже текущего (часы переведены назад).
    /// </summary>
    public static bool IsStartupCheckDue(DateTimeOffset? lastSuccessfulCheck, DateTimeOffset now)
    {
        // A missing check, or one in the future, always makes the check due.
        if (lastSuccessfulCheck is not { } last || last > now)
        {
            return true;
        }

        // Calendar dates are compared in local time. Example: last check at 23:50 and now 00:05
        // the next day means the dates differ, so the check is due.
        return TimeZoneInfo.ConvertTime(last, TimeZoneInfo.Local).Date
            != TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).Date;
    }
}
