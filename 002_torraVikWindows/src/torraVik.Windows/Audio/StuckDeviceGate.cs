using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

// The entry gate for opening a capture on a device: a running guard blocks
// the device while other devices stay available (Blocked), a guard that gave
// up reports the device as hung (GaveUp). No new native thread or wait may be
// created for a device that still owns a result.
internal static class StuckDeviceGate
{
    public static OpenResult? Check(StuckThreadRegistry registry, string deviceId, string deviceName)
    {
        // Null means the device may be opened. GaveUp wins once any channel on the device has
        // given up while threads remain.
        return registry.GetDeviceHealth(deviceId) switch
        {
            DeviceHealth.GuardRunning => new OpenResult(
                OpenStatus.Blocked,
                deviceName,
                $"Устройство «{deviceName}» не открывается: поток предыдущей попытки не завершился "
                + "(завис драйвер), остановка продолжается в фоне. Повтор — когда поток выйдет, по событию "
                + "устройств или через минуту.",
                null,
                deviceId),
            DeviceHealth.GaveUp => new OpenResult(
                OpenStatus.GaveUp,
                deviceName,
                $"Устройство «{deviceName}» не отвечает: поток захвата не завершился за отведённое время, "
                + "драйвер завис. Переподключите устройство или перезапустите приложение.",
                null,
                deviceId),
            _ => null,
        };
    }
}
