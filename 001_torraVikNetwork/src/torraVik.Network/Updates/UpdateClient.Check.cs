/*
 * Checks for a new release by trying each configured source in order. For each source the manifest
 * bytes are fetched under a per-request timeout and a size cap, then handed to
 * UpdateManifestReader with the trusted keys, and the first manifest it accepts ends the search.
 * Every source that fails to fetch or confirm adds a SourceFailure. When none succeeds, Classify
 * folds that list into one overall CheckFailure. CheckAsync holds the instance's check slot
 * through Enter/Leave and links the caller's token with the client lifetime, so Dispose cancels a
 * running check.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using torraVik.Core.Update;

namespace torraVik.Network.Updates;

public sealed partial class UpdateClient
{
    /// <summary>
    /// Caps a manifest body in bytes. It limits both the declared Content-Length and the bytes
    /// actually read, because the signed manifest that would state the real size has not been read
    /// yet.
    /// </summary>
    private const int MaxManifestBytes = 65_536;

    /// <summary>
    /// Сведения о новом выпуске: источники друг за другом, первый подтверждённый
    /// манифест не раньше <paramref name="lastAcceptedPublished"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(
        UpdateTrustedKeys keys,
        DateTimeOffset? lastAcceptedPublished,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Enter throws if the client is disposed or a check is already running. It sits before the
        // try so that Leave runs only when the slot was really taken.
        Enter(check: true);
        try
        {
            // Linking with _lifetime lets Dispose cancel this check; the linked source is disposed
            // when the method returns.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            return await CheckCoreAsync(keys, lastAcceptedPublished, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            Leave(check: true);
        }
    }

    private async Task<UpdateCheckResult> CheckCoreAsync(
        UpdateTrustedKeys keys,
        DateTimeOffset? lastAcceptedPublished,
        CancellationToken token)
    {
        // In directory mode the OS network state does not matter, so the offline shortcut applies
        // only to real network sources.
        if (!_isDirectory && !IsNetworkAvailable())
        {
            _logger.LogInformation("Проверка обновлений: Windows сообщает, что сети нет, запросов нет");
            return new UpdateCheckResult(null, CheckFailure.Offline, null, []);
        }

        var started = _time.GetTimestamp();
        var failures = new List<SourceFailure>();
        foreach (var source in _sources)
        {
            // Checked between sources so a cancelled check starts no further request;
            // FetchManifestAsync rethrows caller cancellation instead of recording it as a
            // failure.
            token.ThrowIfCancellationRequested();
            var (bytes, failure) = await FetchManifestAsync(source, token).ConfigureAwait(false);
            if (failure is null)
            {
                // bytes is non-null here because FetchManifestAsync returns bytes exactly when it
                // returns no failure.
                var read = UpdateManifestReader.Read(bytes!, keys, lastAcceptedPublished);
                if (read.Manifest is { } manifest)
                {
                    _logger.LogInformation(
                        "Проверка обновлений: источник {Source} подтвердил сведения, {ElapsedMs} мс",
                        source.Name, ElapsedMs(started));
                    return new UpdateCheckResult(manifest, CheckFailure.None, source.Name, failures);
                }

                // Bytes that arrived but were not accepted count as Corrupted and carry the
                // reader's rejection reason; the loop then moves to the next source.
                failure = new SourceFailure(source.Name, SourceFailureKind.Corrupted, null, read.Rejection);
            }

            failures.Add(failure);
            _logger.LogWarning(
                "Проверка обновлений: источник {Source}: {Kind}, HTTP {Status}, {Rejection}",
                failure.Source, failure.Kind, failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "—", failure.Rejection);
        }

        var outcome = Classify(failures);
        _logger.LogInformation("Проверка обновлений: итог {Outcome}, {ElapsedMs} мс", outcome, ElapsedMs(started));
        return new UpdateCheckResult(null, outcome, null, failures);
    }

    /// <summary>
    /// Priority order: any Corrupted or TooLarge failure gives NotConfirmed, because some source
    /// answered with bytes that could not be confirmed. Only DNS and connection failures together
    /// give Offline. Anything else gives SourcesUnavailable. Example: Unreachable plus Corrupted
    /// gives NotConfirmed; DnsFailure plus Timeout gives SourcesUnavailable.
    /// </summary>
    private static CheckFailure Classify(List<SourceFailure> failures)
    {
        if (failures.Any(f => f.Kind is SourceFailureKind.Corrupted or SourceFailureKind.TooLarge))
        {
            return CheckFailure.NotConfirmed;
        }

        // The Count check keeps an empty list from counting as Offline, since All is true on an
        // empty sequence.
        if (failures.Count > 0 && failures.All(f => f.Kind is SourceFailureKind.DnsFailure or SourceFailureKind.Unreachable))
        {
            return CheckFailure.Offline;
        }

        return CheckFailure.SourcesUnavailable;
    }

    /// <summary>
    /// Сеть ОС на момент запроса. Сбой опроса считается «сеть есть»: ложное «есть»
    /// лишь тратит бюджет <see cref="UpdateClientOptions.ManifestRequestTimeout"/>.
    /// </summary>
    private bool IsNetworkAvailable()
    {
        try
        {
            return _seams.NetworkAvailable();
        }
        catch (Exception exception) when (exception is NetworkInformationException
                                                   or PlatformNotSupportedException)
        {
            return true;
        }
    }

    private long ElapsedMs(long started) => (long)_time.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Маленькие файлы выпуска: отдаются как есть, длина и отпечаток — в
    /// подписанном манифесте, которого здесь ещё нет, поэтому потолок общий.
    /// </summary>
    private async Task<(byte[]? Bytes, SourceFailure? Failure)> FetchManifestAsync(
        UpdateSource source,
        CancellationToken token)
    {
        // На один шаг — свой таймаут: на линии, что съедает запросы, без него
        // проверка обновлений не выходила бы совсем.
        using var timeout = new CancellationTokenSource(_options.ManifestRequestTimeout, _time);
        // Joins the caller's token with the per-request timeout; the catch blocks below tell them
        // apart by checking whether the caller's token fired.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source.ManifestUri);
            // ResponseHeadersRead returns once headers arrive, so the status and declared length
            // are checked before any body is read.
            using var response = await _manifestClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var kind = response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                    ? SourceFailureKind.ProxyAuth
                    : SourceFailureKind.HttpError;
                return (null, new SourceFailure(source.Name, kind, (int)response.StatusCode, ManifestRejection.None));
            }

            // A declared length above the cap is rejected unread; a missing length passes here and
            // is caught by ReadLimitedAsync.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes)
            {
                return (null, TooLarge(source));
            }

            var bytes = await ReadLimitedAsync(response, linked.Token).ConfigureAwait(false);
            return bytes is null
                ? (null, TooLarge(source))
                : (bytes, null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation by the caller or by Dispose propagates; only the request timeout falls
            // through to the next catch and becomes Timeout.
            throw;
        }
        catch (OperationCanceledException)
        {
            return (null, new SourceFailure(
                source.Name, SourceFailureKind.Timeout, null, ManifestRejection.None));
        }
        catch (Exception exception)
        {
            var (kind, status) = ClassifyNetwork(exception);
            return (null, new SourceFailure(source.Name, kind, status, ManifestRejection.None));
        }
    }

    private static SourceFailure TooLarge(UpdateSource source) =>
        new(source.Name, SourceFailureKind.TooLarge, null, ManifestRejection.TooLarge);

    /// <summary>
    /// Reads into a buffer one byte larger than the cap. A body of exactly 65,536 bytes fits and is
    /// returned, while a 65,537th byte fills the buffer and yields null. Example: a server sending
    /// 70,000 bytes with no declared length stops being read at 65,537 bytes and is reported as
    /// TooLarge.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(HttpResponseMessage response, CancellationToken token)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // Длина в ответе может врать: идём до потолка плюс байт и сравниваем.
        var buffer = new byte[MaxManifestBytes + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), token).ConfigureAwait(false);
            if (read == 0)
            {
                return buffer.AsSpan(0, total).ToArray();
            }

            total += read;
        }

        return null;
    }

    /// <summary>
    /// Walks the exception and all its inner exceptions first, so an authentication or timeout
    /// error wrapped at any depth decides the kind. Only after that does it look at the outer
    /// HttpRequestException's status and HttpRequestError. Any other exception type becomes
    /// HttpError without a status.
    /// </summary>
    private static (SourceFailureKind Kind, int? Status) ClassifyNetwork(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException!)
        {
            if (current is AuthenticationException)
            {
                return (SourceFailureKind.Tls, null);
            }

            if (current is TimeoutException)
            {
                return (SourceFailureKind.Timeout, null);
            }
        }

        // A 407 reported through the exception rather than through a response is also ProxyAuth,
        // with the status kept.
        if (error is HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } proxy)
        {
            return (SourceFailureKind.ProxyAuth, (int)proxy.StatusCode!);
        }

        return error is HttpRequestException { HttpRequestError: var requestError } ? requestError switch
        {
            HttpRequestError.NameResolutionError => (SourceFailureKind.DnsFailure, null),
            HttpRequestError.ConnectionError => (SourceFailureKind.Unreachable, null),
            HttpRequestError.SecureConnectionError => (SourceFailureKind.Tls, null),
            _ => (SourceFailureKind.HttpError, (int?)(error as HttpRequestException)?.StatusCode),
        } : (SourceFailureKind.HttpError, null);
    }
}
