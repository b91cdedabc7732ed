/*
 * Writes an export durably: the transcript is rendered into a randomly named temporary file beside
 * the target, flushed to disk, then renamed into place according to ExportFileMode. WriteAsync
 * moves the work onto the thread pool, and WriteCore resolves the path, writes through WriteTemp
 * and moves through MoveToTarget. Once the move succeeds the temp name is cleared so the finally
 * block leaves the result in place. On any other failure the temporary file is deleted, and unless
 * the exception is already an ExportFileException or a cancellation, Translate classifies it into
 * an ExportFileError with a user-facing message.
 */
using System.Security.Cryptography;

namespace torraVik.Core.Export;

/// <summary>Result of a durable export write.</summary>
public sealed record ExportFileResult(string Path, ExportFormat Format, long Bytes, int Utterances);

/// <summary>A classified durable-export failure without adapter-specific State mapping.</summary>
public sealed class ExportFileException(ExportFileError error, string path, string message,
        Exception? innerException = null)
    : IOException(message, innerException)
{
    /// <summary>
    /// Category set by Translate or AlreadyExists, for callers to map onto their own state.
    /// </summary>
    public ExportFileError Error { get; } = error;

    public string Path { get; } = path;
}

public static class ExportFile
{
    /// <summary>
    /// Highest suffix tried in UniqueName mode: the plain name, then " (2)" through " (999)".
    /// </summary>
    private const int MaxUniqueNumber = 999;
    private const int FileBufferSize = 64 * 1024;
    /// <summary>
    /// HResult values that Translate uses to separate sharing or lock conflicts and full disks from
    /// other IO errors; NoSpaceErrno is compared against the same HResult property.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);
    private const int NoSpaceErrno = 28;

    public static Task<ExportFileResult> WriteAsync(ExportDocument document, ExportFormat format, string path,
        ExportFileMode mode, CancellationToken cancellationToken)
    {
        return WriteAsync(document, format, path, mode, cancellationToken, null);
    }

