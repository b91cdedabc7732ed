using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using torraVik.Network.Models;

namespace torraVik.Network;

/// <summary>One file's transfer intent: where to get it, into which part file and state file, and what to expect.</summary>
/// <param name="Url">Exact remote URL (no mirror).</param>
/// <param name="MirrorName">Display name of the mirror this URL belongs to (diagnostics and failure reports).</param>
/// <param name="PartPath">The <c>.part</c> file to resume into.</param>
/// <param name="StatePath">The <c>.part.state</c> sidecar.</param>
/// <param name="ExpectedSize">Expected length, or <c>-1</c> when unknown.</param>
/// <param name="DiscardPartial">Removes the part and state files ("throw away and restart on another mirror": resuming from a mirror is forbidden when its size or validator differs from the partial).</param>
internal sealed record TransferTarget(Uri Url, string MirrorName, string PartPath, string StatePath,
    long ExpectedSize, Action DiscardPartial);

/// <summary>The outcome of a transfer step: how many part bytes are now on disk in total, their digest,
/// and how many of them were already there on entry.</summary>
internal sealed record TransferResult(long Bytes, string Sha256, long ResumeFrom);

/// <summary>Timing and retry knobs for the resumable transport; the clock is injected through <c>TimeProvider</c>.</summary>
/// <param name="Retries">Retry budget per URL for retryable failures.</param>
/// <param name="RetryDelays">Wait before each retry; the last entry repeats if Retries exceeds the list.</param>
/// <param name="StallTimeout">Maximum gap between body chunks before the attempt is declared stalled.</param>
/// <param name="BufferBytes">Copy buffer size (at least 4 KiB is used).</param>
internal sealed record ResumableOptions(
    int Retries,
    IReadOnlyList<TimeSpan> RetryDelays,
    TimeSpan StallTimeout,
    int BufferBytes);

/// <summary>
/// Downloads one file exactly: resume via validator-bound Range, 200/206 reconciliation, stall detection,
/// incremental content hash, typed failures with a retry loop.
/// </summary>
internal sealed partial class ResumableTransfer
{
    private const long StateWriteStep = 8 * 1024 * 1024;
    private const int MaxRestarts = 2;

    private readonly HttpClient _client;
    private readonly TimeProvider _time;
    private readonly ResumableOptions _options;
    private readonly DownloadSeams _seams;

    /// <summary>Creates the transport over a shared client.</summary>
    public ResumableTransfer(HttpClient client, TimeProvider time, ResumableOptions options, DownloadSeams seams)
    {
        _client = client;
        _time = time;
        _options = options;
        _seams = seams;
    }

    /// <summary>Downloads one URL with resume; retries retryable failures up to <see cref="ResumableOptions.Retries"/> times.</summary>
    public async Task<TransferResult> RunAsync(TransferTarget target, Action<long, long>? onProgress,
        Action<DownloadFailure, int>? onFailure, CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                return await TransferAsync(target, onProgress, cancellationToken).ConfigureAwait(false);
            }
            catch (DownloadFailure failure)
            {
                onFailure?.Invoke(failure, attempt);
                // Non-retryable failures are rethrown at once. With Retries = 3, attempts 1 to 4
                // run: one first try and three retries.
                if (!failure.Retryable || attempt > _options.Retries)
                    throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Disk errors that escape a transfer are never retried and report 0 bytes still
                // needed.
                var failure = DownloadFailure.FromDisk(exception, 0);
                onFailure?.Invoke(failure, attempt);
                throw failure;
            }

