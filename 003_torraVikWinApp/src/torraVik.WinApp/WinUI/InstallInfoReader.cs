using torraVik.WinApp.Services;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Вид установки приложения: запуск из клона репозитория — разработка; установка MSI оставляет рядом с exe файл
/// <see cref="MarkerFileName"/> с культурой установщика; иначе — переносная копия.
/// </summary>
public static class InstallInfoReader
{
    /// <summary>Метка установки MSI рядом с exe: первая строка — культура установщика (ru-RU или en-US).</summary>
    public const string MarkerFileName = "install.msi.txt";

    /// <summary>Читает вид установки для exe из <see cref="AppContext.BaseDirectory"/>.</summary>
    public static InstallInfo Read(AppPaths paths) => Read(paths, AppContext.BaseDirectory);

    /// <summary>Читает вид установки для exe из <paramref name="baseDirectory"/>.</summary>
    public static InstallInfo Read(AppPaths paths, string baseDirectory)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        // Full path without trailing separators, e.g. "C:\App\" becomes "C:\App".
        var folder = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A repository checkout always counts as development, even when a marker file lies next to
        // the exe.
        if (paths.RepositoryRoot is not null)
        {
            return new InstallInfo(AppInstallKind.Development, UpdateManager.InferMsiCulture(), folder);
        }

        var marker = Path.Combine(folder, MarkerFileName);
        string? culture = null;
        try
        {
            // Null means no marker. An empty marker file also yields null and reads as portable; a
            // blank first line yields an empty string and reads as MSI.
            culture = File.Exists(marker) ? File.ReadLines(marker).FirstOrDefault()?.Trim() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Метка есть, но не читается: установка всё равно MSI, культура — по языку интерфейса
            culture = string.Empty;
        }

        if (culture is null)
        {
            return new InstallInfo(AppInstallKind.Portable, UpdateManager.InferMsiCulture(), folder);
        }

        // Only the exact, case-sensitive "ru-RU" or "en-US" is kept; anything else, such as
        // "ru-ru" or an empty line, falls back to the inferred culture.
        return new InstallInfo(
            AppInstallKind.Msi,
            culture is "ru-RU" or "en-US" ? culture : UpdateManager.InferMsiCulture(),
            folder);
    }
}
