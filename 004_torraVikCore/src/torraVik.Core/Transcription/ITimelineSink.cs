namespace torraVik.Core.Transcription;

/// <summary>Потребитель выровненной шкалы канала: отсчёты, вставленная тишина и разрывы.</summary>
internal interface ITimelineSink
{
    /// <summary>Отсчёты, начиная с индекса <paramref name="startIndex"/> шкалы.</summary>
    void Samples(ReadOnlySpan<float> samples, long startIndex);

    /// <summary>Вставленная тишина: <paramref name="count"/> отсчётов с индекса <paramref name="startIndex"/>.</summary>
    void Silence(int count, long startIndex);

    /// <summary>Разрыв шкалы: следующий отсчёт имеет индекс <paramref name="newIndex"/>.</summary>
    void Discontinuity(long newIndex);
}