    /// <summary>
    /// decorateStream, when given, wraps the temporary file stream and receives every write, while
    /// the reported size still comes from the underlying file.
    /// </summary>
    internal static Task<ExportFileResult> WriteAsync(ExportDocument document, ExportFormat format, string path,
        ExportFileMode mode, CancellationToken cancellationToken, Func<Stream, Stream>? decorateStream)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(path);
        // An already-cancelled token yields a cancelled task without starting any work; after that
        // the token is observed only inside WriteCore, not by Task.Run.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<ExportFileResult>(cancellationToken);
        }

        return Task.Run(() => WriteCore(document, format, path, mode, cancellationToken, decorateStream),
            CancellationToken.None);
    }

    private static ExportFileResult WriteCore(ExportDocument document, ExportFormat format, string path,
        ExportFileMode mode, CancellationToken cancellationToken, Func<Stream, Stream>? decorateStream)
    {
        // Called before the try, so an ExportFileException from path resolution reaches the caller
        // without a second translation.
        var full = ResolvePath(path);
        string? temp = null;
        try
        {
            var directory = Path.GetDirectoryName(full);
            Directory.CreateDirectory(directory!);
            // The temp file sits in the target's directory, named after it plus 8 random hex
            // characters, so report.docx becomes report.docx.<hex>.tmp and the final move stays
            // within one directory.
            temp = Path.Combine(directory!,
                $"{Path.GetFileName(full)}.{RandomNumberGenerator.GetHexString(8, lowercase: true)}.tmp");

            var bytes = WriteTemp(document, format, temp, cancellationToken, decorateStream);
            // A cancellation that arrives after the write but before the move still discards the
            // file.
            cancellationToken.ThrowIfCancellationRequested();

            var result = MoveToTarget(temp, full, mode);
            // Clearing temp after a successful move keeps the finally block from deleting the
            // now-final file.
            temp = null;
            return new ExportFileResult(result, format, bytes, document.Lines.Count);
        }
        catch (Exception ex) when (ex is not ExportFileException and not OperationCanceledException)
        {
            throw Translate(ex, full);
        }
        finally
        {
            DeleteQuietly(temp);
        }
    }

    private static string ResolvePath(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // A full path ending in a separator, such as out/, names a directory and is rejected
            // as InvalidPath.
            if (Path.EndsInDirectorySeparator(full))
            {
                throw new ExportFileException(ExportFileError.InvalidPath, full,
                    $"Недопустимый путь: {full} (указан каталог, а не файл)");
            }

            return full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // GetFullPath failed here, so the caller's original string is used in the message.
            throw Translate(ex, path);
        }
    }

    private static long WriteTemp(ExportDocument document, ExportFormat format, string temp,
        CancellationToken cancellationToken, Func<Stream, Stream>? decorateStream)
    {
        // CreateNew fails rather than reusing an existing file, and FileShare.None keeps other
        // openers out while writing.
        using var file = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            FileBufferSize);
        var destination = decorateStream is null ? file : decorateStream(file);
        TranscriptExport.Write(document, format, destination, cancellationToken);
        // The wrapper is flushed first so its buffered bytes reach the file, then the file is
        // flushed through to disk before its length is read and it is moved.
        destination.Flush();
        file.Flush(flushToDisk: true);
        return file.Length;
    }

    private static string MoveToTarget(string temp, string full, ExportFileMode mode)
    {
        switch (mode)
        {
            case ExportFileMode.Overwrite:
                File.Move(temp, full, overwrite: true);
                return full;

            case ExportFileMode.FailIfExists:
                try
                {
                    File.Move(temp, full);
                    return full;
                }
                catch (IOException ex) when (File.Exists(full))
                {
                    throw AlreadyExists(full, ex);
                }

            case ExportFileMode.UniqueName:
                return MoveToUniqueName(temp, full);

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Неизвестный режим записи.");
        }
    }

    private static string MoveToUniqueName(string temp, string full)
    {
        for (var number = 1; number <= MaxUniqueNumber; number++)
        {
            // The first candidate is the requested name itself; notes.docx is followed by notes
            // (2).docx, notes (3).docx and so on.
            var candidate = number == 1 ? full : WithNumber(full, number);
            try
            {
                File.Move(temp, candidate);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
            {
            }
        }

        // All 999 names are taken: the error names the original path, and WriteCore's finally
        // deletes the temp file.
        throw AlreadyExists(full, null);
    }

    private static string WithNumber(string full, int number)
    {
        var directory = Path.GetDirectoryName(full);
        var stem = Path.GetFileNameWithoutExtension(full);
        var extension = Path.GetExtension(full);
        // The invariant culture formats the number; the extension keeps its dot, and a name
        // without one gets only the suffix.
        return Path.Combine(directory!, string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{stem} ({number}){extension}"));
    }

    private static ExportFileException AlreadyExists(string path, Exception? inner) =>
        new(ExportFileError.AlreadyExists, path, $"Файл уже есть: {path}. Перезаписать — --force", inner);

    private static ExportFileException Translate(Exception ex, string path)
    {
        // Arm order matters: DirectoryNotFoundException and PathTooLongException derive from
        // IOException, so they must be matched before the generic IOException arms; anything
        // unmatched becomes IoError carrying the original message, and the source exception is
        // kept as inner.
        var (error, message) = ex switch
        {
            UnauthorizedAccessException => (ExportFileError.AccessDenied,
                $"Нет доступа к файлу {path}: он открыт в другой программе (например, Word) или защищён от записи"),
            ArgumentException or NotSupportedException or PathTooLongException or DirectoryNotFoundException =>
                (ExportFileError.InvalidPath, $"Недопустимый путь: {path} ({ex.Message})"),
            IOException when IsSharingViolation(ex) => (ExportFileError.InUse,
                $"Файл открыт в другой программе: {path}. Закройте его и повторите"),
            IOException when IsDiskFull(ex) => (ExportFileError.DiskFull, $"Недостаточно места на диске для {path}"),
            _ => (ExportFileError.IoError, $"Не удалось записать {path}: {ex.Message}"),
        };

        return new ExportFileException(error, path, message, ex);
    }

    private static bool IsSharingViolation(Exception ex) =>
        ex.HResult is SharingViolation or LockViolation;

    private static bool IsDiskFull(Exception ex) =>
        ex.HResult is DiskFull or HandleDiskFull or NoSpaceErrno;

    private static void DeleteQuietly(string? path)
    {
        // Null means no temp file was created yet or it has already been moved into place.
        if (path is null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The temporary name is deliberately unpredictable, so it can signal only this attempt.
        }
    }
}
