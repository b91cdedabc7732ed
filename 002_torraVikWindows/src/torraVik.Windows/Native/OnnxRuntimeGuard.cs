using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.ML.OnnxRuntime;

namespace torraVik.Windows.Native;

/// <summary>
/// Проверенная загрузка <c>onnxruntime.dll</c> из каталога приложения.
/// </summary>
public static class OnnxRuntimeGuard
{
    /// <summary>Имя библиотеки, которую нужно загрузить движку.</summary>
    public const string LibraryName = "onnxruntime.dll";

    /// <summary>Имя нативной библиотеки sherpa-onnx.</summary>
    internal const string SherpaLibraryName = "sherpa-onnx-c-api";

    /// <summary>
    /// The lock guards the path and handle together, so a reader never sees a path paired with
    /// another copy's handle.
    /// </summary>
    private static readonly Lock Gate = new();
    private static string? _verifiedPath;
    private static nint _verifiedHandle;

    /// <summary>
    /// Проверяет, что в процесс загружен ровно <c>onnxruntime.dll</c> из каталога приложения.
    /// </summary>
    /// <remarks>
    /// Если иной компонент уже загрузил другую копию, распознавание откажется работать, а не подменит бинарник молча.
    /// </remarks>
    public static void EnsureOwnLoaded(string baseDirectory)
    {
        EnsureOwnLoaded(baseDirectory, ProcessModules.Instance);
    }

