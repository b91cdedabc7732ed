using System.Runtime.InteropServices;

namespace torraVik.Core.Models;

/// <summary>
/// Предусловие для запуска без UTF-8 манифеста: нативные библиотеки открывают файлы
/// моделей по пути в ANSI-кодовой странице процесса, и путь с символами вне ASCII
/// им в этом случае недоступен.
/// </summary>
public static class NativePathEncoding
{
    /// <summary>
    /// Истинно, когда ANSI-кодовой страницей процесса стала UTF-8 (например, благодаря
    /// манифесту исполняемого файла), и нативный код открывает путь с любыми символами.
    /// </summary>
    public static bool AnsiIsUtf8 { get; } = ProbeAnsiIsUtf8();

    /// <summary>
    /// Бросает <see cref="ModelPathEncodingException"/>, если <paramref name="path"/> содержит символы вне ASCII
    /// и процесс работает не в UTF-8.
    /// </summary>
    public static void EnsureCompatible(string path)
    {
        EnsureCompatible(path, AnsiIsUtf8);
    }

    internal static void EnsureCompatible(string path, bool ansiIsUtf8)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!ansiIsUtf8 && ContainsNonAscii(path))
        {
            throw new ModelPathEncodingException(path);
        }
    }

    internal static bool ContainsNonAscii(string value)
    {
        foreach (var c in value)
        {
            if (c > 127)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Узнать опытным путём, является ли ANSI-кодовой страницей процесса UTF-8:
    /// <see cref="Marshal.StringToHGlobalAnsi"/> следует этой кодовой странице, и в UTF-8
    /// кириллическая <c>"я"</c> даёт два байта D1 8F и завершающий нуль.
    /// </summary>
    internal static bool ProbeAnsiIsUtf8()
    {
        var probe = Marshal.StringToHGlobalAnsi("я");
        try
        {
            return Marshal.ReadByte(probe, 0) == 0xD1 && Marshal.ReadByte(probe, 1) == 0x8F && Marshal.ReadByte(probe, 2) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(probe);
        }
    }
}

/// <summary>
/// Процесс работает не в UTF-8, а путь к моделям содержит символы вне ASCII:
/// нативная библиотека не откроет такой файл.
/// </summary>
public sealed class ModelPathEncodingException : Exception
{
    public ModelPathEncodingException(string path) : base(
        $"Путь к моделям содержит символы вне ASCII ({path}), а процесс работает не в UTF-8 — нативная библиотека не откроет файл. Запустите `torraVik.Cli.exe` (в нём манифест UTF-8) вместо `dotnet torraVik.Cli.dll` или перенесите модели в путь из латинских букв (`--models`, `TORRAVIK_MODELS_DIR`).")
    {
        Path = path;
    }

    public string Path { get; }
}
