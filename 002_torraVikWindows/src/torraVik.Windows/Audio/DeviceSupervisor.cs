/*
 * Keeps one audio capture channel running by opening a capture attempt and reopening it after
 * stops, device changes and stuck threads. StartAsync does the first open and the default-device
 * check, starts the optional process watch and then runs LoopAsync on a pool thread. Device
 * notifications, registry events, attempt-end callbacks and process exit all become messages in a
 * single-reader queue, so while the loop runs only it changes the reopen flags, the due time and
 * the current attempt. The loop drains the queue, then either runs the due work or waits for a
 * message until the due moment. StopAsync cancels the loop, awaits it and then releases the
 * attempt and the process watch.
 */
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Audio.Capture;
using torraVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace torraVik.Windows.Audio;

// Держит захват микрофона или системного звука живым: открывает устройство
// и перезапускает его после остановок, смены устройств и зависших потоков.
// Уведомления, падения и перезапуски идут в единственный поток цикла через
// неограниченную очередь.
internal sealed partial class DeviceSupervisor
{
	// Спустя это время после открытия устройство считается стабильным:
	// следующий разрыв идёт по обычному отсчёту попыток, не по окну устойчивости.
	internal static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(5);

	// Пока не завершились потоки предыдущих попыток, новая попытка возможна
	// после выхода потока или смены устройства, а без уведомлений — изредка,
	// через минуту.
	internal static readonly TimeSpan StuckRetryDelay = TimeSpan.FromMinutes(1);
	private readonly WasapiCaptureOptions _options;
	private readonly IAudioSink _sink;
	private readonly ICaptureOpener _opener;
	private readonly IDeviceDirectory _directory;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger _logger;
	private readonly CaptureDiagnostics _diagnostics;
	private readonly IProcessWatch? _processWatch;
	private readonly RetryPacer _pacer;

	/// <summary>
	/// SingleReader matches the single loop consumer. With AllowSynchronousContinuations false, a
	/// TryWrite from a capture callback or registry thread does not run the waiting loop inline on
	/// that thread.
	/// </summary>
	private readonly Channel<SupervisorMessage> _queue = Channel.CreateUnbounded<SupervisorMessage>(
		new UnboundedChannelOptions { SingleReader = true, AllowSynchronousContinuations = false });

	/// <summary>
	/// Cancelled by StopAsync; its token ends the loop, the process-watch wait and the initial open
	/// started by StartAsync.
	/// </summary>
	private readonly CancellationTokenSource _stop = new();

	// Защищает ссылку на попытку и счётчики закрытых попыток: Counters читают
	// из других потоков.
	private readonly Lock _countersGate = new();

	/// <summary>
	/// Starts from options.Device or the channel default and is switched to the default by
	/// OpenWithFallbackAsync when the chosen device is missing; written with Volatile so
	/// EffectiveSelector can read it from other threads.
	/// </summary>
	private DeviceSelector _selector;
	/// <summary>
	/// The running attempt, or null between a dispose and the next successful open; it is only
	/// assigned under _countersGate so Counters never sees it half-retired.
	/// </summary>
	private ICaptureAttempt? _attempt;
	private string? _deviceName;
	/// <summary>
	/// Raised before every open; callbacks capture the value, so an attempt opened as generation 3
	/// that reports its end after _generation became 4 is ignored by IsCurrent.
	/// </summary>
	private int _generation;
	/// <summary>
	/// TimeProvider timestamp of the last successful open; its age decides the delay after an
	/// unexpected stop.
	/// </summary>
	private long _openedAt;

	// Отсчёт попытки поверх таймера очереди.
	private long? _dueAt;
	/// <summary>
	/// 1 while SetDue has work scheduled, 0 once OnDueAsync or process-exit completion consumes it;
	/// read from other threads through HasPendingWork.
	/// </summary>
	private int _pending;
	/// <summary>
	/// Work flags that OnDueAsync reads and clears together when _dueAt passes.
	/// </summary>
	private bool _reopenRequested;
	private bool _mismatchCheckRequested;

