using torraVik.Core.Models;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>
/// Запрос загрузки движков обработки наложений: проверенные модели распознавания, голосовых отпечатков
/// и разделения голосов и параметры обработки.
/// </summary>
public sealed record OverlapEnginesRequest(
    VerifiedModelSet? Transcription,
    VerifiedModelSet? Embedding,
    VerifiedModelSet? Separation,
    OverlapProcessingOptions Options);
