namespace torraVik.Core.Storage;

/// <summary>Итог проверки хранилища: исправно ли оно, найденные проблемы и длительность проверки.</summary>
public sealed record StoreCheckReport(
    bool Ok,
    IReadOnlyList<StoreProblem> Problems,
    TimeSpan Duration);