	// Открытие отказало из-за незавершённых потоков предыдущих попыток:
	// выход потока, замеченный реестром, запускает повторное открытие.
	private bool _waitingOnStuck;
	/// <summary>
	/// Device id from the stuck open result; null makes HandleStuckChange accept any registry
	/// change on this channel.
	/// </summary>
	private string? _stuckDeviceId;
	/// <summary>
	/// _reason and _triggerAt hold the first event since the last reopen; later requests keep them
	/// through ??= and ReopenAsync clears them.
	/// </summary>
	private string? _reason;
	private long? _triggerAt;
	/// <summary>
	/// Reset to null when no mismatch is found, so a mismatch that returns later is warned about
	/// again.
	/// </summary>
	private string? _lastMismatchKey;
	private AudioSourceStatus? _lastStatus;
	private Task? _loop;
	/// <summary>
	/// Set by StopAsync and read by Enqueue on whichever thread posts, hence volatile.
	/// </summary>
	private volatile bool _stopping;
	private volatile bool _waitingOnTimer;

	/// <summary>
	/// _restarts counts successful non-initial opens, _openFailures counts failed open results,
	/// _handled counts processed messages; all are read through Interlocked.
	/// </summary>
	private long _restarts;
	private long _openFailures;
	private long _handled;

	// Счётчики пакетов закрытых попыток; текущая попытка прибавляется в Counters.
	private CapturePacketCounters _retiredCounters;

	private Task? _watchTask;
	/// <summary>
	/// Set once the target process has exited; from then on Handle drops every message and
	/// CheckMismatchAsync does nothing.
	/// </summary>
	private bool _completed;
	private bool _processExitRequested;

	public DeviceSupervisor(
		WasapiCaptureOptions options,
		IAudioSink sink,
		ICaptureOpener opener,
		IDeviceDirectory directory,
		TimeProvider timeProvider,
		ILogger logger,
		CaptureDiagnostics diagnostics,
		IProcessWatch? processWatch = null)
	{
		_processWatch = processWatch;
		_options = options;
		_sink = sink;
		_opener = opener;
		_directory = directory;
		_timeProvider = timeProvider;
		_logger = logger;
		_diagnostics = diagnostics;
		_selector = options.Device ?? RestartPolicy.DefaultSelectorFor(options.Channel);
		// The pacer turns the configured backoff into retry delays and is given StableAfter to
		// judge how long an attempt lived.
		_pacer = new RetryPacer(options.RetryBackoff, StableAfter);
	}

	public CapturePacketCounters Counters
	{
		get
		{
			// Сумма закрытых попыток и запущенной: переподключение не сбрасывает
			// итоговые счётчики клиента.
			using (_countersGate.EnterScope())
			{
				var attempt = _attempt;
				// DisposeAttemptAsync adds the attempt to _retiredCounters and clears _attempt in
				// one locked step, so reading both under the same lock never counts an attempt
				// twice.
				return attempt is null ? _retiredCounters : _retiredCounters + attempt.Counters;
			}
		}
	}

	public long Restarts => Interlocked.Read(ref _restarts);

	public long OpenFailures => Interlocked.Read(ref _openFailures);

	internal bool HasPendingWork => Volatile.Read(ref _pending) != 0;

	internal bool IsWaitingOnTimer => _waitingOnTimer;

	internal long HandledMessages => Interlocked.Read(ref _handled);

