namespace torraVik.Core.Storage;

/// <summary>Фактическое состояние реплики после попытки изменения.</summary>
public sealed record UtteranceEditOutcome(
    long SessionId,
    UtteranceEditStatus Status,
    StoredUtterance Utterance);
