namespace torraVik.Windows.Audio;

/// <summary>Перечень активных устройств для проверки устройств по умолчанию.</summary>
internal interface IDeviceDirectory
{
    Task<IReadOnlyList<AudioDeviceInfo>> GetActiveDevicesAsync(CancellationToken cancellationToken);
}
