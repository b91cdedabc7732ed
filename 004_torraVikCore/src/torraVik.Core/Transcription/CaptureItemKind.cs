namespace torraVik.Core.Transcription;

/// <summary>Вид элемента очереди захвата.</summary>
public enum CaptureItemKind
{
    Audio,
    Idle,
}
