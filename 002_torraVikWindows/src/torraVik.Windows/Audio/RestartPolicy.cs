using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>Причина планового рестарта сессии аудиоканала (<see cref="DeviceSupervisor" />).</summary>
/// <param name="Reason">Человекочитаемая причина — уходит в DiagnosticsLog.</param>
internal readonly record struct RestartTrigger(string Reason);

/// <summary>
/// Чистая политика перезапуска канала: какое уведомление WASAPI меняет выбранное пользователем устройство и
/// заслуживает перезапуска. Платформенных вызовов нет — решение тестируется без Windows.
/// </summary>
internal static class RestartPolicy
{
    /// <summary>Устройство канала для «по умолчанию»: вывод — console, остальные каналы — communications.</summary>
    public static DeviceSelector DefaultSelectorFor(AudioChannelKind channel) => channel switch
    {
        AudioChannelKind.Loopback => DeviceSelector.DefaultConsole,
        _ => DeviceSelector.DefaultCommunications
    };

    /// <summary>Поток устройства по умолчанию для канала.</summary>
    public static AudioDeviceFlow FlowOf(AudioChannelKind channel) =>
        channel == AudioChannelKind.Loopback ? AudioDeviceFlow.Render : AudioDeviceFlow.Capture;

    /// <summary>Прямое каноническое «устройство по умолчанию» — отслеживается его id, а не его параметрами.</summary>
    public static bool IsDefaultSelector(DeviceSelector selector) =>
        selector.Kind is DeviceSelectorKind.DefaultConsole or DeviceSelectorKind.DefaultCommunications;

    /// <summary>Роль уведомления default для устройства канала.</summary>
    public static DeviceRole WatchedRole(AudioChannelKind channel, DeviceSelector selector)
    {
        // A specific device still watches the default role of its channel, so the role check and
        // the no-device restart below also apply to it.
        var effective = IsDefaultSelector(selector) ? selector : DefaultSelectorFor(channel);
        return effective.Kind == DeviceSelectorKind.DefaultConsole
            ? DeviceRole.Console
            : DeviceRole.Communications;
    }

    /// <summary>Смена default на потоке канала требует сверки с фактическим endpoint.</summary>
    public static bool RequiresMismatchCheck(DeviceNotification notification, AudioChannelKind channel)
    {
        return notification is DeviceNotification.DefaultChanged changed && changed.Flow == FlowOf(channel);
    }

    /// <summary>
    /// Решает, требует ли уведомление рестарта канала. Смена default своего потока и отслеживаемой роли
    /// перезапускает канал, если устройства ещё нет или выбранный default сменился на другой endpoint.
    /// Смена console default вывода перезапускает входной канал с эхоподавлением, если сменилась опора AEC.
    /// Отключение или удаление текущего устройства перезапускает канал; появление устройства своего потока
    /// перезапускает канал, оставшийся без устройства. Захват процесса не перезапускается.
    /// </summary>
    public static RestartTrigger? Evaluate(DeviceNotification notification, ChannelContext context)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // Process capture is checked before the notification type, so no notification ever
        // restarts it.
        if (context.ProcessCapture)
        {
            return null;
        }

        var current = context.CurrentDeviceId;
        switch (notification)
        {
            // The guarded case must stay above the plain DefaultChanged case, which then gets only
            // the defaults of the other flow.
            case DeviceNotification.DefaultChanged changed when changed.Flow == FlowOf(context.Channel):
            {
                var watched = WatchedRole(context.Channel, context.Selector);
                if (changed.Role != watched)
                {
                    return null;
                }

                // A channel without a device restarts on any default change of the watched role,
                // even when a specific device is selected.
                if (current is null)
                {
                    return new RestartTrigger("Изменилось устройство по умолчанию.");
                }

                // A specific device does not follow the default. A default selector restarts only
                // when the new default id differs from the open one, ignoring case.
                if (!IsDefaultSelector(context.Selector) || SameDevice(changed.DeviceId, current))
                {
                    return null;
                }

                return new RestartTrigger("Изменилось устройство по умолчанию.");
            }
            case DeviceNotification.DefaultChanged changed:
            {
                // Only a microphone with echo cancellation and an open device follows the console
                // render default, which is the AEC reference.
                if (changed.Flow != AudioDeviceFlow.Render ||
                    changed.Role != DeviceRole.Console ||
                    !context.EchoCancellation ||
                    context.Channel != AudioChannelKind.Microphone ||
                    current is null)
                {
                    return null;
                }

                // Both ids null count as the same reference, so nothing restarts. SameDevice alone
                // would call two nulls different.
                return SameReference(changed.DeviceId, context.AecReferenceId)
                    ? null
                    : new RestartTrigger("Изменилось устройство вывода по умолчанию (опора эхоподавления).");
            }
            // The inactive pattern must come before the general StateChanged case, which then
            // handles only devices that became active.
            case DeviceNotification.StateChanged { IsActive: false } stateChanged:
                return current is not null && SameDevice(stateChanged.DeviceId, current)
                    ? new RestartTrigger("Устройство отключено или стало недоступным.")
                    : null;
            case DeviceNotification.StateChanged stateChanged:
                // An id whose flow cannot be read from its prefix counts as the channel's own
                // flow, so it still restarts a channel without a device.
                return current is null && IsOwnFlow(stateChanged.DeviceId, context.Channel)
                    ? new RestartTrigger("Появилось устройство.")
                    : null;
            case DeviceNotification.Removed removed:
                return current is not null && SameDevice(removed.DeviceId, current)
                    ? new RestartTrigger("Устройство удалено.")
                    : null;
            case DeviceNotification.Added added:
                return current is null && IsOwnFlow(added.DeviceId, context.Channel)
                    ? new RestartTrigger("Добавлено устройство.")
                    : null;
        }

        // Notification types not listed above never restart.
        return null;
    }

    /// <summary>Поток выбираемого устройства, если его кодирует аудио WASAPI id (Render <c>{0.0.0.</c>,
    /// Capture <c>{0.0.1.</c>); для остальных id поток неизвестен и сигнал не отбрасывается.</summary>
    public static AudioDeviceFlow? FlowOfDeviceId(string? deviceId)
    {
        if (deviceId is null)
        {
            return null;
        }

        // The prefix match is ordinal and case-sensitive.
        if (deviceId.StartsWith("{0.0.0.", StringComparison.Ordinal))
        {
            return AudioDeviceFlow.Render;
        }

        return deviceId.StartsWith("{0.0.1.", StringComparison.Ordinal) ? AudioDeviceFlow.Capture : null;
    }

    /// <summary>Добавленное/возвращённое устройство заслуживает рестарта только на своём потоке: событие чужого
    /// потока не вернёт пропавшее устройство.</summary>
    private static bool IsOwnFlow(string? deviceId, AudioChannelKind channel) =>
        FlowOfDeviceId(deviceId) is not { } flow || flow == FlowOf(channel);

    /// <summary>Совпадают ли устройства уведомления и опоры среза — сравнение без учёта регистра, как у id от OS.</summary>
    private static bool SameReference(string? notified, string? reference) =>
        (notified is null && reference is null) || SameDevice(notified, reference);

    /// <summary>Совпадают ли WASAPI id — сравнение без учёта регистра, как у id от OS.</summary>
    public static bool SameDevice(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
