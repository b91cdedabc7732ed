namespace torraVik.Windows.Audio;

/// <summary>Состояние устройства по реестру зависших потоков.</summary>
internal enum DeviceHealth
{
    /// <summary>Зависших потоков нет.</summary>
    Healthy,

    /// <summary>Поток не завершился, сторож продолжает остановку.</summary>
    GuardRunning,

    /// <summary>Сторож отказался от потока: драйвер завис.</summary>
    GaveUp,
}