            // The first retry waits RetryDelays[0]. The wait uses the injected clock and ends
            // early on cancellation.
            await Task.Delay(DelayFor(attempt - 1), _time, cancellationToken).ConfigureAwait(false);
            attempt++;
        }
    }

    /// <summary>
    /// The index is clamped to the last entry: with two delays, retry index 5 uses the second. An
    /// empty list means no wait.
    /// </summary>
    private TimeSpan DelayFor(int retryIndex) => _options.RetryDelays.Count > 0
        ? _options.RetryDelays[Math.Min(retryIndex, _options.RetryDelays.Count - 1)]
        : TimeSpan.Zero;

    /// <summary>
    /// Whether this response's status demands a fresh start: a validator mismatch (412) or a range the
    /// remote cannot satisfy (416) while resuming, or a 206 whose range or entity tag does not match a resume.
    /// A 206 that does not match the requested range without a resume is a hard error, never a silent seek. On success
    /// <paramref name="total"/> is the file size this response speaks about (<c>-1</c> when unknown).
    /// </summary>
    private static bool RestartNeeded(HttpResponseMessage response, TransferTarget target, PartState? state,
        long resumeFrom, out long total)
    {
        total = -1;
        var status = response.StatusCode;
        // 412 and 416 only mean "restart" when a Range was actually sent. Without a resume they
        // fall through to the status failure below.
        if (resumeFrom > 0 && status is HttpStatusCode.PreconditionFailed or HttpStatusCode.RequestedRangeNotSatisfiable)
            return true;

        if (status is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
            throw DownloadFailure.FromStatus(status);

        if (status == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            // The Content-Range must start exactly at the resume offset and state a complete
            // length. A "*" length leaves Length null.
            if (range is null || range.From != resumeFrom || range.Length is null)
            {
                // A mismatched 206 while resuming restarts from scratch rather than seeking within
                // the part file.
                if (resumeFrom > 0)
                    return true;
                throw new DownloadFailure(ModelDownloadError.HttpError, (int)status, retryable: false);
            }

            var etag = response.Headers.ETag?.ToString();
            // Tags are compared only when both sides have one. The comparison is ordinal on the
            // full header text, quotes and any W/ prefix included.
            if (state?.ETag is { } expectedTag && etag is not null &&
                !string.Equals(expectedTag, etag, StringComparison.Ordinal))
                return true;

            total = range.Length.Value;
        }
        else
        {
            // A 200 carries the whole entity, so its Content-Length is the file size, or -1 if
            // absent.
            total = response.Content.Headers.ContentLength ?? -1;
        }

        // A size that contradicts the expected size cannot be fixed by retrying.
        if (target.ExpectedSize >= 0 && total >= 0 && total != target.ExpectedSize)
            throw new DownloadFailure(ModelDownloadError.HashMismatch, retryable: false);

        return false;
    }

    /// <summary>
    /// Streams the body into the part file while hashing it, persisting the state sidecar every 8 MiB.
    /// A clean end-of-body that is short of the announced length is a retryable connection drop; disk
    /// failures stop the transfer and report the bytes still needed.
    /// </summary>
    private async Task<long> ReceiveBodyAsync(TransferTarget target, HttpResponseMessage response,
        long resumeFrom, long total, IncrementalHash hash, CancellationTokenSource stall,
        Action<long, long>? onProgress, CancellationToken token)
    {
        var url = target.Url.AbsoluteUri;
        var etag = response.Headers.ETag?.ToString();
        var lastModified = response.Content.Headers.LastModified?.ToString(
            "R", CultureInfo.InvariantCulture);
        // Records the server's length, else the expected size, else 0. A recorded size of 0 is
        // never resumable later, because LoadResumeState requires Size > 0.
        var size = total >= 0 ? total : Math.Max(target.ExpectedSize, 0);

        var received = resumeFrom;
        var stateSavedAt = resumeFrom;
        // The pool may hand back a larger array. Reads use its full length, with a floor of 4 KiB.
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Max(4096, _options.BufferBytes));
        Stream? part = null;

        try
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target.PartPath)!);
                // Append keeps the bytes being resumed from. Create truncates any leftover file on
                // a fresh start.
                part = _seams.OpenPart(
                    target.PartPath,
                    resumeFrom > 0 ? FileMode.Append : FileMode.Create);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw DownloadFailure.FromDisk(exception, 0);
            }

            // Validators are persisted before the first body byte, so a transfer that dies early
            // can still be resumed against them.
            new PartState(1, url, target.MirrorName, etag, lastModified, received, size).TryWrite(target.StatePath);

            var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            try
            {
                while (true)
                {
                    // The stall deadline is armed only while waiting on the body. Hashing and disk
                    // writes do not count toward a stall.
                    stall.CancelAfter(_options.StallTimeout);
                    var read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                    stall.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                    if (read == 0)
                        break;

                    hash.AppendData(buffer, 0, read);
                    try
                    {
                        await part.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // Bytes still needed are floored at 0, so an unknown expected size (-1)
                        // reports 0.
                        throw DownloadFailure.FromDisk(exception, Math.Max(0, target.ExpectedSize - received));
                    }

                    received += read;
                    onProgress?.Invoke(received, read);

                    // For example, a 20 MiB body saves state at 8 and 16 MiB, besides the saves at
                    // start and end.
                    if (received - stateSavedAt >= StateWriteStep)
                    {
                        stateSavedAt = received;
                        new PartState(1, url, target.MirrorName, etag, lastModified,
                            received, size).TryWrite(target.StatePath);
                    }
                }

                // Without an announced length, the expected size is the check. A short body is a
                // retryable drop; an overlong one is a non-retryable mismatch.
                var expect = total >= 0 ? total : target.ExpectedSize;
                if (expect >= 0 && received != expect)
                    throw new DownloadFailure(received < expect ? ModelDownloadError.ConnectionReset : ModelDownloadError.HashMismatch,
                        retryable: received < expect);

                return received;
            }
            finally
            {
                await body.DisposeAsync();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // After the part is closed, the state is rewritten on every exit, failures included.
            // It then records exactly the bytes written.
            if (part is not null)
            {
                await CloseQuietlyAsync(part).ConfigureAwait(false);
                new PartState(1, url, target.MirrorName, etag, lastModified, received,
                    size).TryWrite(target.StatePath);
            }
        }
    }

    /// <summary>
    /// Close errors are swallowed so they cannot replace the exception already propagating.
    /// </summary>
    private static async ValueTask CloseQuietlyAsync(Stream stream)
    {
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The resume point for this URL: the part file's length (bytes already on disk), with the
    /// validator bindings this mirror must honour. Anything that cannot bind safely to this URL — foreign or
    /// corrupt state, a wrong size against the expected size, a part longer than the file — discards the
    /// partial, because resuming onto a different source gives a 200/206 whose identity is unverifiable.
    /// </summary>
    private static PartState? LoadResumeState(TransferTarget target, out long resumeFrom)
    {
        resumeFrom = 0;

        long length;
        try
        {
            var info = new FileInfo(target.PartPath);
            // A missing part file counts as length 0.
            length = info.Exists ? info.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            length = 0;
        }

        var state = PartState.TryRead(target.StatePath);
        var usable = length > 0 && state is not null
                     && string.Equals(state.Url, target.Url.AbsoluteUri, StringComparison.Ordinal)
                     && state.Size > 0
                     && (target.ExpectedSize < 0 || state.Size == target.ExpectedSize)
                     && length <= state.Size
                     && (target.ExpectedSize < 0 || length <= target.ExpectedSize)
                     && RangeCondition(state) is not null;

        if (!usable)
        {
            // Discards only when there is something left to remove.
            if (length > 0 || state is not null || File.Exists(target.StatePath))
                target.DiscardPartial.Invoke();
            return null;
        }

        // Resumes from the file length rather than a recorded count. Saved state can lag the file
        // by up to 8 MiB.
        resumeFrom = length;
        return state;
    }

    /// <summary>The entity-qualified range precondition for a resume: an entity tag if strong, otherwise Last-Modified.</summary>
    private static RangeConditionHeaderValue? RangeCondition(PartState state)
    {
        // Weak tags are skipped because If-Range requires a strong validator. Last-Modified is the
        // fallback.
        if (state.ETag is { } entityTag && EntityTagHeaderValue.TryParse(entityTag, out var parsed) && !parsed.IsWeak)
            return new RangeConditionHeaderValue(parsed);

        // Last-Modified was stored in "R" (RFC 1123) form and is read back as UTC.
        if (state.LastModified is { } modified &&
            DateTimeOffset.TryParse(modified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant))
            return new RangeConditionHeaderValue(instant);

        return null;
    }

    /// <summary>
    /// Hashes the first <paramref name="length"/> bytes of an existing part file; false, with the hash reset,
    /// when they cannot all be read. Shared access lets other processes keep the file open.
    /// </summary>
    private static async Task<bool> TryHashExistingAsync(string partPath, long length, IncrementalHash hash,
        CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            await using var stream = new FileStream(partPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var left = length;
            while (left > 0)
            {
                var read = await stream.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;
                hash.AppendData(buffer, 0, read);
                left -= read;
            }

            // A file shorter than requested returns false with the hash reset, so no partial
            // digest carries over.
            if (left != 0)
            {
                hash.GetHashAndReset();
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            hash.GetHashAndReset();
            return false;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
