using torraVik.Core.Audio;

namespace torraVik.Core.Output;

/// <summary>Общие сведения, попадающие в шапку каждого файла результатов.</summary>
public sealed record SessionInfo(
    DateTimeOffset StartedAt,
    string AppVersion,
    string Mode,
    string RecognizerModelId,
    string VadModelId,
    IReadOnlyDictionary<AudioChannelKind, string> Inputs);