	internal DeviceSelector EffectiveSelector => Volatile.Read(ref _selector);

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// The first open and mismatch check stop on either the caller's token or StopAsync; this
		// linked source ends with StartAsync, so the loop uses _stop alone.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
		// Subscribed before the first open so a stuck thread released during that open still
		// reaches the queue and is handled once the loop starts.
		_diagnostics.Registry.Changed += OnStuckChanged;
		await OpenCycleAsync(initial: true, linked.Token).ConfigureAwait(false);
		await CheckMismatchAsync(linked.Token).ConfigureAwait(false);
		StartProcessWatch();
		// The loop starts after the first open, so any retry that open scheduled in _dueAt is the
		// first thing it sees.
		_loop = Task.Run(LoopAsync);
	}

	public async Task StopAsync()
	{
		// Raised first so posts arriving during shutdown are dropped instead of growing a queue
		// nobody reads.
		_stopping = true;
		_diagnostics.Registry.Changed -= OnStuckChanged;
		// Cancellation wakes WaitForMessageAsync and the loop's finally disposes the attempt; the
		// DisposeAttemptAsync below then finds null unless the loop was never started.
		await _stop.CancelAsync().ConfigureAwait(false);
		var loop = _loop;
		if (loop is not null)
		{
			await loop.ConfigureAwait(false);
		}

		await DisposeAttemptAsync().ConfigureAwait(false);
		// Runs after _stop is cancelled, so the watch wait has already been told to end.
		await StopProcessWatchAsync().ConfigureAwait(false);
	}

	// Вызывается из любого потока; уведомление обрабатывает цикл.
	public void Post(DeviceNotification notification) =>
		Enqueue(new SupervisorMessage.Device(notification));

	private void OnStuckChanged(StuckChange change)
	{
		// Событие реестра передаётся циклу через очередь.
		try
		{
			// Runs on the registry's thread; exceptions are only counted so the registry's event
			// raise is not broken.
			Enqueue(new SupervisorMessage.StuckChanged(change));
		}
		catch (Exception)
		{
			_diagnostics.CountHandlerError();
		}
	}

	private void Enqueue(SupervisorMessage message)
	{
		// Сообщения после остановки цикла не ставятся: очередь без читателя
		// неограниченно растёт.
		if (!_stopping)
		{
			_queue.Writer.TryWrite(message);
		}
	}

	private async Task LoopAsync()
	{
		var stop = _stop.Token;
		try
		{
			while (!stop.IsCancellationRequested)
			{
				try
				{
					// Сначала обрабатываются накопившиеся сообщения, затем отсчёт.
					while (_queue.Reader.TryRead(out var message))
					{
						// Handle is synchronous; opening and disposing happen later through
						// OnDueAsync, after every queued message has updated the flags.
						Handle(message);
						Interlocked.Increment(ref _handled);
					}

					if (_dueAt is long due)
					{
						// GetElapsedTime(now, due) is due minus now; with frequency 10,000,000 and
						// due = now + 20,000,000 the remaining time is 2 s.
						var remaining = _timeProvider.GetElapsedTime(_timeProvider.GetTimestamp(), due);
						if (remaining <= TimeSpan.Zero)
						{
							await OnDueAsync(stop).ConfigureAwait(false);
						}
						else
						{
							await WaitForMessageAsync(remaining, stop).ConfigureAwait(false);
						}
					}
					else
					{
						// Nothing is scheduled, so the loop sleeps until a message arrives or stop
						// is cancelled.
						await WaitForMessageAsync(timeout: null, stop).ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException) when (stop.IsCancellationRequested)
				{
					// Отмена со стороны остановки завершает цикл.
					return;
				}
				catch (Exception exception)
				{
					// Сбой обработки не должен обрывать цикл навсегда:
					// назначается повторное открытие.
					RecoverFromLoopFault(exception);
				}
			}
		}
		finally
		{
			await DisposeAttemptAsync().ConfigureAwait(false);
		}
	}

	// Повтор назначается до записи в журнал, чтобы сбой журнала не прервал
	// восстановление.
	private void RecoverFromLoopFault(Exception fault)
	{
		// A fault may come from an open, so the retry uses the pacer's backoff instead of
		// reopening at once; if the pacer throws, SetDueFallback waits StuckRetryDelay.
		try
		{
			_reopenRequested = true;
			SetDue(_pacer.NextOpenRetry());
		}
		catch (Exception)
		{
			SetDueFallback();
		}

		// Counting and logging errors are swallowed so recovery never escapes into the loop's
		// outer try.
		try
		{
			_diagnostics.CountHandlerError();
			LogLoopFault(_logger, _options.Channel, fault);
		}
		catch (Exception)
		{
		}
	}

	// Запасной повтор с редким отсчётом, если отсчёт попыток сам дал сбой.
	private void SetDueFallback()
	{
		try
		{
			_reopenRequested = true;
			SetDue(StuckRetryDelay);
		}
		catch (Exception)
		{
			// Цикл не продолжается немедленными открытиями.
		}
	}

	/// <summary>
	/// Only waits for a message to become readable; the loop's TryRead consumes it. Returns on a
	/// message, on the timer or on stop.
	/// </summary>
	private async Task WaitForMessageAsync(TimeSpan? timeout, CancellationToken stop)
	{
		CancellationTokenSource? timer = null;
		CancellationTokenSource? linked = null;
		try
		{
			var waitToken = stop;
			if (timeout is TimeSpan wait)
			{
				// Истечение таймера — штатное пробуждение цикла.
				timer = new CancellationTokenSource(wait, _timeProvider);
				linked = CancellationTokenSource.CreateLinkedTokenSource(stop, timer.Token);
				waitToken = linked.Token;
				// True only during a timed wait and cleared in finally; exposed as
				// IsWaitingOnTimer.
				_waitingOnTimer = true;
			}

			await _queue.Reader.WaitToReadAsync(waitToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Отмена остановки или сработавший отсчёт будят цикл в обоих случаях.
		}
		finally
		{
			_waitingOnTimer = false;
			linked?.Dispose();
			timer?.Dispose();
		}
	}

	private void Handle(SupervisorMessage message)
	{
		// After process-exit completion, device, stuck and attempt-end messages are all ignored.
		if (_completed)
		{
			return;
		}
		switch (message)
		{
			case SupervisorMessage.ProcessExited:
				RequestProcessExit();
				break;

			case SupervisorMessage.Device { Notification: var notification }:
				HandleDevice(notification);
				break;

			case SupervisorMessage.RecorderStopped { Generation: var generation, Error: var error }:
				// IsCurrent also needs a live attempt, so an end reported after that attempt was
				// disposed is dropped.
				if (IsCurrent(generation))
				{
					var reason = error is null
						? "Захват остановлен системой без ошибки."
						: $"Захват остановлен системой: {CaptureFailure.Describe(error)}.";
					RequestReopenAfterStop(reason);
				}
				break;

			case SupervisorMessage.SilenceRendererFailed { Generation: var generation, Error: var error }:
				if (IsCurrent(generation))
				{
					RequestReopenAfterStop($"Тихий рендер остановился: {CaptureFailure.Describe(error)}.");
				}
				break;

			case SupervisorMessage.StuckChanged { Change: var change }:
				HandleStuckChange(change);
				break;
		}
	}

	// Пока открытие ждёт выхода зависшего потока, событие реестра на том же
	// устройстве (или на канале, если устройство не известно) сбрасывает отсчёт
	// попыток и запускает повторное открытие с обычным дебаунсом.
	private void HandleStuckChange(StuckChange change)
	{
		// Registry events matter only after an open was refused for stuck threads.
		if (!_waitingOnStuck)
		{
			return;
		}

		// Either the same device as the refused open or, without a device id, any change on this
		// channel.
		var awaited = _stuckDeviceId is null
			? change.Channel == _options.Channel
			: RestartPolicy.SameDevice(_stuckDeviceId, change.DeviceId);
		if (!awaited)
		{
			return;
		}

		var kind = change.Kind == StuckChangeKind.Released
			? "Зависший поток предыдущей попытки завершился."
			: "Сторож отказался от зависшего потока.";
		LogStuckChange(_logger, _options.Channel, kind);
		// Resetting the pacer makes the reopen after a release start from the first backoff step
		// instead of a grown one.
		_pacer.Reset();
		RequestReopen(kind, _options.RestartDebounce);
	}

	private bool IsCurrent(int generation) => generation == _generation && _attempt is not null;

	// Задержка повтора зависит от того, сколько попытка проработала после открытия.
	private void RequestReopenAfterStop(string reason)
	{
		// How long the attempt ran since open; the pacer combines it with RestartDebounce to pick
		// the delay.
		var life = _timeProvider.GetElapsedTime(_openedAt);
		RequestReopen(reason, _pacer.DelayAfterUnexpectedStop(life, _options.RestartDebounce));
	}

	// Причина и момент первого события сохраняются до повторного открытия.
	private void RequestReopen(string reason, TimeSpan delay)
	{
		_reopenRequested = true;
		// ??= keeps the first reason and time when several triggers pile up before one reopen.
		_reason ??= reason;
		_triggerAt ??= _timeProvider.GetTimestamp();
		SetDue(delay);
	}

	private void SetDue(TimeSpan delay)
	{
		// Delay converted to timestamp ticks: 1.5 s at frequency 10,000,000 gives now +
		// 15,000,000.
		var target = _timeProvider.GetTimestamp() + (long)(delay.TotalSeconds * _timeProvider.TimestampFrequency);
		// Only an earlier deadline replaces the current one: a pending 60 s stuck wait followed by
		// a 1 s debounce request becomes due in 1 s, never the other way round.
		if (_dueAt is null || target < _dueAt)
		{
			_dueAt = target;
		}

		Volatile.Write(ref _pending, 1);
	}

	private async Task OnDueAsync(CancellationToken stop)
	{
		// Process exit wins over any pending reopen or check; CompleteOnProcessExitAsync clears
		// those flags.
		if (_processExitRequested)
		{
			await CompleteOnProcessExitAsync().ConfigureAwait(false);
			return;
		}
		// Flags are copied and cleared before any await, so a retry scheduled inside ReopenAsync,
		// such as ScheduleRetry after a failed open, sets a fresh due time instead of being wiped.
		var reopen = _reopenRequested;
		var check = _mismatchCheckRequested;
		_reopenRequested = false;
		_mismatchCheckRequested = false;
		_dueAt = null;
		Volatile.Write(ref _pending, 0);

		// Reopen comes first so the mismatch check sees the selector after any fallback to the
		// default device.
		if (reopen)
		{
			await ReopenAsync(stop).ConfigureAwait(false);
		}

		if (check)
		{
			await CheckMismatchAsync(stop).ConfigureAwait(false);
		}
	}

	private async Task ReopenAsync(CancellationToken stop)
	{
		var reason = _reason ?? "Повторная попытка открыть устройство.";
		var eventTimestamp = _triggerAt is long triggerAt ? triggerAt : _timeProvider.GetTimestamp();
		_reason = null;
		_triggerAt = null;

		// Only a live attempt gets a Reconnecting report and a dispose; after a failed open there
		// is nothing to close and OpenCycleAsync reports the new state.
		if (_attempt is not null)
		{
			var ticks = AudioTimestamp.From(eventTimestamp, _timeProvider.TimestampFrequency);
			Report(
				AudioSourceState.Reconnecting,
				_deviceName,
				$"{reason} [событие: t={ticks} (100 нс, шкала меток пакетов)]");
			// Disposing before opening keeps at most one attempt alive and retires its counters
			// before the next one starts.
			await DisposeAttemptAsync().ConfigureAwait(false);
		}

		await OpenCycleAsync(initial: false, stop).ConfigureAwait(false);
	}

	private async Task OpenCycleAsync(bool initial, CancellationToken cancellationToken)
	{
		// Once the target process has exited, no open is tried and the channel completes instead.
		if (_processWatch?.HasExited == true)
		{
			await CompleteOnProcessExitAsync().ConfigureAwait(false);
			return;
		}

		// The channel-limit check runs first; only when it returns null is the device actually
		// opened.
		var result = BlockedByChannelLimit() ?? await OpenWithFallbackAsync(cancellationToken).ConfigureAwait(false);

		// Recomputed on every open, so a successful or differently failed open stops reacting to
		// registry events.
		_waitingOnStuck = result.Status is OpenStatus.NotReleased or OpenStatus.Blocked or OpenStatus.GaveUp;
		_stuckDeviceId = _waitingOnStuck ? result.DeviceId : null;
		switch (result.Status)
		{
			case OpenStatus.Capturing:
				var attempt = result.Attempt!;
				using (_countersGate.EnterScope())
				{
					_attempt = attempt;
				}

				_deviceName = result.DeviceName;
				_openedAt = _timeProvider.GetTimestamp();
				// The first open from StartAsync is not a restart.
				if (!initial)
				{
					Interlocked.Increment(ref _restarts);
				}
				LogOpened(_logger, _options.Channel, result.DeviceName ?? "?", initial);
				Report(AudioSourceState.Capturing, result.DeviceName, result.Detail);
				// Activated only after _attempt, the name and the open time are set, so any stop
				// it triggers passes IsCurrent and is timed from this open.
				attempt.Activate();
				break;

			case OpenStatus.NoDevice:
				// Устройства нет: повтор по обычному отсчёту попыток.
				_deviceName = null;
				Report(AudioSourceState.NoDevice, null, result.Detail);
				ScheduleRetry();
				break;

			case OpenStatus.DeviceBusy:
				// Устройство занято: повтор по обычному отсчёту попыток.
				Report(AudioSourceState.DeviceBusy, result.DeviceName, result.Detail);
				ScheduleRetry();
				break;

			case OpenStatus.AccessDenied:
				// Доступ запрещён: состояние зависит от канала, повтор по обычному отсчёту попыток.
				_deviceName = null;
				// Microphone gets its own access-denied state, other channels report Failed.
				Report(_options.Channel == AudioChannelKind.Microphone ? AudioSourceState.MicrophoneAccessDenied : AudioSourceState.Failed, result.DeviceName, result.Detail);
				ScheduleRetry();
				break;

			case OpenStatus.Unsupported:
				// Формат не поддерживается: повтор не поможет и не назначается.
				Interlocked.Increment(ref _openFailures);
				Report(AudioSourceState.Failed, result.DeviceName, result.Detail);
				break;

			case OpenStatus.NotReleased:
			case OpenStatus.Blocked:
				// Потоки предыдущих попыток не завершились: повтор — по выходу
				// потока, событию устройств или через StuckRetryDelay.
				if (result.Status is OpenStatus.NotReleased)
				{
					Interlocked.Increment(ref _openFailures);
				}

				_deviceName = null;
				Report(AudioSourceState.Failed, result.DeviceName, result.Detail);
				LogStuck(_logger, _options.Channel, StuckRetryDelay);
				_reopenRequested = true;
				// Since SetDue keeps the earliest deadline, a release handled by HandleStuckChange
				// with the shorter debounce replaces this one-minute wait.
				SetDue(StuckRetryDelay);
				break;

			case OpenStatus.GaveUp:
				// Сторож отказался от зависших потоков: отсчёт повтора не назначается.
				_deviceName = null;
				Report(AudioSourceState.Failed, result.DeviceName, result.Detail);
				LogGaveUp(_logger, _options.Channel, result.DeviceName ?? "?");
				break;

			// Covers Failed from OpenOnceAsync's catch and any other status: report Reconnecting
			// and retry with backoff.
			default:
				Report(AudioSourceState.Reconnecting, result.DeviceName, result.Detail);
				ScheduleRetry();
				break;
		}
	}

	// Новое открытие не запускается, пока число незавершённых потоков канала
	// достигает предела реестра.
	private OpenResult? BlockedByChannelLimit()
	{
		var registry = _diagnostics.Registry;
		var state = registry.GetChannelState(_options.Channel);
		// With a limit of 2: one thread lets the open proceed; two threads with one given up gives
		// Blocked; two threads with both given up gives GaveUp.
		if (state.Threads < registry.ChannelLimit)
		{
			return null;
		}

		// Сторож отказался ещё не от всех потоков: ожидание может закончиться их выходом.
		if (state.GaveUp < state.Threads)
		{
			return new OpenResult(
				OpenStatus.Blocked,
				null,
				$"Новый захват не запускается: не завершились потоки предыдущих попыток канала ({state.Threads}, предел {registry.ChannelLimit}), " +
				"вероятно, завис драйвер устройства. Повтор — по событию устройств или через минуту.",
				null,
				null);
		}

		return new OpenResult(
			OpenStatus.GaveUp,
			null,
			$"Захват канала не запускается: потоки предыдущих попыток не завершились и сторож отказался от них ({state.Threads}, " +
			$"предел {registry.ChannelLimit}), драйвер устройства завис. Переподключите устройство или перезапустите приложение.",
			null,
			null);
	}

	private async Task<OpenResult> OpenWithFallbackAsync(CancellationToken cancellationToken)
	{
		var result = await OpenOnceAsync(_selector, cancellationToken).ConfigureAwait(false);
		// Only NoDevice on a non-default selector triggers the fallback; the default selector is
		// then tried once more in the same cycle.
		if (result.Status is OpenStatus.NoDevice && !RestartPolicy.IsDefaultSelector(_selector))
		{
			// Выбранное устройство исчезло: захват переходит на устройство по умолчанию.
			var missing = _selector.ToString();
			Volatile.Write(ref _selector, RestartPolicy.DefaultSelectorFor(_options.Channel));
			Warn(
				PipelineWarningCode.DeviceFallback,
				$"Выбранное устройство «{missing}» недоступно: захват переходит на устройство по умолчанию ({_selector}).");
			result = await OpenOnceAsync(_selector, cancellationToken).ConfigureAwait(false);
		}

		return result;
	}

	private async Task<OpenResult> OpenOnceAsync(DeviceSelector selector, CancellationToken cancellationToken)
	{
		// Each open, including the fallback open, gets its own generation for its callbacks.
		var generation = Interlocked.Increment(ref _generation);

		// Колбэки помечены поколением попытки: сообщения устаревшей попытки
		// цикл отбрасывает.
		Action<Exception?> onSessionEnded = error => Enqueue(new SupervisorMessage.RecorderStopped(generation, error));
		Action<Exception?> onPlaybackEnded = error => Enqueue(new SupervisorMessage.SilenceRendererFailed(generation, error));
		var request = new OpenRequest(selector, onSessionEnded, onPlaybackEnded);
		try
		{
			return await _opener.OpenAsync(request, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown so a stop during open reaches the loop's cancellation
			// filter.
			throw;
		}
		catch (Exception exception)
		{
			// Неожиданное исключение открытия становится результатом Failed:
			// цикл назначит повтор.
			LogOpenFaulted(_logger, _options.Channel, exception);
			// Failed falls to the default case of OpenCycleAsync, which reports Reconnecting and
			// schedules a backoff retry.
			return new OpenResult(
				OpenStatus.Failed,
				null,
				CaptureFailure.Describe(exception),
				null,
				null);
		}
	}

	private void ScheduleRetry()
	{
		// Every backoff retry is counted as an open failure.
		Interlocked.Increment(ref _openFailures);
		var delay = _pacer.NextOpenRetry();
		LogRetry(_logger, _options.Channel, delay);
		_reopenRequested = true;
		SetDue(delay);
	}

	private async Task DisposeAttemptAsync()
	{
		ICaptureAttempt? attempt;
		// The reference is taken under the lock but disposed outside it, so Counters readers are
		// not held during a slow dispose and still see this attempt as current until it is
		// retired.
		using (_countersGate.EnterScope())
		{
			attempt = _attempt;
		}

		if (attempt is null)
		{
			return;
		}

		try
		{
			await attempt.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			LogDisposeFailed(_logger, _options.Channel, exception);
		}
		finally
		{
			// Счётчики попытки переносятся в итог закрытых и после ошибки освобождения.
			using (_countersGate.EnterScope())
			{
				// Moved in the same locked step that clears _attempt, so the total does not drop
				// or double during the swap.
				_retiredCounters += attempt.Counters;
				_attempt = null;
			}
		}
	}

	// Сравнивает выбранное устройство с устройством по умолчанию и предупреждает
	// один раз на каждое новое расхождение.
	private async Task CheckMismatchAsync(CancellationToken cancellationToken)
	{
		// Для захвата звука процесса и после завершения проверка не нужна.
		if (_options.ProcessId.HasValue || _completed)
		{
			return;
		}

		try
		{
			var devices = await _directory.GetActiveDevicesAsync(cancellationToken).ConfigureAwait(false);
			if (DefaultDeviceMismatch.Evaluate(devices, _options.Channel, _selector) is not { } mismatch)
			{
				// No mismatch now, so the next one is treated as new.
				_lastMismatchKey = null;
				return;
			}

			var (diagnosis, key) = mismatch;
			// The same mismatch key is warned about once, not on every check.
			if (key != _lastMismatchKey)
			{
				_lastMismatchKey = key;
				Warn(PipelineWarningCode.DefaultDeviceMismatch, diagnosis);
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation still propagates so stop can end StartAsync or the loop.
			throw;
		}
		catch (Exception exception)
		{
			// Сбой проверки только записывается в журнал.
			LogMismatchFailed(_logger, _options.Channel, exception);
		}
	}

	// Одинаковое состояние повторно не сообщается.
	private void Report(AudioSourceState state, string? deviceName, string? detail)
	{
		var status = new AudioSourceStatus(state, deviceName, detail);
		// _lastStatus is updated before the sink call, so a sink that throws is not sent the same
		// status again.
		if (status == _lastStatus)
		{
			return;
		}

		_lastStatus = status;

		try
		{
			_sink.ReportStatus(status);
		}
		catch (Exception)
		{
			_diagnostics.CountHandlerError();
		}
	}

	private void Warn(PipelineWarningCode code, string message)
	{
		try
		{
			// Sink exceptions are only counted so a warning never breaks open or recovery.
			_sink.ReportWarning(code, message);
		}
		catch (Exception)
		{
			_diagnostics.CountHandlerError();
		}
	}

	[LoggerMessage(Level = LogLevel.Information, Message = "Супервизор {Channel}: захват на «{Device}» (первое открытие: {Initial})")]
	private static partial void LogOpened(ILogger logger, AudioChannelKind channel, string device, bool initial);

	[LoggerMessage(Level = LogLevel.Information, Message = "Супервизор {Channel}: перезапуск по уведомлению устройств — {Reason}")]
	private static partial void LogTrigger(ILogger logger, AudioChannelKind channel, string reason);

	[LoggerMessage(Level = LogLevel.Information, Message = "Супервизор {Channel}: повторная попытка через {Delay}")]
	private static partial void LogRetry(ILogger logger, AudioChannelKind channel, TimeSpan delay);

	[LoggerMessage(Level = LogLevel.Error, Message = "Супервизор {Channel}: необработанная ошибка в цикле, повтор")]
	private static partial void LogLoopFault(ILogger logger, AudioChannelKind channel, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Супервизор {Channel}: открытие завершилось исключением")]
	private static partial void LogOpenFaulted(ILogger logger, AudioChannelKind channel, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Супервизор {Channel}: ошибка при освобождении захвата")]
	private static partial void LogDisposeFailed(ILogger logger, AudioChannelKind channel, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Супервизор {Channel}: не удалось проверить устройства по умолчанию")]
	private static partial void LogMismatchFailed(ILogger logger, AudioChannelKind channel, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Супервизор {Channel}: поток захвата не завершился, повтор не раньше чем через {Delay} или по событию устройств")]
	private static partial void LogStuck(ILogger logger, AudioChannelKind channel, TimeSpan delay);

	[LoggerMessage(Level = LogLevel.Information, Message = "Супервизор {Channel}: {Reason} Повторное открытие")]
	private static partial void LogStuckChange(ILogger logger, AudioChannelKind channel, string reason);

	[LoggerMessage(Level = LogLevel.Error, Message = "Супервизор {Channel}: устройство «{Device}» заблокировано, сторож сдался; опрос прекращён до выхода потока или перезапуска приложения")]
	private static partial void LogGaveUp(ILogger logger, AudioChannelKind channel, string device);

	[LoggerMessage(Level = LogLevel.Information, Message = "Супервизор {Channel}: целевой процесс ({Process}) завершился, канал остановлен")]
	private static partial void LogProcessExited(ILogger logger, AudioChannelKind channel, string process);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Супервизор {Channel}: наблюдение за процессом не удалось, завершение процесса не будет замечено")]
	private static partial void LogProcessWatchFailed(ILogger logger, AudioChannelKind channel, Exception exception);

	private void StartProcessWatch()
	{
		if (_processWatch is null || _completed)
		{
			return;
		}
		// The wait runs on its own pool task and only talks to the loop through the queue.
		_watchTask = Task.Run(WatchProcessAsync);
	}

	private async Task WatchProcessAsync()
	{
		try
		{
			await _processWatch!.WaitForExitAsync(_stop.Token).ConfigureAwait(false);
			// Process exit becomes a queue message so completion runs on the loop like all other
			// state changes.
			Enqueue(new SupervisorMessage.ProcessExited());
		}
		catch (OperationCanceledException)
		{
			// Остановка: завершение процесса больше не важно.
		}
		catch (Exception exception)
		{
			try
			{
				_diagnostics.CountHandlerError();
				LogProcessWatchFailed(_logger, _options.Channel, exception);
			}
			catch (Exception)
			{
			}
		}
	}

	private void RequestProcessExit()
	{
		_processExitRequested = true;
		// A zero delay makes the loop run OnDueAsync on its next pass, where _processExitRequested
		// takes precedence.
		SetDue(TimeSpan.Zero);
	}

	// Целевой процесс завершился: повтор бессмыслен, канал закрывается окончательно.
	private async Task CompleteOnProcessExitAsync()
	{
		_processExitRequested = false;
		// With all work cleared and _completed set, the loop idles in WaitForMessageAsync until
		// StopAsync.
		_completed = true;
		_reopenRequested = false;
		_mismatchCheckRequested = false;
		_reason = null;
		_triggerAt = null;
		_dueAt = null;
		Volatile.Write(ref _pending, 0);

		await DisposeAttemptAsync().ConfigureAwait(false);
		var processName = _options.ProcessId is uint pid ? $"PID {pid}" : "?";
		Warn(
			PipelineWarningCode.ProcessLoopbackTargetExited,
			$"Целевой процесс ({processName}) завершился: звук процесса больше не захватывается, канал остановлен.");

		// _deviceName still holds the last device name, so the final status names the device that
		// was capturing.
		Report(AudioSourceState.ProcessExited, _deviceName, "Целевой процесс завершился.");
		try
		{
			// Completed is reported after the warning and the ProcessExited status.
			_sink.ReportCompleted(null);
		}
		catch (Exception)
		{
			_diagnostics.CountHandlerError();
		}

		try
		{
			LogProcessExited(_logger, _options.Channel, processName);
		}
		catch (Exception)
		{
		}
	}

	private async Task StopProcessWatchAsync()
	{
		var watch = _watchTask;
		if (watch is not null)
		{
			// Awaited after _stop was cancelled, so WaitForExitAsync has ended or is ending; the
			// watch is disposed only after that.
			await watch.ConfigureAwait(false);
		}

		try
		{
			_processWatch?.Dispose();
		}
		catch (Exception exception)
		{
			LogDisposeFailed(_logger, _options.Channel, exception);
		}
	}
}
