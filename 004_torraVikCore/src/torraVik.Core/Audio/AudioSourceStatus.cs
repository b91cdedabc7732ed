namespace torraVik.Core.Audio;

/// <summary>Состояние источника звука с именем устройства и подробностями.</summary>
public sealed record AudioSourceStatus(AudioSourceState State, string? DeviceName = null, string? Detail = null);
