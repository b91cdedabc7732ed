using torraVik.Core.Audio;

namespace torraVik.WinApp.Services;

/// <summary>
/// Snapshot of the two capture pipelines that the sound-level strip renders:
/// the loopback (speaker) source and the microphone source.
/// </summary>
/// <param name="MicrophoneDbfs">
/// Peak amplitude of the most recent block committed by the microphone source, in dBFS.
/// </param>
/// <param name="SpeakerDbfs">
/// Peak amplitude of the most recent block committed by the loopback source, in dBFS.
/// </param>
/// <param name="MicrophoneStatus">
/// Snapshot of the microphone source status.
/// </param>
/// <param name="SpeakerStatus">
/// Snapshot of the loopback source status. Independent from microphone status.
/// </param>
/// <param name="MicrophoneSilentFor">
/// Wall-clock duration of the live silent run on the microphone side.
/// </param>
public sealed record SoundLevels(
	double MicrophoneDbfs,
	double SpeakerDbfs,
	AudioSourceStatus MicrophoneStatus,
	AudioSourceStatus SpeakerStatus,
	TimeSpan MicrophoneSilentFor);
