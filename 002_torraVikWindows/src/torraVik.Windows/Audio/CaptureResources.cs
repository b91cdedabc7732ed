using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System.Threading;

namespace torraVik.Windows.Audio;

/// <summary>
/// Ресурсы одной пробы захвата: перечислитель устройств, само устройство, опорное устройство
/// вывода для эхоподавителя и рендер тишины. Сначала освобождается тишина; если она освободилась
/// и освобождение устройств не отложено, освобождаются опорное устройство, устройство и перечислитель.
/// </summary>
/// <param name="logger">Логгер остановки ресурсов.</param>
internal sealed class CaptureResources(ILogger logger)
{
    private ILogger _logger = logger;

    private readonly Lock _gate = new();

    private DeviceOwnership _ownership;

    private bool _devicesReleased;

    private Task<bool>? _silenceRelease;

    public MMDeviceEnumerator? Enumerator { get; set; }

    /// <summary>
    /// Захватываемое устройство.
    /// </summary>
    public MMDevice? Device { get; set; }

    /// <summary>
    /// Опорное устройство вывода для эхоподавителя.
    /// </summary>
    public MMDevice? AecReference { get; set; }

    public SilenceRenderer? Silence { get; set; }

    /// <summary>
    /// Освобождены ли уже устройства.
    /// </summary>
    public bool DevicesReleased
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _devicesReleased;
            }
        }
    }

    /// <summary>
    /// Откладывает освобождение устройств, если владение еще обычное: тогда <see cref="ReleaseAsync"/>
    /// освобождает только тишину.
    /// </summary>
    public void DeferDevices()
    {
        using (_gate.EnterScope())
        {
            if (_ownership == DeviceOwnership.Normal)
            {
                _ownership = DeviceOwnership.Deferred;
            }
        }
    }

    /// <summary>
    /// Освобождает тишину, а если она освободилась и освобождение устройств не отложено, — и сами устройства.
    /// </summary>
    public async Task ReleaseAsync()
    {
        var deviceFreeingConfident = await ReleaseSilenceAsync().ConfigureAwait(false);
        if (!deviceFreeingConfident)
        {
            return;
        }

        if (!IsDeferred())
        {
            DisposeDevices();
        }
    }

    /// <summary>
    /// Снимает отсрочку и освобождает ресурсы вместе с устройствами.
    /// </summary>
    public async Task ReleaseDevicesAsync()
    {
        using (_gate.EnterScope()) { _ownership = DeviceOwnership.GuardReleased; }
        await ReleaseAsync().ConfigureAwait(false);
    }

    private bool IsDeferred()
    {
        using (_gate.EnterScope())
        {
            return _ownership == DeviceOwnership.Deferred;
        }
    }

    /// <summary>
    /// Освобождает рендер тишины один раз; повторные вызовы получают ту же задачу.
    /// Возвращает <see langword="false"/>, если тишина не освободилась вовремя.
    /// </summary>
    public Task<bool> ReleaseSilenceAsync()
    {
        using (_gate.EnterScope()) { return _silenceRelease ?? (_silenceRelease = ReleaseSilenceCoreAsync()); }
    }

    private async Task<bool> ReleaseSilenceCoreAsync()
    {
        if (Silence is null)
        {
            return true;
        }

        try
        {
            var released = await Silence.ReleaseAsync().ConfigureAwait(false);
            if (!released)
            {
                CaptureAttempt.TryLog(() => CaptureAttempt.LogSilenceReleaseTimeout(_logger));
            }

            return released;
        }
        catch (Exception ex)
        {
            CaptureAttempt.TryLog(() => CaptureAttempt.LogStopFailed(_logger, ex));

            // Сбой освобождения тишины не удерживает устройства: тишина считается освобожденной.
            return true;
        }
    }

    private enum DeviceOwnership
    {
        Normal,
        Deferred,
        GuardReleased,
    }

    private void DisposeDevices()
    {
        using (_gate.EnterScope())
        {
            if (_devicesReleased)
            {
                return;
            }

            _devicesReleased = true;
        }

        try
        {
            AecReference?.Dispose();
            Device?.Dispose();
            Enumerator?.Dispose();
        }
        catch (Exception ex)
        {
            CaptureAttempt.TryLog(() => CaptureAttempt.LogStopFailed(_logger, ex));
        }
    }
}
