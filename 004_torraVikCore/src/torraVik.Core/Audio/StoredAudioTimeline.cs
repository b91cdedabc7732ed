namespace torraVik.Core.Audio;

/// <summary>
/// Шкала сохранённого звука: файл канала пишется с начала сессии вместе со вставленной тишиной,
/// поэтому время сессии и позиция в файле совпадают.
/// </summary>
public static class StoredAudioTimeline
{
    /// <summary>
    /// Позиция в файле длиной <paramref name="duration"/> для момента сессии <paramref name="at"/>;
    /// <see langword="null"/> — момент лежит вне звука.
    /// </summary>
    public static TimeSpan? PositionOf(TimeSpan at, TimeSpan duration) =>
        at < TimeSpan.Zero || at >= duration ? null : at;

    /// <summary>Момент сессии для позиции <paramref name="position"/> в файле канала: они совпадают.</summary>
    public static TimeSpan SessionTimeOf(TimeSpan position) => position;
}
