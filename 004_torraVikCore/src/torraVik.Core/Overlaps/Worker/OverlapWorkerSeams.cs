using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>
/// Заменяемые швы конвейера наложений — границы, которые тесты подменяют: проверка моделей, звуковая дорожка
/// момента и переопределения открытия хранилища. В рабочей сборке все значения —
/// <see langword="null"/> (аргументы конструктора по умолчанию).
/// </summary>
internal sealed record OverlapHostSeams(
    Func<string, CancellationToken, Task<OverlapModelCheck>>? VerifyModels = null,
    Func<OverlapClaim, IOverlapAudio>? OpenAudio = null,
    StoreOpenOverrides? StoreOverrides = null);
