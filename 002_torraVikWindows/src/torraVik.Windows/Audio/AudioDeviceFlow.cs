namespace torraVik.Windows.Audio;

/// <summary>Направление устройства: захват (микрофоны) или вывод (динамики, источник loopback).</summary>
public enum AudioDeviceFlow
{
    Capture,
    Render,
}
