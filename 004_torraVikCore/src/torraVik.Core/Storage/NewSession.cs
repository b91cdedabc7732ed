using torraVik.Core.Audio;
using torraVik.Core.Output;

namespace torraVik.Core.Storage;

/// <summary>
/// Per-insert metadata for <c>ISessionRepository.InsertSessionAsync</c>. Rides along with the
/// <c>SessionInfo</c> that is actually persisted (<c>Info</c>) rather than being merged into it —
/// the remainder UI creates a stub session row that is later enriched in place via
/// <c>UpdateSessionInfoAsync</c>, yet the create-path metadata still has to travel with the insert,
/// not with the session row.
/// <para>
/// <paramref name="SaveAudio"/> drives whether a row in <c>session_audio</c> is created alongside
/// the session. Decoupling this from <c>SessionInfo.InputFormats</c> (which has no nullable/optional
/// form and never will without breaking the <c>audio.json</c> <c>SessionFileV3</c> reader) lets the
/// remainder UI insert a metadata-only row and decide whether to persist audio later.
/// </para>
/// <para>
/// <paramref name="Info"/> holds a default value and tolerates <c>null</c>; read it through
/// <see cref="Info"/> rather than the raw backing field.
/// </para>
/// </summary>
public sealed record NewSession(
    SessionInfo? Info = null,
    bool SaveAudio = false,
    DiarizationMode Diarization = DiarizationMode.None,
    bool MicDiarization = false)
{
    /// <summary>
    /// One shared instance: every NewSession built without Info returns this same object from Info.
    /// </summary>
    public static readonly SessionInfo DefaultInfo = new(
        StartedAt: DateTimeOffset.UtcNow,
        AppVersion: "1.0.0",
        Mode: "live",
        RecognizerModelId: "gigaam",
        VadModelId: "silero",
        Inputs: new Dictionary<AudioChannelKind, string>
        {
            [AudioChannelKind.Microphone] = "Default Microphone",
            [AudioChannelKind.Loopback] = "Default Speaker",
        });

    /// <summary>
    /// This captures the positional Info parameter. The property below hides the generated one, so
    /// it never hands out null.
    /// </summary>
    private readonly SessionInfo? _info = Info;

    /// <summary>
    /// The caller's <paramref name="Info"/> verbatim, or <see cref="DefaultInfo"/> when no
    /// <c>SessionInfo</c> is supplied.
    /// </summary>
    public SessionInfo Info
    {
        get => _info ?? DefaultInfo;
        // A null assigned through an initializer or with-expression is stored as is and still
        // reads back as DefaultInfo.
        init => _info = value;
    }
}
