namespace torraVik.WinApp.Logic;

/// <summary>Границы выбранного периода для выборки разговоров по времени начала.</summary>
public static class PeriodFilter
{
    /// <summary>Начало периода от местной полуночи: сегодня, последние 7 дней, месяц, год;
    /// правая граница открыта (null). «За всё время» — без границ.</summary>
    public static (DateTimeOffset? From, DateTimeOffset? Before) Range(PeriodChoice period, DateTimeOffset now)
    {
        var midnight = new DateTimeOffset(now.Date, now.Offset);
        DateTimeOffset? from = period switch
        {
            PeriodChoice.Today => midnight,
            PeriodChoice.Week => midnight.AddDays(-6),
            PeriodChoice.Month => midnight.AddMonths(-1),
            PeriodChoice.Year => midnight.AddYears(-1),
            _ => null,
        };
        return (from, null);
    }
}
