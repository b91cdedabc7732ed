namespace torraVik.Windows.Audio;

internal sealed partial class DeviceSupervisor
{
	// Уведомление устройств: политика решает, нужен ли перезапуск канала;
	// смена устройства по умолчанию своего потока назначает сверку устройств.
	// Серия уведомлений склеивается отсчётом RestartDebounce.
	private void HandleDevice(DeviceNotification notification)
	{
		var attempt = _attempt;
		var context = new ChannelContext(
			_options.Channel,
			_selector,
			attempt?.DeviceId,
			_options.EchoCancellation,
			_options.ProcessId.HasValue,
			attempt?.EchoCancellationReferenceId);

		// Both checks can act on the same notification. SetDue keeps the earlier of the two due
		// times, so scheduling the mismatch check never delays the reopen.
		if (RestartPolicy.RequiresMismatchCheck(notification, _options.Channel))
		{
			_mismatchCheckRequested = true;
			SetDue(_options.RestartDebounce);
		}

		if (RestartPolicy.Evaluate(notification, context) is { } trigger)
		{
			LogTrigger(_logger, _options.Channel, trigger.Reason);
			RequestReopen(trigger.Reason, _options.RestartDebounce);
		}
	}
}