    internal static void EnsureOwnLoaded(string baseDirectory, IProcessModules modules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(modules);
        var expected = Path.GetFullPath(Path.Combine(baseDirectory, LibraryName));

        using (Gate.EnterScope())
        {
            // A repeat call with the same full path skips Verify. A different base directory runs
            // the check again and replaces both fields.
            if (string.Equals(_verifiedPath, expected, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Verify throws before the fields are assigned, so a failed check leaves the previous
            // state and the next call retries.
            var handle = Verify(expected, modules);
            _verifiedPath = expected;
            _verifiedHandle = handle;
        }
    }

    /// <summary>
    /// Направляет P/Invoke sherpa-onnx через проверку onnxruntime из каталога приложения.
    /// </summary>
    /// <remarks>
    /// Перед каждым разрешением библиотеки резолвер проверяет, что в процесс загружена копия onnxruntime из каталога приложения.
    /// </remarks>
    /// <returns><c>false</c>, если резолвер нельзя установить.</returns>
    public static bool RegisterSherpaResolver(string baseDirectory)
    {
        return RegisterResolver(typeof(SherpaOnnx.OfflineRecognizer).Assembly, baseDirectory, ProcessModules.Instance);
    }

    /// <summary>
    /// Направляет P/Invoke ONNX Runtime и сборки разделителя голосов к единственной проверенной копии onnxruntime.
    /// </summary>
    /// <remarks>
    /// Собственный резолвер ONNX Runtime отключается. Обе сборки получают резолвер, который отдает описатель уже
    /// проверенного модуля вместо повторной загрузки по имени.
    /// </remarks>
    /// <returns><c>false</c>, если резолвер нельзя установить.</returns>
    public static bool RegisterOnnxRuntimeManagedResolver(string baseDirectory)
    {
        // The built-in resolver is turned off so the one below can be installed for this assembly;
        // an assembly accepts only one resolver.
        OrtEnv.DisableDllImportResolver = true;

        // The result is ignored; only the outcome for the ONNX Runtime assembly is returned.
        RegisterResolver(typeof(torraVik.Core.Overlaps.OnnxVoiceSeparator).Assembly, baseDirectory, ProcessModules.Instance, returnVerifiedModule: true);

        return RegisterResolver(typeof(OrtEnv).Assembly, baseDirectory, ProcessModules.Instance, returnVerifiedModule: true);
    }

    internal static bool RegisterResolver(System.Reflection.Assembly assembly, string baseDirectory, IProcessModules modules, bool returnVerifiedModule = false)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var resolver = CreateResolver(baseDirectory, modules, returnVerifiedModule);
        try
        {
            NativeLibrary.SetDllImportResolver(assembly, resolver);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Резолвер для этой сборки уже установлен.
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Возвращает резолвер P/Invoke, который перед каждым разрешением проверяет загруженный onnxruntime.</summary>
    /// <param name="returnVerifiedModule">Отдавать описатель уже загруженного проверенного модуля вместо повторной загрузки по имени.</param>
    /// <remarks>
    /// Описатель отдается только для имени onnxruntime. Остальные имена оставляются стандартному поиску рантайма.
    /// </remarks>
    internal static DllImportResolver CreateResolver(string baseDirectory, IProcessModules modules, bool returnVerifiedModule = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(modules);
        return (libraryName, _, _) =>
        {
            // The check runs on every resolution; after a successful check this is only a path
            // comparison under the lock.
            EnsureOwnLoaded(baseDirectory, modules);
            if (!returnVerifiedModule || !IsOnnxRuntimeName(libraryName))
            {
                // Zero tells the runtime to use its default probing for this name.
                return nint.Zero;
            }

            using (Gate.EnterScope())
            {
                // Zero can appear here only if the state was reset between the check above and
                // this lock.
                if (_verifiedHandle == 0)
                {
                    throw new Core.Speech.SpeechEngineException("Проверенный onnxruntime.dll недоступен.");
                }

                return _verifiedHandle;
            }
        };
    }

    private static bool IsOnnxRuntimeName(string libraryName)
    {
        // The bare name and the name with the extension both match, since an import may use either
        // form.
        return string.Equals(libraryName, "onnxruntime", StringComparison.OrdinalIgnoreCase)
            || string.Equals(libraryName, LibraryName, StringComparison.OrdinalIgnoreCase);
    }

    internal static void ResetForTests()
    {
        using (Gate.EnterScope())
        {
            _verifiedPath = null;
            _verifiedHandle = 0;
        }
    }

    private static nint Verify(string expected, IProcessModules modules)
    {
        if (!modules.FileExists(expected))
        {
            throw new Core.Speech.SpeechEngineException(
                $"Не найден {LibraryName} в каталоге приложения: {expected}. Переустановите torraVik.");
        }

        nint loaded;
        try
        {
            // Only these two load failures are wrapped; other exceptions propagate unchanged.
            loaded = modules.Load(expected);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
        {
            throw new Core.Speech.SpeechEngineException($"Не удалось загрузить {expected}: {ex.Message}", ex);
        }

        // If another copy with the same file name was loaded first, lookup by name can return that
        // copy instead of the one just loaded. Any mismatch is refused.
        var handle = modules.FindByName(LibraryName);
        if (handle == 0 || handle != loaded)
        {
            var foreign = handle == 0 ? null : modules.PathOf(handle);
            var detail = foreign is null ? "." : $": {foreign}.";
            throw new Core.Speech.SpeechEngineException(
                $"В процесс уже загружен другой {LibraryName}{detail} Движку нужен файл из каталога приложения: {expected}.");
        }

        // The handles match, but the module's file must also be the expected path.
        var actual = modules.PathOf(loaded);
        if (actual is null || !string.Equals(Normalize(actual), expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new Core.Speech.SpeechEngineException(
                $"Загружен {LibraryName} не из каталога приложения: {actual ?? "путь неизвестен"}. Ожидался {expected}.");
        }

        return loaded;
    }

    /// <summary>
    /// Приводит путь модуля к виду, сравнимому с ожидаемым путем.
    /// </summary>
    /// <remarks>
    /// <c>GetModuleFileName</c> может вернуть расширенный путь с префиксом <c>\\?\</c>, а ожидаемый путь построен через
    /// <c>Path.GetFullPath</c>. Префикс снимается, затем путь приводится через <c>GetFullPath</c>.
    /// </remarks>
    internal static string Normalize(string path)
    {
        // The UNC form is tested first because it also starts with the plain extended prefix.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // Example: \\?\UNC\srv\share\a.dll becomes \\srv\share\a.dll.
            path = @"\\" + path[@"\\?\UNC\".Length..];
        }
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            path = path[@"\\?\".Length..];
        }

        return Path.GetFullPath(path);
    }
}

/// <summary>
/// Модули процесса через kernel32.
/// </summary>
internal sealed class ProcessModules : IProcessModules
{
    public static readonly ProcessModules Instance = new();

    /// <summary>
    /// 260 is the classic MAX_PATH; 32 * 1024 = 32768 characters is the extended-length path limit.
    /// </summary>
    private const int InitialPathLength = 260;

    private const int MaxPathLength = 32 * 1024;

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public nint Load(string fullPath)
    {
        return NativeLibrary.Load(fullPath);
    }

    public nint FindByName(string moduleName)
    {
        return OnnxRuntimeNative.GetModuleHandle(moduleName);
    }

    public unsafe string? PathOf(nint module)
    {
        return ReadModulePath(buffer =>
        {
            fixed (char* pointer = buffer)
            {
                return OnnxRuntimeNative.GetModuleFileName(module, pointer, (uint)buffer.Length);
            }
        });
    }

    /// <summary>
    /// Прочитать путь, удваивая размер буфера.
    /// </summary>
    /// <remarks>
    /// Вызов возвращает число записанных символов, а не нужный размер. Заполненный целиком буфер неотличим от пути длиной
    /// ровно с него, поэтому чтение останавливается, только когда буфера заведомо достало.
    /// </remarks>
    internal static string? ReadModulePath(ModuleFileNameReader read)
    {
        ArgumentNullException.ThrowIfNull(read);

        var capacity = InitialPathLength;
        while (true)
        {
            var buffer = new char[capacity];
            var length = read(buffer);
            // Zero means the call failed; null is returned instead of throwing.
            if (length == 0)
            {
                return null;
            }

            // A length equal to the capacity may be a truncated path. Example: 260 filled goes to
            // 520, then 1040, and so on up to 32768. A full 32768 gives null.
            if (length < capacity)
            {
                return new string(buffer, 0, (int)length);
            }

            // Путь мог быть обрезан: буфер удваивается, пока не достигнут предел.
            if (capacity >= MaxPathLength)
            {
                return null;
            }

            capacity = Math.Min(capacity * 2, MaxPathLength);
        }
    }
}

/// <summary>
/// Объявления kernel32 для проверки загрузки модулей.
/// </summary>
internal static partial class OnnxRuntimeNative
{
    /// <summary>
    /// Both imports load kernel32 from System32 only.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static unsafe partial nint GetModuleHandle(string moduleName);

    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static unsafe partial uint GetModuleFileName(nint module, char* fileName, uint size);
}
