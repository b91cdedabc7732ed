using torraVik.Core.Diarization;

namespace torraVik.Core.Recording;

/// <summary>
/// The result of the session-level model load: the diarization engine plus its load
/// duration, and the independent <see cref="IUtteranceEmbedder"/> loaded alongside it.
/// Either the engine or the embedder can be null.
/// </summary>
/// <param name="Engine">
/// The loaded engine, or null when no engine was loaded.
/// </param>
/// <param name="Embedder">
/// The independent embedder, or null when none is configured or loaded.
/// </param>
/// <param name="LoadDuration">
/// Wall time spent waiting on the load path.
/// </param>
public sealed record LoadedDiarizer(
    ISpeakerDiarizer? Engine,
    TimeSpan LoadDuration,
    IUtteranceEmbedder? Embedder = null);
