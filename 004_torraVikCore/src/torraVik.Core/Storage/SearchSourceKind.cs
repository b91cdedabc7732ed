namespace torraVik.Core.Storage;

/// <summary>
/// Откуда найдено совпадение поиска; при равных позициях реплика идёт раньше наложенной речи.
/// </summary>
internal static class SearchSourceKind
{
    /// <summary>Текст реплики.</summary>
    public const int Utterance = 0;

    /// <summary>Текст второго голоса в момент наложения.</summary>
    public const int OverlappingSpeech = 1;
}
