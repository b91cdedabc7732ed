namespace torraVik.Core.Audio;

/// <summary>Признаки пакета звука от источника.</summary>
[Flags]
public enum AudioPacketFlags
{
    None = 0,
    Silent = 1,
    TimestampError = 2,
}
