using NAudio.CoreAudioApi;

namespace torraVik.Windows.Audio;

/// <summary>
/// Перечень активных устройств, заново при каждом вызове.
/// </summary>
/// <remarks>
/// Перечень не кешируется. Устройства в состояниях, отличных от активного, не перечисляются. Устройства NAudio
/// освобождаются сразу, наружу возвращается только их описание.
/// </remarks>
public static class AudioDeviceCatalog
{
    /// <summary>Все активные устройства обоих направлений с флагами системных по умолчанию.</summary>
    public static IReadOnlyList<AudioDeviceInfo> GetActiveDevices()
    {
        // The enumerator is disposed once the list is built; the returned records hold only
        // strings and flags.
        using var enumerator = new MMDeviceEnumerator();
        return GetActiveDevices(enumerator);
    }

    /// <summary>Разрешает селектор в конкретное устройство.</summary>
    public static AudioDeviceInfo Resolve(DeviceSelector selector, AudioDeviceFlow flow)
    {
        ArgumentNullException.ThrowIfNull(selector);
        using var enumerator = new MMDeviceEnumerator();
        // Each call enumerates afresh, so a device unplugged since the last call is not picked.
        return DevicePicker.Pick(GetActiveDevices(enumerator), selector, flow);
    }

    /// <summary>Перечень по уже созданному перечислителю.</summary>
    internal static IReadOnlyList<AudioDeviceInfo> GetActiveDevices(MMDeviceEnumerator enumerator)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        var result = new List<AudioDeviceInfo>();
        // Capture devices always come before render devices in the list; within a flow the order
        // is the enumeration order.
        AppendFlow(enumerator, DataFlow.Capture, AudioDeviceFlow.Capture, result);
        AppendFlow(enumerator, DataFlow.Render, AudioDeviceFlow.Render, result);
        return result;
    }

    private static void AppendFlow(MMDeviceEnumerator enumerator, DataFlow dataFlow, AudioDeviceFlow flow, List<AudioDeviceInfo> result)
    {
        // Сопоставление с устройствами по умолчанию делается по идентификатору, а не по порядку перечисления.
        var defaultConsoleId = DefaultId(enumerator, dataFlow, Role.Console);
        // Both defaults are read before enumerating. If a lookup fails it gives null, which
        // matches no id, so both flags stay false.
        var defaultCommunicationsId = DefaultId(enumerator, dataFlow, Role.Communications);

        using var endpoints = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active);
        for (int count = endpoints.Count, i = 0; i < count; i++)
        {
            MMDevice device;
            try
            {
                device = endpoints[i];
            }
            catch (Exception)
            {
                // Устройство исчезло в ходе перечисления. Прочие устройства все равно возвращаются.
                continue;
            }

            using (device)
            {
                string id, friendlyName;
                try
                {
                    // If either property cannot be read, the device is skipped rather than added
                    // with partial data.
                    id = device.ID;
                    friendlyName = device.FriendlyName;
                }
                catch (Exception)
                {
                    continue;
                }

                result.Add(new AudioDeviceInfo(
                    id,
                    friendlyName,
                    flow,
                    string.Equals(id, defaultConsoleId, StringComparison.OrdinalIgnoreCase),
                    string.Equals(id, defaultCommunicationsId, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    private static string? DefaultId(MMDeviceEnumerator enumerator, DataFlow dataFlow, Role role)
    {
        // A null device is handled the same as a failed lookup.
        if (!enumerator.TryGetDefaultAudioEndpoint(dataFlow, role, out var device) || device is null)
        {
            return null;
        }

        using (device)
        {
            try
            {
                return device.ID;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

/// <summary>
/// Устройство аудиосистемы.
/// </summary>
/// <param name="Id">Идентификатор MMDevice-а.</param>
/// <param name="FriendlyName">Отображаемое имя, берется как есть, без преобразований.</param>
/// <param name="Flow">Направление.</param>
/// <param name="IsDefaultConsole">Системное устройство по умолчанию по назначению console.</param>
/// <param name="IsDefaultCommunications">То же по назначению communications.</param>
public sealed record AudioDeviceInfo(
    string Id,
    string FriendlyName,
    AudioDeviceFlow Flow,
    bool IsDefaultConsole,
    bool IsDefaultCommunications);
