/*
 * Opens one audio capture attempt and later stops it, either on a device endpoint or on a
 * process's audio loopback, trying a ladder of requested formats. OpenAsync reaches
 * OpenDeviceAsync or OpenProcessAsync. Each checks the stuck-device gate, then passes a
 * RungContext to OpenRecorderAsync, which runs TryRungAsync once per rung, with or without echo
 * cancellation. A rung that works builds the recorder within the start timeout, attaches
 * RecorderEvents, starts it, confirms capture, and wraps everything in a CaptureAttempt that takes
 * over the CaptureResources. Closing and abandoning share StopAndDisposeRecorderAsync: when the
 * capture thread or disposal overruns its timeout, the devices are deferred and background tasks
 * finish the work, release the devices and undo the CaptureDiagnostics counts. Logging goes
 * through TryLog, so a logger failure never interrupts opening, stopping or release.
 */
using System.Diagnostics.CodeAnalysis;
using torraVik.Core.Audio;
using torraVik.Core.Audio.Capture;
using torraVik.Core.Transcription;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace torraVik.Windows.Audio;

/// <summary>
/// Одна попытка захвата: лестница форматов и процесс-лупбэк. Сбой рекордера
/// вне обратного вызова (не запустился, вышел с ошибкой) уходит
/// через <see cref="CaptureAttemptContext.OnUnexpectedStop"/>.
/// </summary>
internal sealed partial class CaptureAttempt : ICaptureAttempt
{
    /// <summary>Пауза между проверками состояния рекордера при остановке.</summary>
    private static readonly TimeSpan PollInterval = RecorderStateWaiter.DefaultPollInterval;
    /// <summary>
    /// Bounds how long EnsureStartedAsync waits for the stop event's error after the recorder left
    /// Starting without reaching Capturing; once it expires, the start is reported as a stop with
    /// no error.
    /// </summary>
    private static readonly TimeSpan StopEventTimeout = TimeSpan.FromSeconds(1);

    private readonly ILogger _logger;

    // Owns the device handles; a background guard keeps a reference to it
    // when the recorder could not be released in time.
    private readonly CaptureResources _resources;
    /// <summary>
    /// Derived from BufferMilliseconds by RecorderTimeouts.For while opening, and reused by
    /// DisposeAsync so closing uses the same stop, release and guard limits as opening.
    /// </summary>
    private readonly RecorderTimeouts _timeouts;
    /// <summary>
    /// Already started and confirmed as capturing when the constructor runs; it is stopped only
    /// through StopAndDisposeRecorderAsync in DisposeAsync.
    /// </summary>
    private readonly WasapiRecorder _recorder;
    /// <summary>
    /// Supplies the pipeline behind Format and Counters, and the StopSignal task that the stop
    /// sequence waits on.
    /// </summary>
    private readonly RecorderEvents _events;
    private readonly CaptureDiagnostics _diagnostics;
    /// <summary>
    /// 0 while open and 1 once disposal has begun; Interlocked.Exchange in DisposeAsync lets only
    /// the first call run the stop sequence.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Only TryRungAsync calls this, after StartRecording and EnsureStartedAsync have succeeded, so
    /// every instance holds a running recorder and owns the resources passed in.
    /// </summary>
    private CaptureAttempt(
        ILogger logger,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        WasapiRecorder recorder,
        RecorderEvents events,
        CaptureDiagnostics diagnostics,
        CaptureFormatRung rung,
        string deviceId,
        bool echoCancellationActive,
        string? echoCancellationReferenceId)
    {
        DeviceId = deviceId;
        EchoCancellationActive = echoCancellationActive;
        EchoCancellationReferenceId = echoCancellationReferenceId;
        _logger = logger;
        _resources = resources;
        _timeouts = timeouts;
        _recorder = recorder;
        _events = events;
        _diagnostics = diagnostics;
        Rung = rung;
    }

    /// <summary>
    /// The ladder rung that produced the running recorder, for example DeviceSilent when the
    /// device's own format was accepted.
    /// </summary>
    public CaptureFormatRung Rung { get; }

    /// <inheritdoc />
    public string DeviceId { get; }

    /// <inheritdoc />
    public bool EchoCancellationActive { get; }

    /// <inheritdoc />
    public string? EchoCancellationReferenceId { get; }

    /// <inheritdoc />
    public CaptureFormat Format => _events.Pipeline.Format;

    /// <inheritdoc />
    public CapturePacketCounters Counters => _events.Pipeline.Counters;

    /// <inheritdoc />
    public void Activate() => _events.Activate();

    /// <summary>
    /// Открывает захват: устройство из перечня активных устройств или
    /// звук процесса, если в настройках задан его идентификатор. Отмена
    /// пробрасывается, прочие сбои возвращаются исходом открытия.
    /// </summary>
    public static Task<OpenResult> OpenAsync(CaptureAttemptContext context, CancellationToken cancellationToken) =>
        NoSynchronizationContext.RunAsync(() => OpenCoreAsync(context, cancellationToken));

