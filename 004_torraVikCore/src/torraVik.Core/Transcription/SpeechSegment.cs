using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;
/// <summary>Один законченный фрагмент речи, дошедший до границы.</summary>
internal readonly record struct SpeechSegment(AudioChannelKind Channel, long StartIndex, float[] Samples);
