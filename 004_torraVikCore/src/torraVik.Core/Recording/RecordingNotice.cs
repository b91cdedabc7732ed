using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

public abstract record RecordingNotice;

/// <summary>Уведомление о событии расшифровки для читателей канала.</summary>
public sealed record TranscriptNotice(TranscriptEvent Event) : RecordingNotice;
