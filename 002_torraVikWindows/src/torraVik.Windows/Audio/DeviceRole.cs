namespace torraVik.Windows.Audio;

/// <summary>Роль устройства по умолчанию в Windows.</summary>
internal enum DeviceRole
{
    Console,
    Multimedia,
    Communications,
}
