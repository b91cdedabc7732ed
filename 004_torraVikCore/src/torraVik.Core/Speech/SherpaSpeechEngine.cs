/*
 * Builds the speech recognizer on a pool thread and checks the VAD model. It then hands out that
 * recognizer, new VAD instances and a single session lease. Load resolves the model file paths,
 * checks them, creates and wraps the native recognizer, and creates and disposes a throwaway VAD
 * as a probe. The engine keeps the recognizer and the VAD model path, and each public member
 * checks the disposed flag first. AcquireSession moves _sessionAcquired from 0 to 1 and the lease
 * moves it back, so only one lease is outstanding at a time.
 */
using System.Threading;
using torraVik.Core.Models;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Speech;

/// <summary>
/// Движок распознавания речи на sherpa-onnx (GigaAM v3, Silero VAD v4).
/// <para>
/// Инварианты владения:
/// <list type="bullet">
///   <item>Движок владеет экземпляром распознавателя;
///     сессия только арендует результат <see cref="AcquireSession"/> и освобождает ссылку,
///     не разрушая нативные объекты. Одновременно арендовать можно одну сессию.</item>
///   <item>Поток распознавания создаётся внутри вызова <c>Recognize</c> и освобождается
///     по пути выполнения с гарантией (using в <see cref="SherpaRecognizer"/>); объекты,
///     созданные внутри распознавателя, не хранятся между вызовами.</item>
///   <item>Созданный <see cref="IVoiceActivityDetector"/> принадлежит вызывающей стороне.</item>
/// </list>
/// Гонка вызова и освобождения закрывается монитором каждой обёртки.
/// </para>
/// </summary>
public sealed partial class SherpaSpeechEngine : ISpeechEngine
{
    private const int RecognizerSampleRate = 16_000;

    private readonly SherpaRecognizer _recognizer;
    private readonly string _vadModelPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Both flags are ints so that Interlocked can change them; 1 means set.
    /// </summary>
    private int _sessionAcquired;
    private int _disposed;

    private SherpaSpeechEngine(
        SherpaRecognizer recognizer, string vadModelPath, TimeSpan loadDuration, ILogger logger)
    {
        _recognizer = recognizer;
        _vadModelPath = vadModelPath;
        LoadDuration = loadDuration;
        _logger = logger;
    }

    public string RecognizerModelId => ModelCatalog.GigaAmV3E2eRnnt.Id;
    public string VadModelId => ModelCatalog.SileroVadV4.Id;

    public ISpeechRecognizer Recognizer
    {
        get
        {
            // The getter does not check _sessionAcquired and returns the one shared recognizer on
            // every call.
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            return _recognizer;
        }
    }

    public TimeSpan LoadDuration { get; }

    /// <summary>Создание нативных объектов вызывающий поток не занимает.</summary>
    public static Task<SherpaSpeechEngine> LoadAsync(
        VerifiedModelSet models, SpeechEngineOptions options,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        if (options.SttThreads < 1 || options.SttThreads > SpeechEngineOptions.MaxSttThreads)
            throw new ArgumentOutOfRangeException(
                nameof(options), options.SttThreads, $"SttThreads должен быть в диапазоне 1…{SpeechEngineOptions.MaxSttThreads}.");
        // The thread count is checked before Task.Run, so an out-of-range value throws
        // synchronously. If the token is cancelled before the work starts, the task ends cancelled
        // without calling Load.
        return Task.Run(() => Load(
            models, options, loggerFactory.CreateLogger<SherpaSpeechEngine>(), cancellationToken), cancellationToken);
    }

