/*
 * Loads a two-speaker voice separation model into ONNX Runtime and splits a mono float mix into
 * two float sources of the same length. Loading first checks the file size, the SHA-256 hash and
 * that the native and managed onnxruntime versions match, and only then builds the session.
 * Creating, running and disposing the session all happen on the single SeparationThread. The
 * one-permit _gate lets only one SeparateAsync or the disposal use the session at a time.
 * _stateGate guards the in-flight RunOptions, so a cancellation callback on another thread can end
 * a running call. Input is padded with zeros to OverlapRules.AlignedLength, and the output is cut
 * back to the original length.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace torraVik.Core.Overlaps;

/// <summary>
/// Разделяет наложенные голоса моделью MossFormer2 через ONNX Runtime. Все вызовы onnxruntime
/// идут в выделенный поток <see cref="SeparationThread"/>; один экземпляр допускает один вызов за раз.
/// </summary>
public sealed partial class OnnxVoiceSeparator : IVoiceSeparator
{
    /// <summary>Имя выделенного потока onnxruntime.</summary>
    internal const string ThreadName = "torraVik Overlaps Separation";

    /// <summary>
    /// The model must have exactly these input and output names: CheckModelShape checks them and
    /// Run uses them.
    /// </summary>
    private const string InputName = "mix";
    private const string OutputName = "sources";
    private static readonly string[] InputNames = [InputName];
    private static readonly string[] OutputNames = [OutputName];
    /// <summary>
    /// A static lock shared by all instances, because the OrtEnv environment exists once per
    /// process.
    /// </summary>
    private static readonly Lock EnvironmentGate = new();

    /// <summary>
    /// Created in LoadAsync and owned by this instance; DisposeCoreAsync disposes it after the
    /// session.
    /// </summary>
    private readonly SeparationThread _thread;
    private readonly SessionOptions _sessionOptions;
    private readonly InferenceSession _session;
    private readonly ILogger _logger;
    private readonly int _maxSamples;
    /// <summary>
    /// Not null only while Run is inside session.Run; it is read and written only under _stateGate,
    /// so Terminate never touches a RunOptions that has already been released.
    /// </summary>
    private RunOptions? _currentRun;
    /// <summary>
    /// Created on the first DisposeAsync and returned again on every later call.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Set under _stateGate but read in SeparateAsync without it, hence volatile.
    /// </summary>
    private volatile bool _disposing;

    /// <summary>
    /// A single permit shared by SeparateAsync and DisposeCoreAsync, so disposal waits for a
    /// separation already running to finish.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _stateGate = new();

    /// <summary>
    /// Called only after the session is created and checked; the new instance takes ownership of
    /// the thread, the options and the session.
    /// </summary>
    private OnnxVoiceSeparator(
        string modelId,
        string runtimeVersion,
        TimeSpan loadDuration,
        SeparationThread thread,
        SessionOptions sessionOptions,
        InferenceSession session,
        ILogger logger,
        int maxSamples)
    {
        ModelId = modelId;
        RuntimeVersion = runtimeVersion;
        LoadDuration = loadDuration;
        _thread = thread;
        _sessionOptions = sessionOptions;
        _session = session;
        _logger = logger;
        _maxSamples = maxSamples;
    }

    /// <inheritdoc/>
    public string ModelId { get; }

    /// <inheritdoc/>
    public TimeSpan LoadDuration { get; }

    /// <inheritdoc/>
    public string RuntimeVersion { get; }

    /// <summary>
    /// Поднимает сессию модели. Сначала сверяется, что на диске действительно та модель:
    /// размер файла и SHA-256 должны совпасть с каталогом, а имена и формы входа и выхода
    /// проверяются при создании сессии. Сбой чтения возвращается как
    /// <see cref="SpeechEngineException"/>, нехватка памяти помечается
    /// <see cref="SpeechEngineException.IsOutOfMemory"/>.
    /// </summary>
    public static async Task<OnnxVoiceSeparator> LoadAsync(
        VerifiedModelSet models,
        OverlapProcessingOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        var spec = models.VerifiedSpec(ModelCatalog.MossFormer2Ss16k);
        // Only the first file of the catalog entry is loaded.
        var file = spec.Files[0];
        var path = models.GetFilePath(spec, file.RelativePath);
        byte[] model;
        try
        {
            var length = new FileInfo(path).Length;
            // Checking the size before reading rejects a wrong file without loading all of it into
            // memory.
            if (length != file.SizeBytes)
            {
                throw new ModelIntegrityException(
                    spec.Id,
                    $"Размер файла модели {spec.Id} {length.ToString(CultureInfo.InvariantCulture)} байт, ожидалось {file.SizeBytes.ToString(CultureInfo.InvariantCulture)}.");
            }

            model = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (OutOfMemoryException error)
        {
            throw new SpeechEngineException("Не хватило памяти, чтобы прочитать модель разделения голосов.", error) { IsOutOfMemory = true };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new SpeechEngineException($"Не удалось прочитать файл модели разделения голосов {path}: {error.Message}", error);
        }

        // The size is checked again on the bytes actually read, so a file that changed between the
        // stat and the read is still rejected.
        if (model.Length != file.SizeBytes)
        {
            throw new ModelIntegrityException(
                spec.Id,
                $"Размер файла модели {spec.Id} {model.Length.ToString(CultureInfo.InvariantCulture)} байт, ожидалось {file.SizeBytes.ToString(CultureInfo.InvariantCulture)}.");
        }

        // The catalog hash is passed on, so the bytes are verified before onnxruntime is touched.
        return await LoadAsync(
            model,
            file.Sha256,
            options,
            loggerFactory.CreateLogger<OnnxVoiceSeparator>(),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Общий путь загрузки: с файла модели или с другого носителя. Если задана
    /// <paramref name="expectedSha256"/>, хеш проверяется до первого вызова onnxruntime,
    /// а сбой хеша бросается как есть.
    /// </summary>
    internal static async Task<OnnxVoiceSeparator> LoadAsync(
        byte[] model,
        string? expectedSha256,
        OverlapProcessingOptions options,
        ILogger logger,
        CancellationToken cancellationToken,
        Func<(string Native, Version Managed)>? versions = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        // Threads must lie between 1 and MaxThreads inclusive; a MaxSeparationSamples of 0 or less
        // is rejected.
        if (options.Threads < 1 || options.Threads > OverlapProcessingOptions.MaxThreads)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.Threads, "Потоков разделения должно быть от 1 до MaxThreads.");
        }
        if (options.MaxSeparationSamples < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.MaxSeparationSamples, "Предел входа разделения должен быть положительным.");
        }

        // Taken before the hash and the version checks, so LoadDuration includes hashing, version
        // probing and session creation.
        var started = Stopwatch.GetTimestamp();
        cancellationToken.ThrowIfCancellationRequested();
        var modelId = ModelCatalog.MossFormer2Ss16k.Id;

        if (expectedSha256 is not null)
        {
            await VerifyHashAsync(model, expectedSha256, modelId).ConfigureAwait(false);
        }

        string nativeVersion;
        Version managedVersion;
        // When the caller supplies versions, the native probe and the second check after the
        // environment exists are both skipped.
        if (versions is null)
        {
            nativeVersion = ProbeNativeVersion();
            managedVersion = ManagedVersion();
        }
        else
        {
            (nativeVersion, managedVersion) = versions();
        }

        // Checked before EnsureEnvironment, so a mismatched native library is rejected before
        // OrtEnv is created.
        CheckVersions(nativeVersion, managedVersion);

        EnsureEnvironment();
        if (versions is null)
        {
            // Checks again, this time with the version reported by the environment that was
            // actually created.
            CheckVersions(OrtEnv.Instance().GetVersionString(), managedVersion);
        }
        // Every failure after this point reaches the catch, which disposes the thread.
        var thread = new SeparationThread(ThreadName);
        try
        {
            var (sessionOptions, session) = await thread.RunAsync(() => CreateSession(model, options)).ConfigureAwait(false);
            // Cancellation is only seen once session creation returns; the session is then
            // released on its own thread before the method throws.
            if (cancellationToken.IsCancellationRequested)
            {
                await thread.RunAsync(
                    () =>
                    {
                        session.Dispose();
                        sessionOptions.Dispose();
                        return 0;
                    }).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
            var loadDuration = Stopwatch.GetElapsedTime(started);
            logger.LogInformation(
                "Сессия разделения голосов создана за {Seconds:F1} с, onnxruntime {Version}, потоков {Threads}, арена {Arena}.",
                loadDuration.TotalSeconds,
                nativeVersion,
                options.Threads,
                options.UseMemoryArena);
            return new OnnxVoiceSeparator(modelId, nativeVersion, loadDuration, thread, sessionOptions, session, logger, options.MaxSeparationSamples);
        }
        catch
        {
            // Runs for cancellation as well, because OperationCanceledException also passes
            // through this catch.
            thread.Dispose();
            throw;
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Освобождение сессии идёт в том же выделенном потоке, в котором она создавалась. Повторный
    /// вызов возвращает ту же задачу, а после начала освобождения вход закрывается: нового
    /// разделения не должно появиться после <c>DisposeAsync</c>.
    /// </remarks>
    public ValueTask DisposeAsync()
    {
        // The lock makes setting the flag and creating the task one step, so concurrent calls
        // share a single DisposeCoreAsync.
        lock (_stateGate)
        {
            // Set before waiting on _gate: a separation queued on the gate throws
            // ObjectDisposedException once it gets the gate, while one already running completes.
            _disposing = true;
            _disposeTask ??= DisposeCoreAsync();
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Waits without a token, because disposal must not start while a separation holds the
        // session.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _thread.RunAsync(
                () =>
                {
                    // The options are disposed even if disposing the session throws.
                    try
                    {
                        _session.Dispose();
                    }
                    finally
                    {
                        _sessionOptions.Dispose();
                    }
                    return 0;
                }).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A disposal error is only logged, so the task returned by DisposeAsync does not
            // fault.
            _logger.LogWarning(error, "Освобождение сессии разделения голосов закончилось ошибкой.");
        }
        finally
        {
            // The thread is disposed only after the session work on it has finished; releasing the
            // gate lets queued callers reach the _disposing check.
            _thread.Dispose();
            _gate.Release();
        }
    }

    private static async Task VerifyHashAsync(byte[] model, string expectedSha256, string modelId)
    {
        // Hashing a large model runs on the thread pool; the case-insensitive comparison accepts
        // an expected hash in either case.
        var actual = await Task.Run(() => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(model))).ConfigureAwait(false);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ModelIntegrityException(modelId, $"SHA-256 файла модели {modelId} не совпал с каталогом: {actual}.");
        }
    }

    /// <summary>
    /// Окружение ORT одно на процесс: создаётся один раз под замком, после чего
    /// отключается телеметрия. Сбои загрузки библиотеки переводятся в <see cref="SpeechEngineException"/>.
    /// </summary>
    internal static void EnsureEnvironment()
    {
        lock (EnvironmentGate)
        {
            OrtEnv.DisableDllImportResolver = true;
            try
            {
                // The environment is created only once per process, but telemetry is disabled
                // again on every call.
                if (!OrtEnv.IsCreated)
                {
                    var options = new EnvironmentCreationOptions { logId = "torraVik", logLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
                    OrtEnv.CreateInstanceWithOptions(ref options);
                }

                OrtEnv.Instance().DisableTelemetryEvents();
            }
            catch (SpeechEngineException)
            {
                throw;
            }
            catch (TypeInitializationException error) when (error.InnerException is SpeechEngineException reason)
            {
                throw new SpeechEngineException(reason.Message, reason);
            }
            catch (Exception error) when (error is OnnxRuntimeException or TypeInitializationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // The inner exception's message is preferred because the
                // TypeInitializationException message only names the type.
                throw new SpeechEngineException($"Не удалось подготовить onnxruntime: {(error.InnerException ?? error).Message}", error) { IsOutOfMemory = IsMemoryFailure(error) };
            }
        }
    }

    /// <summary>Версия управляемой привязки onnxruntime.</summary>
    private static Version ManagedVersion() => typeof(OrtEnv).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Версия загружаемой библиотеки onnxruntime до создания окружения: <c>OrtGetApiBase()->GetVersionString()</c>.
    /// Сбой загрузки библиотеки переводится в <see cref="SpeechEngineException"/>.
    /// </summary>
    private static string ProbeNativeVersion()
    {
        try
        {
            // OrtApiBase: { GetApi, GetVersionString } — второй указатель на функцию.
            var apiBase = OrtApiProbe.OrtGetApiBase();
            // A zero pointer is turned into a SpeechEngineException, because reading the function
            // table from it would be invalid.
            if (apiBase == 0)
            {
                throw new SpeechEngineException("Библиотека onnxruntime не вернула OrtApiBase.", null);
            }

            // Reads the second pointer-sized slot at offset IntPtr.Size, which is
            // GetVersionString, calls it and converts the returned UTF-8 C string.
            var getVersion = Marshal.GetDelegateForFunctionPointer<GetVersionStringDelegate>(Marshal.ReadIntPtr(apiBase, IntPtr.Size));
            // A null string becomes empty; TryParseVersion then rejects it, so CheckVersions
            // reports a mismatch.
            return Marshal.PtrToStringUTF8(getVersion()) ?? string.Empty;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            throw new SpeechEngineException($"Не удалось загрузить onnxruntime: {error.Message}", error);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetVersionStringDelegate();

    private static class OrtApiProbe
    {
        [DllImport("onnxruntime", EntryPoint = "OrtGetApiBase", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint OrtGetApiBase();
    }

    /// <summary>Сверяет версию загруженной библиотеки onnxruntime с версией управляемой привязки.</summary>
    internal static void CheckVersions(string nativeVersion, Version managedVersion)
    {
        ArgumentNullException.ThrowIfNull(nativeVersion);
        ArgumentNullException.ThrowIfNull(managedVersion);
        // Major and minor must be equal, and the native build must be at least the managed build;
        // a missing Build (-1) counts as 0. For example, native "1.20.1" with managed 1.20.0
        // passes, and "1.19.2" fails.
        if (!TryParseVersion(nativeVersion, out var native) || native.Major != managedVersion.Major || native.Minor != managedVersion.Minor || Math.Max(native.Build, 0) < Math.Max(managedVersion.Build, 0))
        {
            throw new OnnxRuntimeMismatchException(nativeVersion, managedVersion);
        }
    }

    /// <summary>Версией считается начальный префикс строки из цифр и точек.</summary>
    private static bool TryParseVersion(string text, [NotNullWhen(true)] out Version? version)
    {
        // Only the leading digits and dots are used: "1.20.1-dev" parses as 1.20.1, and a string
        // that starts with a letter yields no version.
        var length = 0;
        while (length < text.Length && (char.IsAsciiDigit(text[length]) || text[length] == '.'))
        {
            length++;
        }
        return Version.TryParse(text.AsSpan(0, length), out version) && version.Minor >= 0;
    }

    private static (SessionOptions Options, InferenceSession Session) CreateSession(byte[] model, OverlapProcessingOptions options)
    {
        SessionOptions? sessionOptions = null;
        InferenceSession? session = null;
        try
        {
            // Intra-op threads come from the options; a single inter-op thread and sequential mode
            // keep graph execution on one path.
            sessionOptions = new SessionOptions
            {
                IntraOpNumThreads = options.Threads,
                InterOpNumThreads = 1,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                EnableCpuMemArena = options.UseMemoryArena,
                EnableMemoryPattern = options.UseMemoryPattern,
                LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
            };
            session = new InferenceSession(model, sessionOptions);
            CheckModelShape(session);
            return (sessionOptions, session);
        }
        catch (Exception error)
        {
            session?.Dispose();
            sessionOptions?.Dispose();
            if (error is SpeechEngineException)
            {
                throw;
            }
            throw Translate(error, "создании сессии разделения голосов");
        }
    }

    /// <summary>Модель должна быть именно той: ровно один вход mix и один выход sources.</summary>
    private static void CheckModelShape(InferenceSession session)
    {
        // The input must be exactly one float tensor named mix with rank 2 and a first axis of -1
        // or 1; the output must be one tensor named sources with rank 3 whose second axis is 2.
        if (session.InputMetadata.Count != 1 ||
            !session.InputMetadata.TryGetValue(InputName, out var input) ||
            !IsFloatTensor(input, rank: 2))
        {
            throw new SpeechEngineException("Файл не является моделью разделения голосов (не та модель): ожидался единственный вход mix float [1, ?].");
        }
        if (session.OutputMetadata.Count != 1 ||
            !session.OutputMetadata.TryGetValue(OutputName, out var output) ||
            !IsFloatTensor(output, rank: 3) ||
            output.Dimensions[1] != 2)
        {
            throw new SpeechEngineException("Файл не является моделью разделения голосов (не та модель): ожидался единственный выход sources float [1, 2, ?].");
        }
    }

    /// <summary>Тензор float заданного ранга, первая ось которого динамическая (-1) или единичная.</summary>
    private static bool IsFloatTensor(NodeMetadata metadata, int rank) =>
        metadata.IsTensor &&
        metadata.ElementDataType == TensorElementType.Float &&
        metadata.Dimensions.Length == rank &&
        metadata.Dimensions[0] is -1 or 1;

    /// <summary>Сбой onnxruntime переводится в <see cref="SpeechEngineException"/>.</summary>
    private static SpeechEngineException Translate(Exception error, string action) =>
        new($"Сбой onnxruntime при {action}: {error.Message}", error) { IsOutOfMemory = IsMemoryFailure(error) };

    /// <summary>
    /// onnxruntime reports allocation failures as exceptions with text, so the message is searched
    /// for known memory phrases.
    /// </summary>
    private static bool IsMemoryFailure(Exception error) =>
        error is OutOfMemoryException ||
        error.Message.Contains("Failed to allocate memory", StringComparison.OrdinalIgnoreCase) ||
        error.Message.Contains("bad_alloc", StringComparison.OrdinalIgnoreCase) ||
        error.Message.Contains("bad allocation", StringComparison.OrdinalIgnoreCase) ||
        error.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase) ||
        error.Message.Contains("not enough memory", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public async Task<VoiceSeparation> SeparateAsync(float[] mix, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mix);
        // Both limits apply to the original length, before padding, and are checked before waiting
        // on the gate.
        if (mix.Length == 0)
        {
            throw new ArgumentException("Пустая смесь.", nameof(mix));
        }
        if (mix.Length > _maxSamples)
        {
            throw new ArgumentException($"Смесь длиннее предела разделения: {mix.Length} > {_maxSamples} отсчётов.", nameof(mix));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The token also cancels the wait for the gate, not only the model run.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after getting the gate, so a call queued behind DisposeAsync does not run on
            // a released session.
            ObjectDisposedException.ThrowIf(_disposing, this);
            cancellationToken.ThrowIfCancellationRequested();
            // The gate stays held until the run on the dedicated thread returns.
            return await _thread.RunAsync(() => Run(mix, cancellationToken)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private VoiceSeparation Run(float[] mix, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var length = mix.Length;
        float[] input;
        try
        {
            // Padding beyond mix.Length stays zero, and an allocation failure of the padded copy
            // is reported like an onnxruntime memory failure.
            input = new float[OverlapRules.AlignedLength(length)];
            mix.CopyTo(input, 0);
        }
        catch (OutOfMemoryException error)
        {
            throw Translate(error, "подготовке входа разделения");
        }
        // Checking the padded copy is enough, because the zero padding is always finite.
        if (!AllFinite(input))
        {
            throw new ArgumentException("Смесь содержит NaN или бесконечность.", nameof(mix));
        }

        using var runOptions = new RunOptions();
        // Published before the token is registered: if the token is already cancelled, Register
        // calls Terminate at once, and Terminate must find this run to end it.
        lock (_stateGate)
        {
            _currentRun = runOptions;
        }
        var registration = cancellationToken.Register(state => ((OnnxVoiceSeparator)state!).Terminate(), this);
        try
        {
            try
            {
                // The tensor uses the padded array with shape [1, aligned length].
                using var tensor = OrtValue.CreateTensorValueFromMemory(input, [1, input.Length]);
                using var output = _session.Run(runOptions, InputNames, [tensor], OutputNames);
                return ReadOutput(output[0], length);
            }
            catch (OnnxRuntimeException error)
            {
                // When onnxruntime fails because the run was ended by cancellation, the caller
                // gets OperationCanceledException rather than a SpeechEngineException.
                cancellationToken.ThrowIfCancellationRequested();
                throw Translate(error, "разделении голосов");
            }
            catch (OutOfMemoryException error)
            {
                throw Translate(error, "разделении голосов");
            }
            finally
            {
                // Cleared before runOptions is disposed at the end of the method, so a late
                // Terminate finds nothing to set.
                lock (_stateGate)
                {
                    _currentRun = null;
                }
            }
        }
        finally
        {
            // Disposing the registration waits for a callback that is already running, so
            // Terminate cannot overlap the disposal of runOptions.
            registration.Dispose();
        }
    }

    /// <summary>
    /// Прерывает текущий вызов onnxruntime; вызывается из обработчика отмены.
    /// Блокировка состояния защищает <see cref="_currentRun"/> от одновременной записи.
    /// </summary>
    private void Terminate()
    {
        // Exceptions are logged rather than thrown, so they never reach the code that cancelled
        // the token.
        try
        {
            lock (_stateGate)
            {
                if (_currentRun is { } run)
                {
                    run.Terminate = true;
                }
            }
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Не удалось прервать вызов разделения голосов.");
        }
    }

    private static VoiceSeparation ReadOutput(OrtValue output, int length)
    {
        var shape = output.GetTensorTypeAndShape().Shape;
        // The output must have shape [1, 2, N] with N at least the original length, because
        // padding can only lengthen it.
        if (shape.Length != 3 || shape[0] != 1 || shape[1] != 2 || shape[2] < length)
        {
            throw new SpeechEngineException($"Модель вернула неожиданную форму выхода [{string.Join(", ", shape)}] для входа {length} отсчётов.");
        }
        // checked turns an axis beyond int range into OverflowException instead of a wrong length.
        var aligned = checked((int)shape[2]);
        var data = output.GetTensorDataAsSpan<float>();
        if (data.Length != 2 * aligned)
        {
            throw new SpeechEngineException($"Размер выхода модели {data.Length} не соответствует форме [1, 2, {aligned}].");
        }
        // The data is laid out source by source: with length 1000 and aligned 1024, the first
        // source is [0, 1000) and the second is [1024, 2024).
        var first = data[..length].ToArray();
        var second = data.Slice(aligned, length).ToArray();
        // Non-finite values in either source make the whole result fail.
        if (!AllFinite(first) || !AllFinite(second))
        {
            throw new SpeechEngineException("Модель вернула NaN или бесконечность.");
        }
        return new VoiceSeparation(first, second);
    }

    private static bool AllFinite(ReadOnlySpan<float> values)
    {
        foreach (var value in values)
        {
            if (!float.IsFinite(value))
            {
                return false;
            }
        }
        return true;
    }
}
