/*
 * Downloads one release file into an updates directory with resume support and verifies it before
 * it gets its final name. DownloadInstallerAsync validates the file entry, takes the download slot
 * and links cancellation with the client lifetime. DownloadCoreAsync turns every outcome,
 * exceptions included, into an InstallerDownloadResult. RunSourcesAsync prepares the directory,
 * returns at once if a verified copy already exists, checks free space, then tries sources in
 * resume order. Transfer into a .part file with a .part.json state file is delegated to
 * ResumableTransfer, and only a result whose length and SHA-256 match the manifest is moved over
 * the final path.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using torraVik.Core.Update;

namespace torraVik.Network.Updates;

public sealed partial class UpdateClient
{
    /// <summary>
    /// Докачка <paramref name="file"/> выпуска <paramref name="version"/> под именем
    /// <b><see cref="UpdateFile.Name"/></b> в <paramref name="updatesDirectory"/>.
    /// Длина и отпечаток сверяются с <see cref="UpdateFile.Size"/> и
    /// <see cref="UpdateFile.Sha256"/> до того, как файл получит окончательное имя.
    /// </summary>
    /// <returns><see cref="InstallerDownloadState.Success"/> с точным путём на диске.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="updatesDirectory"/> пуст или у файла нет допустимого имени,
    /// отпечатка или положительной длины.
    /// </exception>
    public async Task<InstallerDownloadResult> DownloadInstallerAsync(
        ProductVersion version,
        UpdateFile file,
        string updatesDirectory,
        IProgress<InstallerDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentException.ThrowIfNullOrWhiteSpace(updatesDirectory);
        // Name идёт в Path.Combine и в имена временных файлов: '..' увёл бы из каталога.
        if (!UpdateJson.IsValidFileName(file.Name) || !UpdateJson.IsValidSha256(file.Sha256) || file.Size <= 0)
        {
            // Thrown before Enter, so a bad entry fails without taking the download slot.
            throw new ArgumentException(
                "Файл выпуска не по правилам манифеста (имя, SHA-256, размер).",
                nameof(file));
        }

        Enter(check: false);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            // The directory is made absolute once, and the final, part and state paths all derive
            // from it.
            return await DownloadCoreAsync(
                version, file, Path.GetFullPath(updatesDirectory), progress, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            Leave(check: false);
        }
    }

    private async Task<InstallerDownloadResult> DownloadCoreAsync(
        ProductVersion version,
        UpdateFile file,
        string directory,
        IProgress<InstallerDownloadProgress>? progress,
        CancellationToken token)
    {
        var started = _time.GetTimestamp();
        // The part and state paths are the final path plus a suffix; SourcesForResume and
        // CommitAsync rely on this pairing to find the in-progress data.
        var finalPath = Path.Combine(directory, file.Name);
        var partPath = finalPath + PartSuffix;
        var statePath = finalPath + StateSuffix;
        // Progress goes through ProgressAdapter only when the caller supplied a sink; the total is
        // set to the manifest size up front.
        var reporter = new ProgressReporter(
            progress is null ? null : new ProgressAdapter(progress), _time, _options.ProgressInterval);
        reporter.SetTotal(file.Size);

        InstallerDownloadResult result;
        try
        {
            result = await RunSourcesAsync(
                version, file, directory, finalPath, partPath, statePath, reporter, token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Остановка — результат с <c>Cancelled</c>, а не исключение.
            result = new(InstallerDownloadState.Cancelled, InstallerDownloadError.None, null, null, 0L);
        }
        catch (DownloadFailure failure)
        {
            result = Failed(failure);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Raw disk exceptions are wrapped like other disk failures, with no required-space
            // figure.
            result = Failed(DownloadFailure.FromDisk(exception, 0L));
        }
        catch (Exception exception)
        {
            // Any other exception still yields a Failed result with IoError; only its type name is
            // logged.
            _logger.LogError("Скачивание обновления: непредвиденный сбой ({ErrorType})", exception.GetType().Name);
            result = new(InstallerDownloadState.Failed, InstallerDownloadError.IoError, null, null, 0L);
        }

        _logger.LogInformation(
            "Скачивание обновления: версия {Version}, итог {Outcome}, {ElapsedMs} мс",
            version, result.State == InstallerDownloadState.Failed ? $"{result.State}/{result.Error}" : result.State.ToString(),
            ElapsedMs(started));
        return result;
    }

    /// <summary>
    /// RequiredFreeBytes is non-zero only when the failure carries one, as the disk-full shortfall
    /// from CheckFreeSpace does.
    /// </summary>
    private static InstallerDownloadResult Failed(DownloadFailure failure) =>
        new(InstallerDownloadState.Failed, Map(failure.Error), failure.HttpStatus, null, failure.RequiredFreeBytes);

    private async Task<InstallerDownloadResult> RunSourcesAsync(
        ProductVersion version,
        UpdateFile file,
        string directory,
        string finalPath,
        string partPath,
        string statePath,
        ProgressReporter reporter,
        CancellationToken token)
    {
        // Directory problems surface as DownloadFailure and end the download before any file check
        // or source is tried.
        PrepareDirectory(directory);
        // A file already at the final path with matching length and hash is returned as Success
        // without any request. Progress is still completed so listeners see the finished state,
        // attributed to the first source.
        if (await IsVerifiedAsync(finalPath, file, token).ConfigureAwait(false))
        {
            reporter.CompleteBytes(file.Size);
            reporter.Enter(
                torraVik.Network.Models.ModelDownloadState.Completed,
                null,
                file.Name,
                _sources.FirstOrDefault()?.Name);
            return new(InstallerDownloadState.Success, InstallerDownloadError.None, null, finalPath, 0L);
        }

        // Checked once before the loop, counting bytes already in the part file.
        CheckFreeSpace(file, directory, partPath);
        DownloadFailure? lastFailure = null;
        // Each source starts with its current-progress counter reset; bytes already on disk stay
        // in the shared part and state files for ResumableTransfer to pick up.
        foreach (var source in SourcesForResume(partPath, statePath))
        {
            token.ThrowIfCancellationRequested();
            reporter.ResetCurrent();
            reporter.Enter(
                torraVik.Network.Models.ModelDownloadState.Downloading, null, file.Name, source.Name);
            var target = new TransferTarget(
                source.FileUri(version, file.Name), source.Name, partPath, statePath, file.Size,
                () => DeleteQuietly(partPath, statePath));
            try
            {
                var transfer = await _transfer
                    .RunAsync(
                        target,
                        reporter.SetCurrent,
                        (failure, attempt) => LogFailure(failure, source, attempt),
                        token)
                    .ConfigureAwait(false);
                // Length and hash must both match exactly, compared ordinally so letter case
                // matters, before the part file may be committed.
                if (transfer.Bytes != file.Size
                    || !string.Equals(transfer.Sha256, file.Sha256, StringComparison.Ordinal))
                {
                    // Иначе повтор возобновился бы с тех же неверных байтов.
                    DeleteQuietly(partPath, statePath);
                    throw new DownloadFailure(
                        torraVik.Network.Models.ModelDownloadError.HashMismatch, null, false, false, 0L);
                }

                await CommitAsync(partPath, statePath, finalPath, token).ConfigureAwait(false);
                reporter.CompleteBytes(file.Size);
                reporter.Enter(
                    torraVik.Network.Models.ModelDownloadState.Completed, null, file.Name, source.Name);
                _logger.LogInformation(
                    "Скачивание обновления: источник {Source}: {Bytes} Б проверены, докачка с {ResumeFrom}",
                    source.Name, transfer.Bytes, transfer.ResumeFrom);
                return new(InstallerDownloadState.Success, InstallerDownloadError.None, null, finalPath, 0L);
            }
            catch (DownloadFailure failure) when (!failure.Fatal)
            {
                // A hash mismatch has its partial data removed again and is logged here, so the
                // next source starts from zero rather than resuming bad bytes.
                if (failure.Error == torraVik.Network.Models.ModelDownloadError.HashMismatch)
                {
                    DeleteQuietly(partPath, statePath);
                    LogFailure(failure, source, attempt: 1);
                }

                // Non-fatal failures move on to the next source; a fatal one is not caught here
                // and ends the download.
                lastFailure = failure;
            }
        }

        // Reached when every source failed; the last source's failure is reported. With an empty
        // source list, HttpError is reported.
        throw lastFailure ?? new DownloadFailure(
            torraVik.Network.Models.ModelDownloadError.HttpError, null, false, false, 0L);
    }

    /// <summary>
    /// Начатый файл докачивается сперва с того источника, с которого его начали;
    /// остальные — следом в прежнем порядке.
    /// </summary>
    private IEnumerable<UpdateSource> SourcesForResume(string partPath, string statePath)
    {
        // Reordering needs more than one source, an existing part file and a readable state naming
        // a known source; otherwise the configured order stands. Example: sources A, B, C with a
        // part started on C give C, A, B; a part started on A leaves A, B, C.
        if (_sources.Count > 1 && File.Exists(partPath))
        {
            var state = PartState.TryRead(statePath);
            if (state is not null)
            {
                var resumed = _sources.FirstOrDefault(s => s.Name == state.Mirror);
                if (resumed is not null && !ReferenceEquals(resumed, _sources[0]))
                {
                    _logger.LogInformation(
                        "Скачивание обновления: докачка начатого с источника {Source}", resumed.Name);
                    return [resumed, .. _sources.Where(s => !ReferenceEquals(s, resumed))];
                }
            }
        }

        return _sources;
    }

    /// <summary>
    /// Каталог создаётся и проверяется пробной записью; отказ здесь — отказ скачивания.
    /// </summary>
    private static void PrepareDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // Пробная запись: созданный каталог ещё не значит, что в него можно писать.
            var marker = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.Create(marker).Dispose();
            File.Delete(marker);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Access errors, and I/O errors that left the directory missing, become AccessDenied;
            // other I/O errors become disk failures.
            throw exception is UnauthorizedAccessException || !Directory.Exists(directory)
                ? new DownloadFailure(
                    torraVik.Network.Models.ModelDownloadError.AccessDenied, null, false, true, 0L)
                : DownloadFailure.FromDisk(exception, 0L);
        }
    }

    private void CheckFreeSpace(UpdateFile file, string directory, string partPath)
    {
        // A part file longer than the expected size counts only up to file.Size; if its length
        // cannot be read, no partial data is assumed.
        var partial = 0L;
        try
        {
            var inFlight = new FileInfo(partPath);
            partial = inFlight.Exists ? Math.Min(inFlight.Length, file.Size) : 0L;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        var required = UpdateSpace.Required(file.Size, partial, file.InstalledSize);
        var free = _seams.FreeBytes(directory);
        // When the free space is unknown (null), the check is skipped.
        if (free is { } bytes && bytes < required)
        {
            // Точный недостаток уходит в результат: не «мало», а сколько не хватает.
            throw new DownloadFailure(
                torraVik.Network.Models.ModelDownloadError.DiskFull, null, false, true, required - bytes);
        }
    }

    /// <summary>
    /// Уже скачанный файл той же длины и с тем же отпечатком. Файл с другой длиной
    /// или отпечатком удаляется здесь же, сбой диска оставляет его до следующей попытки.
    /// </summary>
    private static async Task<bool> IsVerifiedAsync(
        string path,
        UpdateFile file,
        CancellationToken token)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }

            if (info.Length == file.Size)
            {
                var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                await using (stream.ConfigureAwait(false))
                {
                    var hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
                    if (string.Equals(Convert.ToHexStringLower(hash), file.Sha256, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            // Reached when the length differs or the hash does not match; the stale file is
            // removed so the new download can take its name.
            File.Delete(path);
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the part file over the final path, replacing any existing file, then drops the state
    /// file. An I/O or access error is retried after CommitPause, up to CommitAttempts tries. With
    /// 3 tries that means at most two 200 ms waits before the error becomes a disk failure. The
    /// delay observes the token, so cancellation ends the retries.
    /// </summary>
    private async Task CommitAsync(string partPath, string statePath, string finalPath, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(partPath, finalPath, overwrite: true);
                DeleteQuietly(statePath);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= CommitAttempts)
                {
                    throw DownloadFailure.FromDisk(exception, 0L);
                }
            }

            await Task.Delay(CommitPause, _time, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Errors on deletion are ignored; File.Delete does not throw for a file that does not exist.
    /// </summary>
    private static void DeleteQuietly(params string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private void LogFailure(DownloadFailure failure, UpdateSource source, int attempt) =>
        _logger.LogWarning(
            "Скачивание обновления: {ErrorKind} (HTTP {Status}), источник {Source}, попытка {Attempt}",
            failure.Error,
            failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "—",
            source.Name,
            attempt);

    /// <summary>
    /// Offline and ConnectionReset both map to NetworkUnavailable; any value not listed falls back
    /// to IoError.
    /// </summary>
    private static InstallerDownloadError Map(torraVik.Network.Models.ModelDownloadError error) => error switch
    {
        torraVik.Network.Models.ModelDownloadError.None => InstallerDownloadError.None,
        torraVik.Network.Models.ModelDownloadError.Offline => InstallerDownloadError.NetworkUnavailable,
        torraVik.Network.Models.ModelDownloadError.ConnectionReset => InstallerDownloadError.NetworkUnavailable,
        torraVik.Network.Models.ModelDownloadError.HttpError => InstallerDownloadError.HttpError,
        torraVik.Network.Models.ModelDownloadError.Timeout => InstallerDownloadError.Timeout,
        torraVik.Network.Models.ModelDownloadError.HashMismatch => InstallerDownloadError.HashMismatch,
        torraVik.Network.Models.ModelDownloadError.DiskFull => InstallerDownloadError.DiskFull,
        torraVik.Network.Models.ModelDownloadError.AccessDenied => InstallerDownloadError.AccessDenied,
        torraVik.Network.Models.ModelDownloadError.ProxyAuth => InstallerDownloadError.ProxyAuth,
        torraVik.Network.Models.ModelDownloadError.TlsError => InstallerDownloadError.TlsError,
        _ => InstallerDownloadError.IoError,
    };

    /// <summary>Перевод хода скачивания в ход установщика.</summary>
    private sealed class ProgressAdapter(IProgress<InstallerDownloadProgress> sink)
        : IProgress<torraVik.Network.Models.ModelDownloadProgress>
    {
        /// <summary>
        /// A missing mirror name is passed on as an empty string.
        /// </summary>
        public void Report(torraVik.Network.Models.ModelDownloadProgress value) =>
            sink.Report(new InstallerDownloadProgress(
                value.ReceivedBytes,
                value.TotalBytes,
                value.BytesPerSecond,
                value.Remaining,
                value.Mirror ?? string.Empty));
    }
}
