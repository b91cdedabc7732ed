namespace torraVik.Core.Diarization.Worker;

/// <summary>Какие каналы размечает исполнитель.</summary>
public enum DiarizationChannelTarget
{
    Loopback,
    Microphone,
    Both,
}
