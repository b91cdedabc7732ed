using torraVik.Core.Playback;
using torraVik.Windows.Audio;

namespace torraVik.Windows.Playback;

/// <summary>
/// Куда идёт вывод: выбранное устройство или системное по умолчанию (<c>Device</c> равно null).
/// </summary>
internal readonly record struct RenderRoute(AudioDeviceInfo? Device)
{
    /// <summary>Вывод следует за устройством по умолчанию.</summary>
    public bool IsDefaultRouting => Device is null;
}

/// <summary>
/// Выбор устройства вывода по селектору.
/// </summary>
internal static class RenderDeviceChoice
{
    /// <returns>Маршрут по умолчанию для консольного устройства, иначе найденное активное устройство вывода.</returns>
    public static RenderRoute Choose(DeviceSelector selector, Func<IEnumerable<AudioDeviceInfo>> getDevices)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(getDevices);

        // The default console needs no enumeration, because a null device makes output follow the
        // system default.
        if (selector.Kind is DeviceSelectorKind.DefaultConsole)
        {
            return new RenderRoute(null);
        }

        // Devices are matched for the render flow only.
        var device = DevicePicker.Pick(getDevices(), selector, AudioDeviceFlow.Render);
        if (device is not null)
        {
            return new RenderRoute(device);
        }

        // A missing device is an error instead of a silent fall back to the default route.
        throw new PlaybackOutputException(
            PlaybackProblem.DeviceUnavailable,
            $"Устройство вывода «{selector}» не найдено среди активных.");
    }
}
