/*
 * Turns four development environment variables, read through an injected lookup and trimmed, into
 * first-run wizard options, but only when the app runs from a repository clone. When no variable
 * is set, the shared None instance is returned. Outside a clone, a copy of None is returned with
 * one note. Otherwise each variable is checked on its own: an invalid one is dropped with a note
 * in Notes, and valid ones still apply. Paths are made absolute and checked case-insensitively
 * against whole path segments.
 */
using System.Globalization;

namespace torraVik.WinApp.Services;

/// <summary>Переменные разработки из README для мастера первого запуска. В установленной сборке игнорируются.</summary>
public sealed record FirstRunDevOptions(
    bool SkipFirstRun,
    string? ModelSourceDirectory,
    long? ModelSourceBytesPerSecond,
    IReadOnlyList<string>? OpenFiles)
{
    public const string FirstRunVariable = "TALVETEC_DEV_FIRST_RUN";
    public const string ModelSourceDirVariable = "TALVETEC_DEV_MODEL_SOURCE_DIR";
    public const string ModelSourceRateVariable = "TALVETEC_DEV_MODEL_SOURCE_RATE";
    public const string OpenFilesVariable = "TALVETEC_DEV_OPEN_FILES";
    /// <summary>Минимальная скорость копирования, байт в секунду.</summary>
    public const long MinimumBytesPerSecond = 1024 * 1024;

    /// <summary>
    /// Shared empty result. Callers that need notes take a `with` copy, so the shared instance
    /// stays unchanged.
    /// </summary>
    public static FirstRunDevOptions None { get; } = new(false, null, null, null);

    public IReadOnlyList<string> Notes { get; init; } = [];

    public static FirstRunDevOptions Resolve(AppPaths paths, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        var skip = Normalize(getEnvironmentVariable(FirstRunVariable));
        var modelSource = Normalize(getEnvironmentVariable(ModelSourceDirVariable));
        var rate = Normalize(getEnvironmentVariable(ModelSourceRateVariable));
        var openFiles = Normalize(getEnvironmentVariable(OpenFilesVariable));
        // If none of the variables is set, no notes are produced.
        if (skip is null && modelSource is null && rate is null && openFiles is null)
        {
            return None;
        }

        var repository = paths.RepositoryRoot;
        if (repository is null)
        {
            // Outside a clone, even valid values are dropped.
            return None with
            {
                Notes = ["Переменные разработки действуют только из клона репозитория: " +
                         "TALVETEC_DEV_FIRST_RUN, TALVETEC_DEV_MODEL_SOURCE_DIR, TALVETEC_DEV_MODEL_SOURCE_RATE и TALVETEC_DEV_OPEN_FILES игнорируются."],
            };
        }

        var notes = new List<string>();
        var skipFirstRun = false;
        if (skip is not null)
        {
            // The match ignores case, so "SKIP" is accepted, while "yes" only adds a note.
            if (string.Equals(skip, "skip", StringComparison.OrdinalIgnoreCase))
            {
                skipFirstRun = true;
            }
            else
            {
                notes.Add($"{FirstRunVariable} игнорируется: допустимо только значение skip.");
            }
        }

        // On success the stored path is the normalized absolute path, not the raw value.
        var source = modelSource is null ? null : InsideAny(repository, modelSource, ["models", "temp"]);
        if (modelSource is not null && source is null)
        {
            notes.Add($"{ModelSourceDirVariable} игнорируется: каталог должен лежать внутри models или temp клона репозитория.");
        }

        long? bytesPerSecond = null;
        // Скорость только в формате счисления.
        if (rate is not null)
        {
            // NumberStyles.None rejects a sign, spaces, separators and decimals. For example,
            // "1048576" passes, but "+2000000" and "1 048 576" do not. "1000" is below the
            // minimum. A number that overflows long makes TryParse fail, which leads to the same
            // note.
            if (long.TryParse(rate, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= MinimumBytesPerSecond)
            {
                bytesPerSecond = parsed;
            }
            else
            {
                notes.Add($"{ModelSourceRateVariable} игнорируется: нужно целое число байт в секунду не меньше {MinimumBytesPerSecond}.");
            }
        }

        IReadOnlyList<string>? files = null;
        if (openFiles is not null)
        {
            files = ParseFiles(repository, openFiles);
            if (files is null)
            {
                notes.Add($"{OpenFilesVariable} игнорируется: все файлы должны лежать внутри клона репозитория.");
            }
        }

        return new FirstRunDevOptions(skipFirstRun, source, bytesPerSecond, files) { Notes = notes };
    }

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Полный путь, если он равен одному из корней или лежит внутри него; иначе — null.</summary>
    private static string? InsideAny(string repository, string requested, string[] roots)
    {
        // A relative value resolves against the process's current directory, not the repository.
        var full = FullPath(requested);
        if (full is null)
        {
            return null;
        }

        foreach (var root in roots)
        {
            // The root is compared either exactly or with a separator appended. With the
            // repository at C:\repo, C:\repo\models\small passes, but C:\repo\models-old fails.
            var rootPath = Path.GetFullPath(Path.Combine(repository, root))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(full, rootPath, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }
        }

        return null;
    }

    private static IReadOnlyList<string>? ParseFiles(string repository, string value)
    {
        // Слэш в префиксе выравнивает границу по сегменту пути: точки «/t» здесь быть не должно.
        var prefix = Path.GetFullPath(repository).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var files = new List<string>();
        // Только «;»: на Windows имя файла может содержать запятую.
        foreach (var item in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var full = FullPath(item);
            // One bad entry rejects the whole list. The repository root itself also fails, because
            // its trimmed form lacks the trailing separator that the prefix has.
            if (full is null || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            files.Add(full);
        }

        // A value made only of separators, such as ";;", leaves no entries and is treated like a
        // rejected list.
        return files.Count == 0 ? null : files;
    }

    private static string? FullPath(string path)
    {
        try
        {
            // Trailing separators are trimmed so "models\" equals the root. Malformed or overlong
            // paths yield null, which callers treat as lying outside.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
