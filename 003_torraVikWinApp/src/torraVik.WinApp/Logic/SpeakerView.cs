using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>A speaker row view model — everything the Speakers screen binds to.</summary>
/// <param name="SpeakerId">Identifier.</param>
/// <param name="Channel">Capture channel (the microphone is clustered separately).</param>
/// <param name="Role">Role in the conversation (self / participant / unknown).</param>
/// <param name="Cluster">Channel-local cluster number, null for the microphone.</param>
/// <param name="Name">The working name (the default is never an empty string).</param>
/// <param name="Initials">Up to two letters for the avatar.</param>
/// <param name="ColorSlot">Palette index assigned to the speaker.</param>
/// <param name="Utterances">Number of segments from this speaker.</param>
/// <param name="SharePercent">Share of total speaking time, 0–100.</param>
/// <param name="Named">Whether a name has been set.</param>
public sealed record SpeakerView(
    long SpeakerId,
    AudioChannelKind Channel,
    SpeakerRole Role,
    int? Cluster,
    string Name,
    string Initials,
    int ColorSlot,
    int Utterances,
    int SharePercent,
    bool Named);

/// <summary>A "we don't have your voice yet" card.</summary>
/// <param name="SpeakerId">Speaker that hasn't been heard in the conversation yet.</param>
/// <param name="Label">Label (will be replaced with the name when it is set).</param>
/// <param name="ColorSlot">Palette index.</param>
/// <param name="Utterances">How many segments the speaker already has.</param>
/// <param name="ListenStart">Where in the recording to seek when "play where they spoke" is tapped.</param>
/// <param name="ListenEnd">End of that span.</param>
public sealed record NewVoiceCard(
    long SpeakerId,
    string Label,
    int ColorSlot,
    int Utterances,
    TimeSpan ListenStart,
    TimeSpan ListenEnd);

/// <summary>Whether two speakers can be combined as is.</summary>
/// <param name="CanMergeOrMove">false — the speakers are from different channels, merging them can't be done silently.</param>
/// <param name="Reason">Explanation, for the UI and the log.</param>
public sealed record SpeakerAvailability(bool CanMergeOrMove, string Reason);
