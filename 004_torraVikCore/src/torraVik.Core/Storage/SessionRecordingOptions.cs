namespace torraVik.Core.Storage;

/// <summary>Ambient, per-instance audio-saving choice for sessions recorded through the storage gate.
/// Settings-backed so it needs no new plumbing through the <c>ListeningPipeline</c> constructors — the
/// composition root builds one of these and threads it straight to <c>EmbeddedSessionStore</c>. Has no
/// <c>NewSession</c> counterpart because <c>NewSession</c> is the per-call shape for
/// <c>ISessionRepository.InsertSessionAsync</c>, where <c>SaveAudio</c> is passed explicitly; this is
/// the ambient companion. Per-track diarization selection is intentionally not here — it's a per-call
/// argument that already rides on <c>NewSession.Diarization</c>/<c>MicDiarization</c> into whichever
/// repository gate the call reaches, so the composition root builds that <c>NewSession</c> from the
/// relevant <c>AsrHostOptions</c> field directly (with <c>Diarization</c> defaulting to
/// <c>DiarizationMode.None</c> when the setting is off, which <c>EmbeddedSessionStore</c> already
/// handles via its own setting check).</summary>
public sealed record SessionRecordingOptions
{
    /// <summary>Save the session audio alongside the text.</summary>
    public bool SaveAudio { get; init; }

    /// <summary>Diarize the loopback (<c>Remote1</c>) track — the same track, now explicit rather than
    /// inferred from <c>Channel</c>. <c>None</c> skips diarization entirely; any other value enables it.</summary>
    public DiarizationMode Diarization { get; init; }

    /// <summary>Diarize the microphone (<c>Me</c>) track — a separate toggle, default off. When off, the
    /// session's <c>speakers.json</c>/<c>utterances.json</c> is all remote-attributed via the loopback track,
    /// so <c>WhoSaidWhat</c> stays a useful remote-callers split.</summary>
    public bool MicDiarization { get; init; } = false;
}
