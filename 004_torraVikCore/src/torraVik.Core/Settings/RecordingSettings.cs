namespace torraVik.Core.Settings;

/// <summary>
/// Настройки записи.
/// </summary>
public sealed record RecordingSettings
{
}
