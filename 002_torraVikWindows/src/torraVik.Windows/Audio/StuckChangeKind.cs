namespace torraVik.Windows.Audio;

/// <summary>Что изменилось в реестре зависших потоков.</summary>
internal enum StuckChangeKind
{
    /// <summary>Зависший поток завершился и снят с учёта.</summary>
    Released,

    /// <summary>Сторож отказался от зависшего потока.</summary>
    GaveUp,
}
