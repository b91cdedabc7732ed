/*
 * Zeroes files and then deletes them, singly or as a whole directory tree, and totals the bytes
 * handled. Erase overwrites first and calls the optional BeforeDelete hook only after a successful
 * overwrite. It then deletes the file whether or not the overwrite worked. The overwrite and the
 * delete both retry on sharing or lock violations, pausing between tries. EraseDirectory merges
 * the per-file results with Plus and then removes the directory itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace torraVik.Core.Storage;

/// <summary>
/// Problems hold failures and Notes hold remarks that are not failures, such as a deletion without
/// overwrite; BytesNotOverwritten is the part of Bytes that was deleted without zeroing.
/// </summary>
internal sealed record EraseResult(
    long Bytes,
    long BytesNotOverwritten,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Notes)
{
    public static EraseResult None { get; } = new(0, 0, Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// Notes are ignored here, so a file deleted without overwrite still counts as clean.
    /// </summary>
    public bool IsClean => Problems.Count == 0;

    public EraseResult Plus(EraseResult other) => new(
        Bytes + other.Bytes,
        BytesNotOverwritten + other.BytesNotOverwritten,
        [.. Problems, .. other.Problems],
        [.. Notes, .. other.Notes]);
}

internal sealed record EraseHooks
{
    /// <summary>
    /// Открытие файла на перезапись. Если не задано, файл открывается через FileStream.
    /// </summary>
    public Func<string, Stream>? OpenForOverwrite { get; init; }

    /// <summary>
    /// Вызывается перед удалением файла, только если перезапись удалась.
    /// </summary>
    public Action<string>? BeforeDelete { get; init; }

    /// <summary>
    /// Пауза между попытками, если другой процесс держит файл.
    /// </summary>
    public TimeSpan? RetryDelay { get; init; }
}

/// <summary>
/// Уничтожает файл так, чтобы его содержимое нельзя было восстановить обычными средствами.
/// Перезаписывает данные нулями, и только после этого удаляет файл и его каталог.
/// </summary>
internal static class SecureFileErase
{
    private const int BlockBytes = 1024 * 1024;
    private const int Retries = 3;
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// One shared block that is only ever read, so every write reuses it instead of allocating.
    /// </summary>
    private static readonly byte[] Zeros = new byte[BlockBytes];

    public static EraseResult Erase(string path, EraseHooks? hooks = null)
    {
        long length;
        try
        {
            // A missing file is treated as already erased and adds nothing to the totals.
            if (!File.Exists(path)) return EraseResult.None;
            length = new FileInfo(path).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Failed($"{path}: {e.Message}");
        }

        var overwritten = TryOverwrite(path, hooks, out var skipped);

        if (overwritten) hooks?.BeforeDelete?.Invoke(path);

        var deleteProblem = TryDelete(path, hooks);
        // When the delete fails, the result reports zero bytes even if the overwrite succeeded,
        // because the file still exists.
        if (deleteProblem is not null) return Failed($"{path}: {deleteProblem}");

        if (!overwritten)
        {
            // Перезапись не вышла, но файл всё равно удалён: отмечаем это в заметках.
            return new EraseResult(length, length, Array.Empty<string>(),
                [$"{path}: удалён без перезаписи ({skipped})"]);
        }

        return new EraseResult(length, 0, Array.Empty<string>(), Array.Empty<string>());
    }

    public static EraseResult EraseDirectory(string path, EraseHooks? hooks = null)
    {
        List<string> files;
        try
        {
            if (!Directory.Exists(path)) return EraseResult.None;
            // The list is built in full before any file is erased, so deleting files cannot
            // disturb the enumeration.
            files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Failed($"{path}: {e.Message}");
        }

        var result = EraseResult.None;
        foreach (var file in files) result = result.Plus(Erase(file, hooks));

        var problems = new List<string>(result.Problems);
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // файлы внутри уже обработаны, не удалился только каталог
            problems.Add($"{path}: каталог не удалён: {e.Message}");
        }
        // Byte counts and notes from the files are kept, and only the problem list gains the
        // directory failure.
        return result with { Problems = problems };
    }

    private static EraseResult Failed(string problem) =>
        new(0, 0, [problem], Array.Empty<string>());

    private static bool TryOverwrite(string path, EraseHooks? hooks, out string failure)
    {
        var delay = hooks?.RetryDelay ?? DefaultRetryDelay;
        // Attempts 0 to 2 pause and loop on a sharing violation; on attempt 3 the filter fails and
        // the general catch reports the error.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // FileMode.Open: отсутствующий файл не создаётся заново
                using var stream = hooks?.OpenForOverwrite?.Invoke(path)
                    ?? new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1);
                WriteZeros(stream);
                failure = null!;
                return true;
            }
            catch (FileNotFoundException)
            {
                failure = null!;
                return true; // исчез между проверкой и открытием — цель достигнута
            }
            catch (IOException e) when (IsSharingViolation(e) && attempt < Retries)
            {
                Pause(delay);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                failure = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Пишет нули блоками по BlockBytes поверх всего содержимого и сбрасывает данные на диск.
    /// </summary>
    private static void WriteZeros(Stream stream)
    {
        // Writing starts at the stream's current position, which is the start of a freshly opened
        // stream; a 2.5 MiB file is written as 1 MiB, 1 MiB and 0.5 MiB.
        long remaining = stream.Length;
        while (remaining > 0)
        {
            var chunk = (int)Math.Min(remaining, BlockBytes);
            stream.Write(Zeros, 0, chunk);
            remaining -= chunk;
        }
        // Flush(true) also asks the operating system to push its cache to the device, not only the
        // stream buffer.
        if (stream is FileStream fs) fs.Flush(flushToDisk: true);
        else stream.Flush();
    }

    private static string? TryDelete(string path, EraseHooks? hooks)
    {
        var delay = hooks?.RetryDelay ?? DefaultRetryDelay;
        for (var attempt = 0; ; attempt++)
        {
            try { File.Delete(path); return null; }
            catch (IOException e) when (IsSharingViolation(e) && attempt < Retries)
            {
                Pause(delay);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return e.Message;
            }
        }
    }

    private static void Pause(TimeSpan delay)
    {
        // A zero or negative delay retries at once without sleeping.
        if (delay > TimeSpan.Zero) Thread.Sleep(delay);
    }

    /// <summary>
    /// The low 16 bits of the HResult hold the Win32 error code, so masking with 0xFFFF isolates
    /// the value compared against the two constants.
    /// </summary>
    private static bool IsSharingViolation(IOException error) =>
        (error.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation;
}