    /// <summary>
    /// Creates the resources and passes them to the device or process path. The finally block
    /// releases them unless the result carries an attempt, which then owns them. A NoDevice,
    /// blocked, failed or cancelled open therefore leaves nothing open.
    /// </summary>
    private static async Task<OpenResult> OpenCoreAsync(
        CaptureAttemptContext context,
        CancellationToken cancellationToken)
    {
        // Starts empty; OpenDeviceAsync fills in Enumerator, Device, Silence and AecReference as
        // it opens each one, so the finally block releases whatever was opened before a failure.
        var resources = new CaptureResources(context.Logger);
        ICaptureAttempt? attempt = null;
        try
        {
            // A configured process id always selects process loopback, whatever Device or Channel
            // say.
            OpenResult result = context.Options.ProcessId is { } processId
                ? await OpenProcessAsync(context, resources, processId, cancellationToken).ConfigureAwait(false)
                : await OpenDeviceAsync(context, resources, cancellationToken).ConfigureAwait(false);
            // This assignment is the ownership handoff: a non-null attempt means
            // CaptureAttempt.DisposeAsync releases the resources from now on.
            attempt = result.Attempt;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller rather than being turned into a status; the finally
            // block still releases the resources, because attempt is null.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes an OpenResult with no friendly name: its status comes
            // from CaptureFailure.Classify through StatusFor, so DeviceInUse gives DeviceBusy and
            // an unknown kind gives Failed.
            LogOpenFailed(context.Logger, context.Options.Channel, ex);
            return new OpenResult(
                StatusFor(CaptureFailure.Classify(ex)),
                null,
                CaptureFailure.Describe(ex));
        }
        finally
        {
            if (attempt is null)
            {
                await resources.ReleaseAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task<OpenResult> OpenDeviceAsync(
        CaptureAttemptContext context,
        CaptureResources resources,
        CancellationToken cancellationToken)
    {
        WasapiCaptureOptions options = context.Options;
        // The Loopback channel records what a render endpoint plays; every other channel records
        // from a capture endpoint.
        bool renderFlow = options.Channel == AudioChannelKind.Loopback;
        AudioDeviceFlow flow = renderFlow ? AudioDeviceFlow.Render : AudioDeviceFlow.Capture;
        // With no device set, loopback follows the default console render device and the
        // microphone follows the default communications capture device.
        DeviceSelector selector = options.Device
            ?? (renderFlow ? DeviceSelector.DefaultConsole : DeviceSelector.DefaultCommunications);

        // The enumerator belongs to the attempt resources and is released with them.
        var enumerator = resources.Enumerator = new MMDeviceEnumerator();
        // One active-device list serves both picking the endpoint and opening the
        // echo-cancellation reference.
        IReadOnlyList<AudioDeviceInfo> devices = AudioDeviceCatalog.GetActiveDevices(enumerator);
        AudioDeviceInfo? picked = DevicePicker.Pick(devices, selector, flow);
        // No matching active endpoint ends the open with NoDevice; the enumerator is released by
        // OpenCoreAsync's finally block.
        if (picked is null)
        {
            LogDeviceNotFound(context.Logger, options.Channel, selector.ToString()!);
            return new OpenResult(
                OpenStatus.NoDevice,
                null,
                $"Устройство «{selector}» не найдено среди активных ({DescribeFlow(flow)}).");
        }

        // Эндпоинт с зависшим потоком захвата повторно не открывается
        OpenResult? blocked = StuckDeviceGate.Check(
            context.Diagnostics.Registry, picked.Id, picked.FriendlyName);
        // An endpoint with a capture thread still hanging from an earlier attempt gets the gate's
        // result unchanged, and no device handle is opened for it.
        if (blocked is not null)
        {
            LogDeviceBlocked(context.Logger, options.Channel, picked.FriendlyName, blocked.Status);
            return blocked;
        }

        // Stored in the resources before the cancellation check, so a cancellation here still
        // releases the device through OpenCoreAsync.
        MMDevice device = resources.Device = enumerator.GetDevice(picked.Id);
        cancellationToken.ThrowIfCancellationRequested();

        // Render loopback may deliver no packets in silence; a silent renderer
        // keeps the output endpoint running.
        if (renderFlow && options.SilenceRenderer)
        {
            // Returns null when the renderer fails to start; capture goes on without it and the
            // warning has already been reported.
            resources.Silence = TryStartSilenceRenderer(context, device, picked.Id);
        }

        // Эхоподавление — только при поддержке ОС: опорное устройство
        // вывода открывается до ступеней лестницы.
        string? referenceId = null;
        // The reference is opened only when the option is on and the OS supports it. Item1 goes
        // into the resources so it is released with them. Item2 is the id; if it is null,
        // EchoCancellationFallback is told that no reference was opened.
        if (options.EchoCancellation && EchoCancellationPolicy.IsOsSupported())
        {
            ValueTuple<MMDevice?, string?> reference = TryOpenAecReference(context, enumerator, devices);
            resources.AecReference = reference.Item1;
            referenceId = reference.Item2;
        }

        // The timeouts are derived once here from BufferMilliseconds and shared by every rung of
        // this open.
        return await OpenRecorderAsync(
                new RungContext(
                    context, resources, device, resources.AecReference, referenceId,
                    picked, RecorderTimeouts.For(options.BufferMilliseconds)),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<OpenResult> OpenProcessAsync(
        CaptureAttemptContext context,
        CaptureResources resources,
        uint processId,
        CancellationToken cancellationToken)
    {
        // Процесс-лупбэк: устройства нет, учёт зависаний ведётся по
        // идентификатору, построенному из PID.
        var target = new AudioDeviceInfo(
            ProcessDeviceId(processId),
            $"процесс PID {processId}",
            AudioDeviceFlow.Render,
            false,
            false);
        // There is no endpoint, so the gate is keyed by the synthetic id from ProcessDeviceId; PID
        // 4242 gives "process:4242".
        OpenResult? blocked = StuckDeviceGate.Check(
            context.Diagnostics.Registry, target.Id, target.FriendlyName);
        if (blocked is not null)
        {
            LogDeviceBlocked(context.Logger, context.Options.Channel, target.FriendlyName, blocked.Status);
            return blocked;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Device, reference and reference id are all null. CreateBuilder returns from its process
        // branch before any device or echo-cancellation setting is applied, so these nulls are
        // never read.
        return await OpenRecorderAsync(
                new RungContext(
                    context, resources, null, null, null,
                    target, RecorderTimeouts.For(context.Options.BufferMilliseconds)),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Идентификатор процесса-лупбэка для учёта зависших устройств.
    /// </summary>
    internal static string ProcessDeviceId(uint processId) => $"process:{processId}";

    /// <summary>
    /// Вид сбоя захвата — в исход открытия.
    /// </summary>
    internal static OpenStatus StatusFor(CaptureFailureKind kind) => kind switch
    {
        CaptureFailureKind.DeviceInUse => OpenStatus.DeviceBusy,
        CaptureFailureKind.AccessDenied => OpenStatus.AccessDenied,
        _ => OpenStatus.Failed,
    };

    /// <summary>
    /// Пояснение к исходу, когда рекордер не освобождён.
    /// </summary>
    internal static string DescribeNotReleased(RecorderRelease release, RecorderTimeouts timeouts) => release switch
    {
        RecorderRelease.GuardRunning => "Поток захвата не завершился, остановка продолжается в фоне.",
        RecorderRelease.DisposeTimedOut =>
            $"Поток захвата остановлен, но рекордер не освободился за " +
            $"{timeouts.Release.TotalSeconds:0.#} с: устройства освободятся, когда он освободится.",
        _ => string.Empty,
    };

    /// <summary>
    /// Тихий рендер-поток на устройстве вывода (обоснование —
    /// <see cref="SilenceRenderer"/>). Не удалось — захват без него:
    /// пропуски заполняются тишиной в конвейере.
    /// </summary>
    private static SilenceRenderer? TryStartSilenceRenderer(
        CaptureAttemptContext context, MMDevice renderDevice, string deviceId)
    {
        // Any failure to start the renderer is contained here and does not fail the open.
        try
        {
            // The guard limit comes from the same BufferMilliseconds as the recorder's timeouts.
            return SilenceRenderer.Start(
                renderDevice, deviceId, context.OnSilenceRendererFailed,
                context.Diagnostics, context.Logger,
                RecorderTimeouts.For(context.Options.BufferMilliseconds).GuardLimit);
        }
        catch (Exception ex)
        {
            // The failure is logged and reported to the sink as SilenceRendererUnavailable, with
            // the exception's description in the text.
            LogSilenceRendererFailed(context.Logger, ex);
            context.Sink.ReportWarning(
                PipelineWarningCode.SilenceRendererUnavailable,
                $"Тихий рендер не запущен ({CaptureFailure.Describe(ex)}): " +
                "пакеты loopback могут не приходить в тишине, пропуски заполнятся тишиной.");
            return null;
        }
    }

    /// <summary>
    /// Used only in the NoDevice message, to say whether output or capture endpoints were searched.
    /// </summary>
    private static string DescribeFlow(AudioDeviceFlow flow) => flow == AudioDeviceFlow.Render
        ? "устройства вывода"
        : "устройства захвата";

    /// <summary>
    /// Пробует ступени лестницы по порядку: отказ формата переходит к
    /// следующей ступени, иной сбой завершает открытие. Принятый рекордер
    /// запускается и проверяется до отдачи вызывающему.
    /// </summary>
    private static async Task<OpenResult> OpenRecorderAsync(RungContext rc, CancellationToken cancellationToken)
    {
        CaptureAttemptContext context = rc.Context;
        // Decided once for the whole ladder, from the option and OS support, so every rung gets
        // the same echo-cancellation state.
        EchoCancellationState aec = EchoCancellationPolicy.Decide(
            context.Options.EchoCancellation,
            EchoCancellationPolicy.IsOsSupported());
        // Keeps the last format rejection, so the final message explains why the last rung failed.
        Exception? lastError = null;
        // Rungs are tried in ladder order. Only a FormatRejected failure with the recorder
        // released moves on to the next rung.
        foreach (CaptureFormatRung rung in CaptureFormatLadder.Rungs)
        {
            // Checked between rungs, so a cancellation does not start a new recorder.
            cancellationToken.ThrowIfCancellationRequested();
            // The fallback passes TryRungAsync a flag saying whether to enable echo cancellation.
            // A failed try with it is logged through LogAecAttemptFailed, and the last argument
            // says whether a reference endpoint was opened.
            RungOutcome outcome = await EchoCancellationFallback.RunAsync(
                aec,
                withAec => TryRungAsync(rc, rung, withAec, cancellationToken),
                error => TryLog(() => LogAecAttemptFailed(context.Logger, rung, error)),
                rc.AecReferenceId is not null).ConfigureAwait(false);
            // A result (Capturing, Unsupported or NotReleased) ends the ladder at once, so an
            // unsupported mix format is not retried on later rungs.
            if (outcome.Result is { } result)
            {
                // захват идёт без эхоподавления — предупредить пользователя
                if (result.Status == OpenStatus.Capturing && aec.UnavailableReason is { } reason)
                {
                    ReportEchoCancellationUnavailable(context, reason);
                }

                return result;
            }

            // With no result, the outcome always carries the error, which is classified for both
            // the log and the decision below.
            Exception ex = lastError = outcome.Error!;
            CaptureFailureKind kind = CaptureFailure.Classify(ex);
            LogRungFailed(context.Logger, context.Options.Channel, rung, kind, ex);
            // GuardRunning or DisposeTimedOut means a recorder still holds the endpoint, so the
            // open stops with NotReleased and reports the endpoint id in DeviceId.
            if (outcome.Release != RecorderRelease.Released)
            {
                // Рекордер не освобождён — следующие ступени на этом
                // устройстве не пробуются.
                return new OpenResult(
                    OpenStatus.NotReleased,
                    rc.Info.FriendlyName,
                    CaptureFailure.Describe(ex) + " " + DescribeNotReleased(outcome.Release, rc.Timeouts),
                    DeviceId: rc.Info.Id);
            }

            // Any kind other than FormatRejected ends the ladder; for example, DeviceInUse returns
            // DeviceBusy with the rung's description.
            if (kind != CaptureFailureKind.FormatRejected)
            {
                return new OpenResult(StatusFor(kind), rc.Info.FriendlyName, CaptureFailure.Describe(ex));
            }
        }

        // Reached only after every rung rejected its format; lastError is null only when the
        // ladder yields no rungs.
        string details = lastError is null ? "причина неизвестна" : CaptureFailure.Describe(lastError);
        return new OpenResult(
            OpenStatus.Failed,
            rc.Info.FriendlyName,
            "WASAPI не принял ни один формат (float32 16 кГц, PCM16 16 кГц, формат микшера): " + details);
    }

    /// <summary>
    /// Журнал и предупреждение — наблюдатели: их сбой не прерывает открытие.
    /// </summary>
    internal static void ReportEchoCancellationUnavailable(CaptureAttemptContext context, string reason)
    {
        // Logging and the sink warning are guarded separately, so a failed log still lets the
        // warning go out.
        TryLog(() => LogAecUnavailable(context.Logger, reason));
        try
        {
            // An exception from the sink is counted as a handler error and does not reach the open
            // path.
            context.Sink.ReportWarning(
                PipelineWarningCode.EchoCancellationUnavailable,
                EchoCancellationPolicy.UnavailableMessage(reason));
        }
        catch (Exception)
        {
            context.Diagnostics.CountHandlerError();
        }
    }

    /// <summary>
    /// Одна ступень лестницы: сборка рекордера, проверка формата, запуск.
    /// Сбой освобождает рекордер и возвращается исходом ступени.
    /// </summary>
    private static async Task<RungOutcome> TryRungAsync(
        RungContext rc,
        CaptureFormatRung rung,
        bool withAec,
        CancellationToken cancellationToken)
    {
        // Kept outside the try so both catch blocks can abandon whatever was built before the
        // failure.
        WasapiRecorder? recorder = null;
        RecorderEvents? events = null;
        // Tells AbandonAsync whether to wait on the stop signal. Before StartRecording there is no
        // capture thread to wait for.
        var captureStarted = false;

        try
        {
            // The reference endpoint is passed only when withAec is set. Requested(rung) may be
            // null; the device branch then requests no format, and the process branch falls back
            // to ProcessLoopbackMixFormat.
            recorder = await BuildRecorderAsync(
                    CreateBuilder(
                        rc.Context.Options,
                        rc.Device,
                        withAec ? rc.AecReference : null,
                        withAec,
                        CaptureFormatLadder.Requested(rung)).BuildAsync,
                    rc,
                    cancellationToken)
                .ConfigureAwait(false);

            // The recorder's actual format can differ from the requested one; anything the core
            // cannot parse as float32 or PCM16 is rejected here, before any handler is attached.
            if (!TryDescribe(recorder.WaveFormat, out CaptureFormat captureFormat))
            {
                string offered = $"{recorder.WaveFormat.Encoding} {recorder.WaveFormat.BitsPerSample} бит, " +
                    $"{recorder.WaveFormat.SampleRate} Гц, {recorder.WaveFormat.Channels} кан.";
                LogUnsupportedMixFormat(rc.Context.Logger, rc.Context.Options.Channel, offered);
                // With no events and captureStarted false, the stop wait is skipped and the
                // recorder goes straight to disposal.
                RecorderRelease release0 = await AbandonAsync(
                    rc.Context, rc.Resources, rc.Timeouts, recorder, null, false, rc.Info.Id)
                    .ConfigureAwait(false);
                string unsupported0 = $"Формат устройства не поддерживается (нужен float32 или PCM16, получено: {offered}).";
                // If disposal overran, the outcome is NotReleased instead of Unsupported, so the
                // caller knows the endpoint is still held.
                return RungOutcome.Done(
                    release0 == RecorderRelease.Released
                        ? new OpenResult(
                            OpenStatus.Unsupported,
                            rc.Info.FriendlyName,
                            unsupported0)
                        : new OpenResult(
                            OpenStatus.NotReleased,
                            rc.Info.FriendlyName,
                            unsupported0 + " " + DescribeNotReleased(release0, rc.Timeouts),
                            DeviceId: rc.Info.Id));
            }

            // A new pipeline is built for each rung in the confirmed format, so packets are
            // interpreted in the format the recorder really delivers.
            events = new RecorderEvents(
                new CapturePacketPipeline(rc.Context.Sink, captureFormat),
                rc.Context.OnUnexpectedStop,
                rc.Context.Diagnostics);
            // Attached before StartRecording, so the first packets and a stop right after start
            // reach the events and EnsureStartedAsync can read the stop error.
            recorder.DataAvailable += events.OnData;
            recorder.RecordingStopped += events.OnStopped;

            recorder.StartRecording();
            // Set right after StartRecording, so a later failure makes AbandonAsync wait on the
            // stop signal for the running thread.
            captureStarted = true;
            // Throws on a start timeout, an immediate stop or a cancellation; each path goes to
            // the catch blocks, which abandon the recorder.
            await EnsureStartedAsync(recorder, events, rc.Timeouts, cancellationToken).ConfigureAwait(false);

            // From here the attempt owns rc.Resources, and OpenCoreAsync's finally block skips
            // releasing them.
            var attempt = new CaptureAttempt(
                rc.Context.Logger,
                rc.Resources,
                rc.Timeouts,
                recorder,
                events,
                rc.Context.Diagnostics,
                rung,
                rc.Info.Id,
                withAec,
                withAec ? rc.AecReferenceId : null);
            // The recorder's own friendly name is preferred; the catalogue name is used when the
            // recorder reports none.
            string displayName = recorder.DeviceFriendlyName ?? rc.Info.FriendlyName;
            LogRecorderStarted(rc.Context.Logger, rc.Context.Options.Channel, displayName, rung,
                withAec ? captureFormat.Describe() + ", AEC" : captureFormat.Describe());
            // The resampling warning applies only to the device-format rung at a non-canonical
            // rate, for example a 48 kHz mixer format.
            if (rung == CaptureFormatRung.DeviceSilent && !captureFormat.IsCanonicalRate)
            {
                rc.Context.Sink.ReportWarning(
                    PipelineWarningCode.FormatConversionFallback,
                    $"WASAPI не дал 16 кГц моно: захват в формате {captureFormat.Describe()}, ресемплинг в конвейере.");
            }
            return RungOutcome.Done(new OpenResult(OpenStatus.Capturing, displayName, DescribeFormat(rung, captureFormat, withAec), attempt));
        }
        catch (OperationCanceledException)
        {
            // A cancelled rung still stops and disposes its recorder before the cancellation
            // reaches the caller.
            await AbandonAsync(rc.Context, rc.Resources, rc.Timeouts, recorder, events, captureStarted, rc.Info.Id)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure disposes the recorder first, so the outcome can say whether the
            // endpoint was released.
            RecorderRelease release = await AbandonAsync(
                rc.Context, rc.Resources, rc.Timeouts, recorder, events, captureStarted, rc.Info.Id)
                .ConfigureAwait(false);
            // After an activation timeout the recorder is null, so AbandonAsync returns Released.
            // Replacing that with GuardRunning makes OpenRecorderAsync return NotReleased instead
            // of trying another rung on an endpoint whose activation is still pending.
            return RungOutcome.Failed(
                ex,
                ex is RecorderActivationTimeoutException ? RecorderRelease.GuardRunning : release);
        }
    }

    /// <summary>
    /// Активация может зависнуть в драйвере устройства: ожидание ограничено
    /// таймаутом запуска, а рекордер, собранный после истечения ожидания или
    /// отмены, подбирается и освобождается в фоне.
    /// </summary>
    internal static async Task<WasapiRecorder> BuildRecorderAsync(
        Func<Task<WasapiRecorder>> start, RungContext rc, CancellationToken cancellationToken)
    {
        // The build task is started once and keeps running after this method stops waiting for it.
        Task<WasapiRecorder> build = start();
        try
        {
            // WaitAsync only stops waiting after the Start timeout or a cancellation; it does not
            // stop the build itself.
            return await build.WaitAsync(rc.Timeouts.Start, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // In both cases the pending build is handed to a background task that disposes it when
            // it completes.
            AdoptLateRecorder(rc, build);
            if (ex is TimeoutException)
            {
                // The timeout is rethrown as RecorderActivationTimeoutException, which
                // TryRungAsync maps to GuardRunning.
                throw new RecorderActivationTimeoutException(
                    $"Активация захвата не завершилась за {rc.Timeouts.Start.TotalSeconds:0.#} с " +
                    "(процесс завис или недоступен).");
            }

            // A cancellation reaches the caller unchanged after the late recorder has been
            // adopted.
            throw;
        }
    }

    /// <summary>
    /// Брошенная активация учитывается как зависший поток; когда она
    /// всё же завершится, рекордер освобождается и счётчик снимается.
    /// </summary>
    private static void AdoptLateRecorder(RungContext rc, Task<WasapiRecorder> build)
    {
        CaptureDiagnostics diagnostics = rc.Context.Diagnostics;
        string deviceId = rc.Info.Id;
        ILogger logger = rc.Context.Logger;
        // The pending activation is counted as a stuck thread on this endpoint right away, so the
        // stuck-device gate can see it until the build finishes.
        diagnostics.CountUnstoppedThread(deviceId);
        diagnostics.TrackBackground(Task.Run(async () =>
        {
            try
            {
                // Awaiting the build yields the late recorder for disposal; a faulted build is
                // only logged.
                WasapiRecorder late = await build.ConfigureAwait(false);
                await late.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TryLog(() => LogStopFailed(logger, ex));
            }
            finally
            {
                // The count is removed in finally, whether the late build produced a recorder or
                // failed.
                diagnostics.CountLateStoppedThread(deviceId);
            }
        }));
    }

    /// <summary>
    /// Ждёт выхода рекордера из запуска в пределах таймаута запуска.
    /// Рекордер сразу остановился — причина берётся из события остановки.
    /// </summary>
    private static async Task EnsureStartedAsync(
        WasapiRecorder recorder, RecorderEvents events, RecorderTimeouts timeouts, CancellationToken cancellationToken)
    {
        // Polls CaptureState until it leaves Starting or the Start timeout expires, and returns
        // the last state seen.
        CaptureState before = await RecorderStateWaiter.WaitWhileStartingAsync(
            () => recorder.CaptureState, timeouts.Start, PollInterval, cancellationToken).ConfigureAwait(false);
        // Capturing is the only successful state.
        if (before == CaptureState.Capturing)
        {
            return;
        }

        // Still Starting means the timeout expired; the TimeoutException becomes this rung's
        // failure.
        if (before == CaptureState.Starting)
        {
            throw new TimeoutException(
                $"Поток захвата не вышел из запуска за {timeouts.Start.TotalSeconds:0.#} с.");
        }

        // the recorder stopped right after the start — take the outcome from the stop event
        Exception? stopError = await events.WaitStopErrorAsync(StopEventTimeout).ConfigureAwait(false);
        if (stopError is not null)
        {
            // Rethrown with its original stack, so CaptureFailure.Classify sees the real stop
            // error.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopError).Throw();
        }

        // Raised when the recorder stopped without an error, or when no error came within
        // StopEventTimeout.
        throw new InvalidOperationException("Поток захвата завершился сразу после запуска без ошибки.");
    }

    /// <summary>
    /// Настройки рекордера по цепочке builder NAudio. Звук процесса
    /// захватывается вместе с его дочерними процессами (Windows 10 2004+);
    /// иначе — общий режим устройства, loopback для системного канала и
    /// режим связи с опорным устройством при эхоподавлении.
    /// </summary>
    private static WasapiRecorderBuilder CreateBuilder(
        WasapiCaptureOptions options,
        MMDevice? device,
        MMDevice? aecReference,
        bool withAec,
        CaptureFormat? requested)
    {
        // A new builder is created for each rung, so settings from one rung never carry over to
        // the next.
        var builder = new WasapiRecorderBuilder();
        if (options.ProcessId is { } processId)
        {
            // Process loopback needs build 19041 or later; the exception becomes the rung's error
            // and goes through CaptureFailure.Classify.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            {
                throw new NotSupportedException(
                    "Захват звука процесса требует Windows 10 версии 2004 (сборка 19041) или новее.");
            }

            // The process branch sets only the target process tree, the buffer length and a
            // format. It returns before the device, shared-mode and echo-cancellation settings.
            builder.WithProcessLoopback(processId, ProcessLoopbackMode.IncludeTargetProcessTree)
                .WithBufferLength(options.BufferMilliseconds)
                .WithFormat(ToWaveFormat(requested ?? CaptureFormatLadder.ProcessLoopbackMixFormat));
            return builder;
        }

        // Device paths always supply an endpoint; a null here throws, and the exception fails the
        // rung.
        builder.WithDevice(device ?? throw new InvalidOperationException("Устройство захвата не выбрано."));
        if (options.Channel == AudioChannelKind.Loopback)
        {
            // On the Loopback channel the selected render endpoint is captured as loopback.
            builder.WithLoopbackCapture();
        }

        builder.WithSharedMode()
            .WithEventSync()
            .WithBufferLength(options.BufferMilliseconds);
        if (withAec)
        {
            // TryRungAsync passes the reference only together with withAec set, so the two arrive
            // together.
            builder.WithCommunicationsMode().WithEchoCancellationReferenceEndpoint(aecReference!);
        }

        // With no requested format, the device's own format is used; TryDescribe checks it after
        // the build.
        if (requested is { } format)
        {
            builder.WithFormat(ToWaveFormat(format));
        }

        return builder;
    }

    /// <summary>
    /// Запрошенный формат — в вид библиотеки: float32 или PCM16.
    /// </summary>
    private static WaveFormat ToWaveFormat(CaptureFormat format) => format.Encoding == SampleEncoding.Float32
        ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
        : new WaveFormat(format.SampleRate, 16, format.Channels);

    /// <summary>
    /// Формат рекордера — в формат ядра.
    /// <c>ToStandardWaveFormat</c> разворачивает Extensible в вид библиотеки;
    /// весь разбор — в ядре.
    /// </summary>
    private static bool TryDescribe(WaveFormat wave, out CaptureFormat format)
    {
        // Set first, so every false return leaves the format at its default.
        format = default;
        try
        {
            // An extensible format is converted before parsing, so the encoding check compares
            // plain IeeeFloat and Pcm values.
            WaveFormat standard = wave is WaveFormatExtensible extensible
                ? extensible.ToStandardWaveFormat()
                : wave;
            // The ladder decides acceptance from the rate, channel count, bit depth and whether
            // the encoding is float or PCM.
            return CaptureFormatLadder.TryFromEngineFormat(
                standard.SampleRate,
                standard.Channels,
                standard.BitsPerSample,
                standard.Encoding == WaveFormatEncoding.IeeeFloat,
                standard.Encoding == WaveFormatEncoding.Pcm,
                out format);
        }
        catch (Exception)
        {
            // A conversion or parsing exception counts as an unsupported format and does not fail
            // the rung with an error.
            return false;
        }
    }

    private static string DescribeFormat(CaptureFormatRung rung, CaptureFormat format, bool echoCancellation)
    {
        // Resampling is mentioned only for the device-format rung at a non-canonical rate; the
        // other rungs describe the format alone.
        string described = rung == CaptureFormatRung.DeviceSilent && !format.IsCanonicalRate
            ? $"формат {format.Describe()} (ресемплинг WDL)"
            : $"формат {format.Describe()}";
        return echoCancellation ? described + ", эхоподавление" : described;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later or concurrent calls return at once without waiting
        // for the first to finish.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The events are retired before the recorder is stopped, as AbandonAsync does for a failed
        // rung.
        _events.Retire();
        RecorderRelease release = await StopAndDisposeRecorderAsync(
            _logger,
            RecorderHandle.From(_recorder),
            _events.StopSignal,
            _diagnostics,
            _resources,
            _timeouts,
            DeviceId).ConfigureAwait(false);
        // Released lets every resource go now. In any other outcome a background task owns the
        // devices, and only the silence renderer is stopped here.
        if (release == RecorderRelease.Released)
        {
            await _resources.ReleaseAsync().ConfigureAwait(false);
        }
        else
        {
            // устройства остаются за фоновым освобождением рекордера;
            // тихий рендер останавливается сразу
            await _resources.ReleaseSilenceAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Останавливает и освобождает рекордер. Поток не вышел за таймаут
    /// остановки — устройства удерживаются, остановку продолжает фоновый
    /// сторож. Рекордер не освободился за отведённое время — устройства
    /// освобождаются в фоне, когда освободится он.
    /// </summary>
    internal static async Task<RecorderRelease> StopAndDisposeRecorderAsync(
        ILogger logger,
        RecorderHandle recorder,
        Task? stopSignal,
        CaptureDiagnostics diagnostics,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        string deviceId)
    {
        // NoThread covers a recorder whose thread never started (no stop signal): the stop wait is
        // skipped and disposal runs at once.
        RecorderStop stop = RecorderStop.NoThread;
        if (stopSignal is not null)
        {
            try
            {
                // Stops the recorder and waits for the capture thread within the stop timeout;
                // faults from repeated stop calls go to the shared fault handler.
                stop = await RecorderStateWaiter.StopRecorderAsync(
                        threadStarted: true,
                        recorder.GetState,
                        recorder.Stop,
                        stopSignal,
                        timeouts.Stop,
                        PollInterval,
                        StopFaultHandler(logger, diagnostics))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TryLog(() => LogStopFailed(logger, ex));
                // A failure inside the stop sequence is treated as a thread that did not exit, so
                // the guard takes over.
                stop = RecorderStop.NotExited;
            }
        }

        // The capture thread did not exit: the devices stay held and a
        // background guard keeps stopping it.
        if (stop == RecorderStop.NotExited)
        {
            // The thread is counted as stuck and the devices are deferred before the guard starts,
            // so the guard can release them later.
            diagnostics.CountUnstoppedThread(deviceId);
            resources.DeferDevices();
            diagnostics.TrackBackground(Task.Run(() =>
                LateStopGuardAsync(logger, recorder, stopSignal, diagnostics, resources, timeouts, deviceId)));
            TryLog(() => LogStopNotConfirmed(logger, timeouts.Stop));
            // GuardRunning tells the caller that the devices now belong to the background guard.
            return RecorderRelease.GuardRunning;
        }

        // Counted is false because this path has not counted the thread as stuck yet.
        var disposal = new LateDisposal(
            diagnostics, resources, deviceId, Counted: false, timeouts.GuardLimit);
        if (await DisposeRecorderAsync(logger, recorder, timeouts.Release, disposal).ConfigureAwait(false))
        {
            return RecorderRelease.Released;
        }

        // Disposal overran; the devices are deferred and released by FinishLateDisposeAsync once
        // disposal completes.
        resources.DeferDevices();
        return RecorderRelease.DisposeTimedOut;
    }

    /// <summary>
    /// Сторож потока, не вышедшего при остановке: повторяет остановку до
    /// предела сторожа. Поток вышел — рекордер и устройства освобождаются;
    /// не вышел — остановка продолжается без предела в отдельной задаче,
    /// а счётчик зависших остаётся.
    /// </summary>
    private static async Task LateStopGuardAsync(
        ILogger logger,
        RecorderHandle recorder,
        Task? stopSignal,
        CaptureDiagnostics diagnostics,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        string deviceId)
    {
        var exited = false;
        Exception? fault = null;
        try
        {
            // Repeats the stop at GuardPollInterval until the thread exits or GuardLimit runs out;
            // the thread was counted before this guard started.
            exited = await RecorderStateWaiter.StopUntilExitedAsync(
                    recorder.GetState,
                    recorder.Stop,
                    stopSignal,
                    timeouts.GuardLimit,
                    timeouts.GuardPollInterval,
                    StopFaultHandler(logger, diagnostics))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The fault is kept so the give-up log reports it instead of the plain limit message.
            fault = ex;
        }

        if (!exited)
        {
            // The give-up is counted here; the stuck count stays until FinishAfterGaveUpAsync
            // confirms that the thread exited.
            diagnostics.CountGuardGaveUp(deviceId);
            // The unlimited follow-up is not tracked as background work; it releases the devices
            // only after the thread exits.
            _ = Task.Run(() => FinishAfterGaveUpAsync(
                logger, recorder, stopSignal, diagnostics, resources, timeouts, deviceId));
            TryLog(() =>
            {
                if (fault is null)
                {
                    LogGuardGaveUp(logger, timeouts.GuardLimit);
                }
                else
                {
                    LogStopFailed(logger, fault);
                }
            });
            return;
        }

        try
        {
            // The thread exited within the guard limit, so the recorder and devices are released
            // now.
            await FinishAfterExitAsync(logger, recorder, diagnostics, resources, timeouts, deviceId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog(() => LogStopFailed(logger, ex));
        }
    }

    /// <summary>
    /// Сбои повторных остановок ожидаемы: счётчик учитывает каждый,
    /// журнал — не чаще раза за сторожа.
    /// </summary>
    private static Action<Exception> StopFaultHandler(ILogger logger, CaptureDiagnostics diagnostics)
    {
        // Each handler gets its own flag, so each stop sequence or guard logs its first fault and
        // only counts the rest.
        var logged = 0;
        return fault =>
        {
            // Every fault is counted, including those that are not logged.
            diagnostics.CountHandlerError();
            if (Interlocked.Exchange(ref logged, 1) == 0)
            {
                TryLog(() => LogStopFailed(logger, fault));
            }
        };
    }

    /// <summary>
    /// Продолжение после отказа <see cref="LateStopGuardAsync"/>: остановка
    /// без предела, по выходе потока — освобождение рекордера и устройств.
    /// </summary>
    private static async Task FinishAfterGaveUpAsync(
        ILogger logger,
        RecorderHandle recorder,
        Task? stopSignal,
        CaptureDiagnostics diagnostics,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        string deviceId)
    {
        try
        {
            // TimeSpan.MaxValue removes the limit, so stopping continues at GaveUpPollInterval
            // until the thread exits.
            await RecorderStateWaiter.StopUntilExitedAsync(
                    recorder.GetState,
                    recorder.Stop,
                    stopSignal,
                    TimeSpan.MaxValue,
                    timeouts.GaveUpPollInterval,
                    StopFaultHandler(logger, diagnostics))
                .ConfigureAwait(false);
            // wasGaveUp makes the final count release also undo the give-up state, which
            // LateStopGuardAsync already counted.
            await FinishAfterExitAsync(
                    logger, recorder, diagnostics, resources, timeouts, deviceId, wasGaveUp: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog(() => LogStopFailed(logger, ex));
        }
    }

    /// <summary>
    /// Поток захвата вышел с опозданием: освобождает рекордер, затем
    /// устройства и снимает счётчик зависших. Рекордер не освободился в
    /// срок — освобождение продолжается в фоне.
    /// </summary>
    private static async Task FinishAfterExitAsync(
        ILogger logger,
        RecorderHandle recorder,
        CaptureDiagnostics diagnostics,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        string deviceId,
        bool wasGaveUp = false)
    {
        // Counted is true because the guard's caller has already counted the stuck thread, so a
        // disposal timeout does not count it again.
        var disposal = new LateDisposal(
            diagnostics, resources, deviceId, Counted: true, timeouts.GuardLimit, wasGaveUp);
        // On false, FinishLateDisposeAsync releases the devices and removes the count once
        // disposal finishes.
        if (await DisposeRecorderAsync(logger, recorder, timeouts.Release, disposal).ConfigureAwait(false))
        {
            await resources.ReleaseDevicesAsync().ConfigureAwait(false);
            // The stuck count, and the give-up state when wasGaveUp is set, are removed only after
            // the devices have been released.
            diagnostics.CountLateStoppedThread(deviceId, wasGaveUp);
            TryLog(() => LogGuardStopped(logger));
        }
    }

    /// <summary>
    /// Carries state between the disposal stages. Counted means the thread is already counted as
    /// stuck; WasGaveUp means a give-up has already been counted.
    /// </summary>
    private sealed record LateDisposal(
        CaptureDiagnostics Diagnostics,
        CaptureResources Resources,
        string DeviceId,
        bool Counted,
        TimeSpan GuardLimit,
        bool WasGaveUp = false);

    /// <summary>
    /// Освобождает рекордер в пределах таймаута. Не успел — освобождение
    /// продолжается в фоне, устройства не отдаются до его исхода, и
    /// возвращается <c>false</c>.
    /// </summary>
    private static async Task<bool> DisposeRecorderAsync(ILogger logger, RecorderHandle recorder, TimeSpan timeout, LateDisposal late)
    {
        Task dispose;
        try
        {
            // A synchronous throw from DisposeAsync is logged and treated as released, because no
            // disposal is left to wait for.
            dispose = recorder.DisposeAsync().AsTask();
        }
        catch (Exception ex)
        {
            TryLog(() => LogStopFailed(logger, ex));
            return true;
        }

        try
        {
            // Completing within the release timeout means the caller may release the devices right
            // away.
            await dispose.WaitAsync(timeout).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            // The stuck count is added only when the stop path has not added it already, so each
            // recorder is counted once.
            if (!late.Counted)
            {
                late.Diagnostics.CountUnstoppedThread(late.DeviceId);
            }

            // рекордер считается зависшим, пока освобождение не завершится
            late.Diagnostics.TrackBackground(FinishLateDisposeAsync(logger, dispose, late));
            // Returning false makes the caller keep the devices deferred; the background task
            // releases them later.
            TryLog(() => LogRecorderDisposeTimeout(logger, timeout));
            return false;
        }
        catch (Exception ex)
        {
            // A faulted disposal is logged and treated as released, since it is no longer running.
            TryLog(() => LogStopFailed(logger, ex));
            return true;
        }
    }

    private static async Task FinishLateDisposeAsync(
        ILogger logger, Task dispose, LateDisposal late)
    {
        try
        {
            // A second wait is bounded by GuardLimit before the give-up path takes over.
            await dispose.WaitAsync(late.GuardLimit).ConfigureAwait(false);
        }
        catch (TimeoutException) when (!dispose.IsCompleted)
        {
            // Counted as given up only once; a disposal coming from an earlier give-up is not
            // counted again.
            if (!late.WasGaveUp)
            {
                late.Diagnostics.CountGuardGaveUp(late.DeviceId);
            }

            // освобождение продолжается без надзора; устройства отдаются,
            // когда оно завершится
            _ = Task.Run(() => FinishAfterGaveUpDisposeAsync(
                logger, dispose, late with {WasGaveUp = true}));
            // The devices stay held until the unsupervised disposal ends in
            // FinishAfterGaveUpDisposeAsync.
            TryLog(() => LogRecorderDisposeGaveUp(logger, late.GuardLimit));
            return;
        }
        catch (Exception ex)
        {
            // A faulted disposal still goes on to release the devices and remove the count.
            TryLog(() => LogStopFailed(logger, ex));
        }

        // Reached when disposal completed or faulted within the guard limit.
        await ReleaseDevicesAndUncountAsync(logger, late).ConfigureAwait(false);
    }

    private static async Task FinishAfterGaveUpDisposeAsync(
        ILogger logger, Task dispose, LateDisposal late)
    {
        try
        {
            // Waits for as long as the disposal takes; a fault is only logged, and the devices are
            // released either way.
            await dispose.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog(() => LogStopFailed(logger, ex));
        }

        await ReleaseDevicesAndUncountAsync(logger, late).ConfigureAwait(false);
    }

    /// <summary>
    /// Освобождает устройства после позднего освобождения рекордера и
    /// снимает счётчик зависших; сбой освобождения устройств только
    /// журналируется.
    /// </summary>
    private static async Task ReleaseDevicesAndUncountAsync(ILogger logger, LateDisposal late)
    {
        try
        {
            // A failure to release the devices is logged and does not block removing the count.
            await late.Resources.ReleaseDevicesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog(() => LogStopFailed(logger, ex));
        }

        // Removes the stuck count even after a failed device release, so the gate does not block
        // this endpoint forever.
        late.Diagnostics.CountLateStoppedThread(late.DeviceId, late.WasGaveUp);
    }

    /// <summary>
    /// Журнал — наблюдатель: его сбой не должен прерывать остановку,
    /// освобождение или открытие.
    /// </summary>
    internal static void TryLog(Action log)
    {
        try
        {
            // Used for every log call on stop, release and background paths, so a throwing logger
            // cannot abort them.
            log();
        }
        catch (Exception)
        {
            // сбой журнала не прерывает вызывающего
        }
    }

    /// <summary>
    /// Снимает обработчики и останавливает с освобождением рекордер
    /// неудавшейся ступени.
    /// </summary>
    private static async Task<RecorderRelease> AbandonAsync(
        CaptureAttemptContext context,
        CaptureResources resources,
        RecorderTimeouts timeouts,
        WasapiRecorder? recorder,
        RecorderEvents? events,
        bool captureStarted,
        string deviceId)
    {
        // The events are retired even when no recorder was built, so a half-built rung leaves no
        // live handlers.
        events?.Retire();
        if (recorder is null)
        {
            // With no recorder there is nothing to stop, and the rung counts as released.
            return RecorderRelease.Released;
        }

        // The stop signal is waited on only if StartRecording was called; otherwise the recorder
        // goes straight to disposal.
        Task? stopSignal = captureStarted && events is not null ? events.StopSignal : null;
        return await StopAndDisposeRecorderAsync(
            context.Logger,
            RecorderHandle.From(recorder),
            stopSignal,
            context.Diagnostics,
            resources,
            timeouts,
            deviceId).ConfigureAwait(false);
    }

    /// <summary>
    /// Общие данные открытия для ступеней лестницы.
    /// </summary>
    internal sealed record RungContext(
        CaptureAttemptContext Context,
        CaptureResources Resources,
        MMDevice? Device,
        MMDevice? AecReference,
        string? AecReferenceId,
        AudioDeviceInfo Info,
        RecorderTimeouts Timeouts);

    // ------------ Logging (source-generated, zero allocation when filtered) ----

    [LoggerMessage(Level = LogLevel.Warning, Message = "Захват {Channel}: устройство «{Selector}» не найдено среди активных")]
    private static partial void LogDeviceNotFound(ILogger logger, AudioChannelKind channel, string selector);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Захват {Channel}: открыть устройство не удалось")]
    private static partial void LogOpenFailed(ILogger logger, AudioChannelKind channel, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Захват {Channel}: запущен на «{Device}», ступень {Rung}, формат {Format}")]
    private static partial void LogRecorderStarted(ILogger logger, AudioChannelKind channel, string device, CaptureFormatRung rung, string format);

    [LoggerMessage(Level = LogLevel.Information, Message = "Захват {Channel}: ступень {Rung} не удалась ({Kind})")]
    private static partial void LogRungFailed(ILogger logger, AudioChannelKind channel, CaptureFormatRung rung, CaptureFailureKind kind, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Захват {Channel}: формат микшера не float32 и не PCM16 ({Format})")]
    private static partial void LogUnsupportedMixFormat(ILogger logger, AudioChannelKind channel, string format);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Тихий рендер не запущен")]
    private static partial void LogSilenceRendererFailed(ILogger logger, Exception exception);

    /// <summary>
    /// Shared by the stop, disposal, late-activation and guard paths in this class for every
    /// failure they do not rethrow.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Ошибка при остановке или освобождении захвата")]
    internal static partial void LogStopFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Рекордер не освободился за {Timeout}: устройства не освобождаются")]
    private static partial void LogRecorderDisposeTimeout(ILogger logger, TimeSpan timeout);

    [LoggerMessage(Level = LogLevel.Error, Message = "Рекордер не освободился за {Limit}: устройство заблокировано, освобождение продолжается без надзора")]
    private static partial void LogRecorderDisposeGaveUp(ILogger logger, TimeSpan limit);

    [LoggerMessage(Level = LogLevel.Error, Message = "Поток захвата не вышел за {Timeout} после повторных остановок: остановку продолжает фоновый сторож")]
    private static partial void LogStopNotConfirmed(ILogger logger, TimeSpan timeout);

    [LoggerMessage(Level = LogLevel.Error, Message = "Поток тихого рендера не завершился: плеер доосвободит NAudio, устройство вывода не освобождается")]
    internal static partial void LogSilenceReleaseTimeout(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Поток тихого рендера не завершился за {Limit}: доосвобождение плеера продолжается, устройство вывода заблокировано")]
    internal static partial void LogSilenceGaveUp(ILogger logger, TimeSpan limit);

    [LoggerMessage(Level = LogLevel.Information, Message = "Поток захвата вышел с опозданием: сторож освободил рекордер и устройства")]
    private static partial void LogGuardStopped(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Поток захвата не вышел за {Limit}: сторож прекратил попытки, микрофон или loopback может оставаться открытым")]
    private static partial void LogGuardGaveUp(ILogger logger, TimeSpan limit);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Захват {Channel}: устройство «{Device}» не открывается без попытки ({Status}): на нём висит поток предыдущей попытки")]
    private static partial void LogDeviceBlocked(ILogger logger, AudioChannelKind channel, string device, OpenStatus status);

    [LoggerMessage(Level = LogLevel.Information, Message = "Захват: ступень {Rung} с эхоподавлением не удалась, повтор без него")]
    private static partial void LogAecAttemptFailed(ILogger logger, CaptureFormatRung rung, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Захват микрофона идёт без эхоподавления: {Reason}")]
    private static partial void LogAecUnavailable(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Опорное устройство вывода для эхоподавления не открыто: опору выберет Windows")]
    private static partial void LogAecReferenceFailed(ILogger logger, Exception exception);
}
