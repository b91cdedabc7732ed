/*
 * Provides Windows recording: capture sources, speech engine loading, and memory and disk figures.
 * When a FakeAudioSetup is supplied, channel readiness and sources come from its WAV files.
 * Otherwise both channels are reported ready, and capture goes through WASAPI with device
 * selectors parsed from the settings. WasapiSources forwards every call to CaptureSources, while
 * FakeSources owns its sources and disposes them on the first release only.
 */
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Speech;
using torraVik.Windows.Audio;
using torraVik.Windows.Native;
using torraVik.Windows.Recording;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Настоящая запись и распознавание для Windows.</summary>
public sealed class SystemRecordingBackend : IRecordingBackend
{
    /// <summary>
    /// Null selects real capture. When it is set, a channel is ready only if its WAV path is
    /// present.
    /// </summary>
    private FakeAudioSetup? _fake;

    public SystemRecordingBackend(FakeAudioSetup? fake)
    {
        _fake = fake;
    }

    /// <inheritdoc />
    public (bool MicrophoneReady, bool LoopbackReady) Channels => _fake is null
        ? (true, true)
        : (_fake.MicrophoneWav is not null, _fake.LoopbackWav is not null);

    /// <inheritdoc />
    public long TotalAvailableMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <inheritdoc />
    public long? FreeDiskBytes(string rootDirectory) => LowDiskSpaceCheck.FreeBytes(rootDirectory);

    /// <inheritdoc />
    public async Task<ISpeechEngine> LoadEngineAsync(
        VerifiedModelSet models,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // onnxruntime.dll из каталога приложения — условие Windows-сборки; вне Windows движок не грузит его.
        if (OperatingSystem.IsWindows())
        {
            OnnxRuntimeGuard.EnsureOwnLoaded(AppContext.BaseDirectory);
        }

        // Each load uses fresh default SpeechEngineOptions, so settings have no effect on engine
        // options.
        return await SherpaSpeechEngine.LoadAsync(models, new SpeechEngineOptions(), loggerFactory, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public IRecordingSources CreateSources(
        RecordingSettings settings,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // With a fake setup the settings' device fields are never read.
        if (_fake is not null)
        {
            return new FakeSources(_fake, timeProvider);
        }

        var setup = new CaptureSetup
        {
            // Пустое поле настроек означает «по умолчанию Windows»;
            // неверный текст не прерывает запись, а берёт умолчание.
            Microphone = ParseSelector(settings.Microphone, DeviceSelector.DefaultCommunications, loggerFactory),
            Speaker = ParseSelector(settings.Speaker, DeviceSelector.DefaultConsole, loggerFactory),
        };

        // Wrapped so that callers see only IRecordingSources and not the concrete capture type.
        return new WasapiSources(CaptureSources.Create(setup, timeProvider, loggerFactory));
    }

    /// <summary>
    /// Only ArgumentException falls back: bad microphone text becomes DefaultCommunications and bad
    /// speaker text becomes DefaultConsole. Other exceptions propagate, and the warning leaves out
    /// the rejected text.
    /// </summary>
    private static DeviceSelector ParseSelector(string? text, DeviceSelector fallback, ILoggerFactory loggerFactory)
    {
        try
        {
            return DeviceSelector.Parse(text);
        }
        catch (ArgumentException)
        {
            loggerFactory.CreateLogger<SystemRecordingBackend>()
                .LogWarning("Неверный селектор устройства в настройках: взято умолчание");
            return fallback;
        }
    }

    /// <summary>Источники на настоящем захвате.</summary>
    private sealed class WasapiSources : IRecordingSources
    {
        private CaptureSources _inner;

        public WasapiSources(CaptureSources inner)
        {
            _inner = inner;
        }

        public IReadOnlyList<IAudioSource> Sources => _inner.Sources;

        public Task<IReadOnlyDictionary<AudioChannelKind, string>> DescribeAsync(CancellationToken cancellationToken)
        {
            return _inner.DescribeAsync(cancellationToken);
        }

        public Task<CaptureReleaseReport> ReleaseAsync(
            Action? onWaiting = null,
            CancellationToken cancellationToken = default)
        {
            return _inner.ReleaseAsync(onWaiting, cancellationToken);
        }
    }

    /// <summary>Источники на имитированных файлах разработки.</summary>
    private sealed class FakeSources : IRecordingSources
    {
        private readonly FakeAudioSetup _setup;
        private readonly List<IAudioSource> _sources;
        private int _released;

        public FakeSources(FakeAudioSetup setup, TimeProvider timeProvider)
        {
            _setup = setup;
            // Materialized once, so Sources always returns the same instances and release disposes
            // exactly those.
            _sources = setup.CreateSources(timeProvider).ToList();
        }

        public IReadOnlyList<IAudioSource> Sources => _sources;

        public Task<IReadOnlyDictionary<AudioChannelKind, string>> DescribeAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyDictionary<AudioChannelKind, string>>(_setup.Describe());
        }

        public async Task<CaptureReleaseReport> ReleaseAsync(
            Action? onWaiting = null,
            CancellationToken cancellationToken = default)
        {
            // The exchange lets only the first caller dispose, and repeated or concurrent calls
            // skip straight to the report. The onWaiting callback and the token are not used.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                foreach (IAudioSource source in _sources)
                {
                    // Sources are disposed one at a time, in list order.
                    await source.DisposeAsync().ConfigureAwait(false);
                }
            }

            // The report always holds two empty lists for fake sources.
            return new CaptureReleaseReport(
                Array.Empty<KeyValuePair<AudioChannelKind, string>>(),
                Array.Empty<KeyValuePair<AudioChannelKind, string>>());
        }
    }
}