    public IVoiceActivityDetector CreateVoiceActivityDetector(VadOptions options)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        // Each call creates a new native VAD from the stored model path and the engine keeps no
        // reference to it, so the caller must dispose it.
        return SherpaVoiceActivityDetector.Create(_vadModelPath, options);
    }

    public IDisposable AcquireSession()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        // CompareExchange sets the flag only when it was 0, so a second call while a lease is held
        // sees 1 and throws.
        if (Interlocked.CompareExchange(ref _sessionAcquired, 1, 0) != 0)
            throw new InvalidOperationException(
                "Распознаватель уже занят другой сессией: освободите результат предыдущего AcquireSession.");
        return new SessionLease(this);
    }

    public void Dispose()
    {
        // Exchange makes Dispose run once even under concurrent calls, and later calls return at
        // once. The recognizer's own lock serializes its disposal with a Recognize call that is
        // still running.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _recognizer.Dispose();
        LogDisposed(_logger);
    }

    private static SherpaSpeechEngine Load(
        VerifiedModelSet models, SpeechEngineOptions options, ILogger logger, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var started = TimeProvider.System.GetTimestamp();
        var gigaAm = ModelCatalog.GigaAmV3E2eRnnt;
        var encoder = models.GetFilePath(gigaAm, "encoder.int8.onnx");
        var decoder = models.GetFilePath(gigaAm, "decoder.onnx");
        var joiner = models.GetFilePath(gigaAm, "joiner.onnx");
        var tokens = models.GetFilePath(gigaAm, "tokens.txt");
        var vad = models.GetFilePath(ModelCatalog.SileroVadV4, "silero_vad.onnx");
        // Несовместимый путь отвергается до выделения любого нативного объекта.
        foreach (var path in new[] { encoder, decoder, joiner, tokens, vad })
            NativePathEncoding.EnsureCompatible(path);

        // From here on the recognizer holds native memory, so every failure below, including the
        // second cancellation check, must dispose it in the catch.
        var recognizer = CreateRecognizer(encoder, decoder, joiner, tokens, options.SttThreads);
        try
        {
            // Пробное создание VAD выявляет несовместимость нативной библиотеки с моделью.
            using (SherpaVoiceActivityDetector.Create(vad, new VadOptions())) { }
            cancellationToken.ThrowIfCancellationRequested();
            // The measured time covers the path checks, recognizer creation and the VAD probe, and
            // is both logged and exposed as LoadDuration.
            var duration = TimeProvider.System.GetElapsedTime(started);
            LogLoaded(logger, options.SttThreads, duration.TotalMilliseconds);
            return new SherpaSpeechEngine(recognizer, vad, duration, logger);
        }
        catch
        {
            recognizer.Dispose();
            throw;
        }
    }

    private static SherpaRecognizer CreateRecognizer(
        string encoder, string decoder, string joiner, string tokens, int threads)
    {
        var config = new SherpaOnnx.OfflineRecognizerConfig
        {
            DecodingMethod = "greedy_search",
        };
        // 16 kHz matches the sample rate that SherpaRecognizer passes with each waveform.
        config.FeatConfig.SampleRate = RecognizerSampleRate;
        config.ModelConfig.Transducer = new SherpaOnnx.OfflineTransducerModelConfig
        {
            Encoder = encoder,
            Decoder = decoder,
            Joiner = joiner,
        };
        config.ModelConfig.Tokens = tokens;
        config.ModelConfig.NumThreads = threads;
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.Debug = 0;
        var native = new SherpaOnnx.OfflineRecognizer(config);
        try
        {
            // A zero handle is checked here, and the wrapper is disposed on failure, so a
            // recognizer whose native creation failed never reaches SherpaRecognizer.
            SherpaNativeHandle.EnsureCreated(native, "GigaAM v3 (OfflineRecognizer)");
        }
        catch
        {
            native.Dispose();
            throw;
        }
        return new SherpaRecognizer(native);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Модели речи загружены: потоков STT {Threads}, {DurationMs:F0} мс")]
    private static partial void LogLoaded(ILogger logger, int threads, double durationMs);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Движок речи освобождён")]
    private static partial void LogDisposed(ILogger logger);

    private sealed class SessionLease : IDisposable
    {
        private SherpaSpeechEngine? _owner;
        private int _released;

        public SessionLease(SherpaSpeechEngine owner) => _owner = owner;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            // The _released flag makes a second Dispose of the same lease a no-op, so it cannot
            // clear a flag that a newer lease has set.
            Volatile.Write(ref _owner!._sessionAcquired, 0);
        }
    }
}
