using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>
/// Чистый выбор устройства из перечня по селектору: сначала отбор по направлению потока, затем по виду
/// селектора. Поиск по имени — по подстроке без учета регистра, по идентификатору — точное совпадение
/// без учета регистра.
/// </summary>
internal static class DevicePicker
{
    /// <summary>
    /// Выбирает первое устройство указанного направления, подходящее под селектор.
    /// </summary>
    /// <param name="devices">Перечень устройств.</param>
    /// <param name="selector">Селектор устройства.</param>
    /// <param name="flow">Направление потока устройства.</param>
    public static AudioDeviceInfo? Pick(
        IEnumerable<AudioDeviceInfo> devices,
        DeviceSelector selector,
        AudioDeviceFlow flow)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(selector);

        var inFlow = devices.Where(device => device.Flow == flow);
        var value = selector.Kind is DeviceSelectorKind.ById or DeviceSelectorKind.ByName
            ? RequireValue(selector)
            : null;

        return selector.Kind switch
        {
            DeviceSelectorKind.DefaultCommunications => inFlow.FirstOrDefault(device => device.IsDefaultCommunications),
            DeviceSelectorKind.DefaultConsole => inFlow.FirstOrDefault(device => device.IsDefaultConsole),
            DeviceSelectorKind.ById => inFlow.FirstOrDefault(device =>
                string.Equals(device.Id, value, StringComparison.OrdinalIgnoreCase)),
            DeviceSelectorKind.ByName => inFlow.FirstOrDefault(device =>
                device.FriendlyName.Contains(value!, StringComparison.OrdinalIgnoreCase)),
            _ => throw new ArgumentOutOfRangeException(nameof(selector), selector.Kind, "Неизвестный вид селектора."),
        };
    }

    private static string RequireValue(DeviceSelector selector)
    {
        if (!string.IsNullOrWhiteSpace(selector.Value))
        {
            return selector.Value;
        }

        throw new ArgumentException($"Селектор {selector.Kind} требует значения.", nameof(selector));
    }
}
