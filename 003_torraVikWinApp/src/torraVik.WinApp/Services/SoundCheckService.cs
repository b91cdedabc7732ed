/*
 * Runs a standalone sound check. It creates recording sources for the chosen microphone and
 * speaker, feeds each channel into a level sink, and exposes the latest levels, states and
 * microphone silence time for polling. A tone can be played to the chosen output and is judged
 * heard if its peak shows up in the loopback channel. Start and stop are serialized by a semaphore
 * and refuse to run while the recording controller is in an active phase. A running check is
 * marked by the published sources, and the sinks dictionary is swapped whole so readers never see
 * it half-filled.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Playback;
using torraVik.Core.Settings;
using torraVik.Core.Transcription;
using torraVik.Windows.Audio;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>
/// Проверка звука без звонка (шаг «Звук» мастера первого запуска): уровни микрофона и звука
/// собрания на тех же источниках, что и запись, и тональный сигнал в колонки, который должен
/// вернуться через захват звука собрания. Во время записи не запускается.
/// </summary>
public sealed class SoundCheckService
{
    /// <summary>Длина тонального сигнала.</summary>
    public static readonly TimeSpan ToneLength = TimeSpan.FromSeconds(1);

    /// <summary>Сколько после сигнала ждать его возврата через захват.</summary>
    public static readonly TimeSpan ToneEcho = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Tone samples per second; one tone of ToneLength is 16 000 samples.
    /// </summary>
    private const int ToneRate = 16_000;
    private const double ToneHertz = 1000;

    private readonly IRecordingBackend _backend;
    private readonly Func<DeviceSelector, IPlaybackOutput> _playback;
    private readonly RecordingController _recording;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SoundCheckService> _logger;
    /// <summary>
    /// Serializes StartAsync and StopAsync; PlayToneAsync and the Levels getter do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Non-null while a check is running; IsRunning reads it.
    /// </summary>
    private IRecordingSources? _sources;
    private Dictionary<AudioChannelKind, LevelSink> _sinks = [];
    /// <summary>
    /// Last requested selectors, reused by ChangeDeviceAsync for the untouched channel and by
    /// PlayToneAsync for the output device.
    /// </summary>
    private string? _microphone;
    private string? _speaker;

    public SoundCheckService(IRecordingBackend backend, Func<DeviceSelector, IPlaybackOutput> playback,
        RecordingController recording, TimeProvider timeProvider, UiPoster post, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(playback);
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _backend = backend;
        _playback = playback;
        _recording = recording;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<SoundCheckService>();
    }

    /// <summary>Идёт ли проверка.</summary>
    public bool IsRunning => Volatile.Read(ref _sources) is not null;

    /// <summary>Последние уровни и состояния обоих каналов.</summary>
    public SoundLevels Levels
    {
        get
        {
            // Read once, so both channels come from the same dictionary even if a restart swaps it
            // meanwhile.
            var sinks = Volatile.Read(ref _sinks);
            var microphone = sinks.GetValueOrDefault(AudioChannelKind.Microphone);
            var speaker = sinks.GetValueOrDefault(AudioChannelKind.Loopback);
            // A missing channel reads as the meter floor with NoDevice; the silence duration is
            // taken from the microphone only.
            return new SoundLevels(
                microphone?.Meter.CurrentDbfs ?? AudioLevelMeter.FloorDbfs,
                speaker?.Meter.CurrentDbfs ?? AudioLevelMeter.FloorDbfs,
                Status(microphone), Status(speaker),
                microphone?.SilentFor ?? TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Запускает захват выбранных устройств (пусто — умолчание Windows). Во время записи —
    /// <see cref="InvalidOperationException"/>; идущая проверка перезапускается.
    /// </summary>
    public async Task StartAsync(string? microphone, string? speaker)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Preparing, Starting, Recording and Stopping count as busy; other phases allow the
            // check.
            if (RecordingBusy(_recording.Phase))
                throw new InvalidOperationException("Идёт запись звонка: проверка звука не запускается.");
            // Any running check is torn down first, so calling StartAsync again restarts with the
            // new devices.
            await StopLockedAsync().ConfigureAwait(false);
            _microphone = microphone;
            _speaker = speaker;
            var sources = _backend.CreateSources(new RecordingSettings { Microphone = microphone, Speaker = speaker },
                _timeProvider, _loggerFactory);
            // One sink per channel; ToDictionary throws if two sources report the same channel.
            var sinks = sources.Sources.ToDictionary(source => source.Channel,
                source => new LevelSink(source.Channel, _timeProvider));
            try
            {
                foreach (var source in sources.Sources)
                    await source.StartAsync(sinks[source.Channel], CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // A failed start releases the new sources and rethrows; the check stays stopped
                // because nothing was published.
                await ReleaseAsync(sources).ConfigureAwait(false);
                throw;
            }

            // Sinks are published before sources, so once IsRunning turns true the Levels getter
            // already sees the new sinks.
            Volatile.Write(ref _sinks, sinks);
            Volatile.Write(ref _sources, sources);
            _logger.LogInformation("Проверка звука запущена: каналов {Channels}", sources.Sources.Count);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Меняет устройство одного канала идущей проверки (захват перезапускается).</summary>
    public async Task ChangeDeviceAsync(AudioChannelKind channel, string? selector)
    {
        // Checked outside the gate; StartAsync then rechecks the recording phase and restarts
        // under the gate.
        if (!IsRunning) throw new InvalidOperationException("Проверка звука не идёт.");
        // Only the named channel changes; e.g. channel Loopback with selector "B" restarts with
        // the remembered microphone and "B".
        await StartAsync(channel == AudioChannelKind.Microphone ? selector : _microphone,
            channel == AudioChannelKind.Loopback ? selector : _speaker).ConfigureAwait(false);
    }

    /// <summary>
    /// Проигрывает тональный сигнал в выбранные колонки и слушает его в захвате звука собрания.
    /// </summary>
    public async Task<ToneOutcome> PlayToneAsync(CancellationToken cancellationToken)
    {
        if (!IsRunning) throw new InvalidOperationException("Проверка звука не идёт.");
        if (RecordingBusy(_recording.Phase))
            throw new InvalidOperationException("Идёт запись звонка: тон не проигрывается.");
        // May be null when the backend created no loopback source; the tone then reports NotHeard
        // unless playback fails first.
        var loopback = Volatile.Read(ref _sinks).GetValueOrDefault(AudioChannelKind.Loopback);
        DeviceSelector device;
        // A blank or unparseable speaker selector falls back to the default console device.
        try { device = string.IsNullOrWhiteSpace(_speaker) ? DeviceSelector.DefaultConsole : DeviceSelector.Parse(_speaker); }
        catch (ArgumentException) { device = DeviceSelector.DefaultConsole; }

        // 1 s × 16 000 Hz = 16 000 samples.
        long total = (long)(ToneLength.TotalSeconds * ToneRate);
        long position = 0;
        // Fills at most the remaining samples of a 1 kHz sine at amplitude 0.3 and advances the
        // shared position. E.g. 16 000 total with 4 800-sample buffers returns 4800, 4800, 4800,
        // 1600, then 0.
        int Pull(Span<float> destination)
        {
            int count = (int)Math.Min(destination.Length, total - Interlocked.Read(ref position));
            for (int i = 0; i < count; i++)
                destination[i] = 0.3f * (float)Math.Sin(2 * Math.PI * ToneHertz * (position + i) / ToneRate);
            Interlocked.Add(ref position, count);
            return count;
        }

        // Clearing the peak first means only sound captured after this point decides whether the
        // tone was heard.
        loopback?.Meter.ResetPeak();
        var output = _playback(device);
        try
        {
            await output.OpenAsync(Pull, cancellationToken).ConfigureAwait(false);
            await output.StartAsync().ConfigureAwait(false);
            // Waits 1.5 s (tone plus echo) so the loopback capture has time to pick up the tail.
            await Task.Delay(ToneLength + ToneEcho, _timeProvider, cancellationToken).ConfigureAwait(false);
            await output.ResetAsync().ConfigureAwait(false);
        }
        catch (PlaybackOutputException error)
        {
            _logger.LogWarning("Тон не проигран: {Problem}", error.Problem);
            // Only PlaybackOutputException becomes an outcome; cancellation and other exceptions
            // propagate after the output is disposed.
            return error.Problem switch
            {
                PlaybackProblem.DeviceUnavailable => ToneOutcome.NoOutputDevice,
                PlaybackProblem.DeviceBusy => ToneOutcome.DeviceBusy,
                _ => ToneOutcome.Failed,
            };
        }
        finally
        {
            await output.DisposeAsync().ConfigureAwait(false);
        }

        // Heard means the loopback peak since the reset reached the SoundCheckText silence
        // threshold.
        bool heard = loopback is not null && loopback.Meter.PeakDbfs >= SoundCheckText.SilenceThresholdDbfs;
        _logger.LogInformation("Тон проигран: {Outcome}", heard ? "услышан" : "не услышан");
        return heard ? ToneOutcome.Heard : ToneOutcome.NotHeard;
    }

    /// <summary>Останавливает проверку и освобождает источники; без проверки ничего не делает.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await StopLockedAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task StopLockedAsync()
    {
        // Clearing both first makes the check read as stopped, and Levels report NoDevice, even
        // while sources are still stopping.
        var sources = Interlocked.Exchange(ref _sources, null);
        Volatile.Write(ref _sinks, []);
        if (sources is null) return;
        foreach (var source in sources.Sources)
        {
            // Each source is stopped on its own; a failure is logged, the rest still stop, and the
            // set is still released.
            try { await source.StopAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception error)
            {
                _logger.LogWarning("Источник {Channel} проверки звука не остановился ({ErrorType})",
                    source.Channel, error.GetType().Name);
            }
        }

        await ReleaseAsync(sources).ConfigureAwait(false);
        _logger.LogInformation("Проверка звука остановлена");
    }

    private async Task ReleaseAsync(IRecordingSources sources)
    {
        // Release failures are logged and swallowed, so a failed start rethrows its own start
        // error.
        try { await sources.ReleaseAsync().ConfigureAwait(false); }
        catch (Exception error)
        {
            _logger.LogError(error, "Источники проверки звука не освобождены");
        }
    }

    private static bool RecordingBusy(RecordingPhase phase)
        => phase is RecordingPhase.Preparing or RecordingPhase.Starting or RecordingPhase.Recording
            or RecordingPhase.Stopping;

    // Канала нет (не подменён или не создан) — «нет устройства»; иначе последнее состояние источника.
    private static AudioSourceStatus Status(LevelSink? sink)
        => sink is null
            ? new AudioSourceStatus(AudioSourceState.NoDevice)
            : sink.Meter.LastStatus ?? new AudioSourceStatus(AudioSourceState.Starting);

    /// <summary>Измеритель уровня канала, который ещё помнит, с каких пор в канале тишина.</summary>
    private sealed class LevelSink(AudioChannelKind channel, TimeProvider timeProvider) : IAudioSink
    {
        /// <summary>
        /// Time of the last loud packet, starting at creation so SilentFor counts from when the
        /// sink was made.
        /// </summary>
        private long _loudAt = timeProvider.GetTimestamp();

        public AudioLevelMeter Meter { get; } = new(channel);

        public TimeSpan SilentFor => timeProvider.GetElapsedTime(Interlocked.Read(ref _loudAt));

        public bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags)
        {
            Meter.TryWriteAudio(samples, timestamp100ns, flags);
            // A packet whose level reaches the threshold resets the silence clock; quieter packets
            // leave it running.
            if (Meter.CurrentDbfs >= SoundCheckText.SilenceThresholdDbfs)
                Interlocked.Exchange(ref _loudAt, timeProvider.GetTimestamp());
            // Always reports the packet as accepted.
            return true;
        }

        public ValueTask WriteAudioAsync(ReadOnlyMemory<float> samples, long timestamp100ns, AudioPacketFlags flags,
            CancellationToken cancellationToken)
        {
            // Honours cancellation before metering, then meters synchronously.
            cancellationToken.ThrowIfCancellationRequested();
            TryWriteAudio(samples.Span, timestamp100ns, flags);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Status, warnings and completion all go to the meter, which supplies LastStatus to
        /// Levels.
        /// </summary>
        public void ReportStatus(AudioSourceStatus status) => Meter.ReportStatus(status);

        public void ReportWarning(PipelineWarningCode code, string message) => Meter.ReportWarning(code, message);

        public void ReportCompleted(Exception? error) => Meter.ReportCompleted(error);
    }
}
