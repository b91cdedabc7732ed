namespace torraVik.Core.Recording;

/// <summary>Почему остановлена запись.</summary>
public enum RecordingStopReason
{
    Enter,
    TimeLimit,
}
