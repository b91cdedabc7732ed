/*
 * Maps model files to paths under one models root and manages interrupted downloads, which live
 * under a separate .partial directory keyed by model id. A download is written at PartialPath,
 * with its state file at PartialStatePath; Commit then moves the finished file to FinalPath, while
 * DiscardPartial throws it away. Both remove the state file and prune directories left empty
 * inside .partial. PartialBytes and FreeBytes report disk usage and free space, swallowing I/O and
 * access errors rather than throwing.
 */
namespace torraVik.Core.Models;

/// <summary>
/// Раскладка файлов моделей на диске: финальные файлы лежат под корнем моделей,
/// докачки хранятся отдельно в .partial под тем же корнем.
/// </summary>
public sealed class ModelFileStore
{
    /// <summary>Имя каталога докачек относительно корня моделей.</summary>
    public const string PartialDirectoryName = ".partial";

    /// <summary>Имя архива исходников в каталоге докачек.</summary>
    public const string ArchiveFileName = "archive.tar.bz2";

    /// <summary>
    /// Appended to every partial file path; PartialStatePath relies on each partial path ending
    /// with exactly this suffix.
    /// </summary>
    private const string PartSuffix = ".part";
    private const string StateSuffix = ".part.json";
    /// <summary>
    /// Total number of move attempts, the first included, before the IOException from Commit is
    /// allowed to propagate.
    /// </summary>
    private const int CommitRetries = 3;

    private static readonly TimeSpan CommitRetryDelay = TimeSpan.FromMilliseconds(200);

    public ModelFileStore(string modelsRoot)
    {
        // The root is made absolute once, so every derived path and the ordinal prefix check in
        // RemoveEmptyPartialDirectories compare like with like.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ModelsRoot = Path.GetFullPath(modelsRoot);
    }

    /// <summary>Полный путь корня моделей.</summary>
    public string ModelsRoot { get; }

    /// <summary>Финальный путь файла модели; живет только после успешной записи.</summary>
    public string FinalPath(ModelSpec model, ModelFileSpec file)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(file);
        return Path.Combine(ModelsRoot, VerifiedModelSet.ToNativeSeparators(model.RelativeDirectory), VerifiedModelSet.ToNativeSeparators(file.RelativePath));
    }

    /// <summary>Путь докачки файла; каталоги создаются при обращении.</summary>
    public string PartialPath(ModelSpec model, ModelFileSpec file)
    {
        var path = PartialFilePath(model, file);
        // Only the directory is created here; the partial file itself is left for the caller to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    /// <summary>Путь сопутствующего файла состояния докачки.</summary>
    public string PartialStatePath(ModelSpec model, ModelFileSpec file)
    {
        var path = PartialFilePath(model, file);
        // The partial suffix is swapped, not appended to: for tokens.txt in model X,
        // root/.partial/X/tokens.txt.part becomes root/.partial/X/tokens.txt.part.json.
        return path[..^PartSuffix.Length] + StateSuffix;
    }

    /// <summary>
    /// Переносит проверенную докачку на финальное место одним переименованием (прежний файл заменяется)
    /// и удаляет ее состояние. Занятый файл (антивирус, индексатор) повторяется несколько раз с паузой.
    /// </summary>
    public void Commit(ModelSpec model, ModelFileSpec file)
    {
        var partial = PartialFilePath(model, file);
        var final = FinalPath(model, file);
        // A nested RelativeDirectory may not exist yet on a first install.
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(partial, final, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < CommitRetries && File.Exists(partial))
            {
                // Reached only on attempts 1 and 2, and only while the partial file still exists;
                // a missing source or a third failure rethrows at once.
                Thread.Sleep(CommitRetryDelay);
            }
        }

        // The state file is deleted only after the move succeeds, so a failed Commit keeps the
        // download resumable.
        DeleteQuietly(PartialStatePath(model, file));
        RemoveEmptyPartialDirectories(Path.GetDirectoryName(partial));
    }

    /// <summary>Удаляет докачку и ее состояние вместе с опустевшими каталогами.</summary>
    public void DiscardPartial(ModelSpec model, ModelFileSpec file)
    {
        var path = PartialFilePath(model, file);
        DeleteQuietly(path);
        DeleteQuietly(PartialStatePath(model, file));
        RemoveEmptyPartialDirectories(Path.GetDirectoryName(path));
    }

    /// <summary>Нагрузка на диск докачек хранилища по выбранным моделям, в байтах.</summary>
    public long PartialBytes(IReadOnlyList<ModelSpec> models)
    {
        ArgumentNullException.ThrowIfNull(models);

        long total = 0;
        foreach (var model in models)
        {
            foreach (var file in model.Files)
            {
                try
                {
                    var info = new FileInfo(PartialFilePath(model, file));
                    // A missing partial file counts as zero bytes, and unreadable entries are
                    // skipped, so the total is a lower bound.
                    total += info.Exists ? info.Length : 0L;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }

            // Archive downloads are tracked per model, separately from the per-file partials.
            total += ArchivePartialBytes(model);
        }

        return total;
    }

    private long ArchivePartialBytes(ModelSpec model)
    {
        try
        {
            // Uses the literal ".part" suffix, so this path matches the PartialDirectoryName/Id
            // layout.
            var info = new FileInfo(Path.Combine(ModelsRoot, PartialDirectoryName, model.Id, ArchiveFileName + ".part"));
            return info.Exists ? info.Length : 0L;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    /// <summary>Свободное место на диске каталога моделей; <c>null</c>, если диск не читается.</summary>
    public long? FreeBytes()
    {
        try
        {
            // The root may not exist before the first download, so the search climbs to the
            // nearest existing ancestor; null results when none exists.
            var existingRoot = ModelsRoot;
            while (existingRoot is not null && !Directory.Exists(existingRoot))
            {
                existingRoot = Path.GetDirectoryName(existingRoot);
            }

            return existingRoot is null ? null : new DriveInfo(existingRoot).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private string PartialFilePath(ModelSpec model, ModelFileSpec file)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(file);
        return Path.Combine(ModelsRoot, PartialDirectoryName, model.Id, VerifiedModelSet.ToNativeSeparators(file.RelativePath)) + PartSuffix;
    }

    private void RemoveEmptyPartialDirectories(string? directory)
    {
        // Pruning climbs from the file's directory and can remove .partial itself, but it stops at
        // ModelsRoot, whose path falls outside this prefix.
        var limit = Path.Combine(ModelsRoot, PartialDirectoryName);
        while (directory is not null
               && directory.StartsWith(limit, StringComparison.Ordinal)
               && Directory.Exists(directory))
        {
            try
            {
                // The first non-empty level ends the walk, since every level above it holds that
                // directory too.
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    break;
                }

                Directory.Delete(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                break;
            }

            directory = Path.GetDirectoryName(directory);
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so discarding an absent partial is a
            // no-op.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
