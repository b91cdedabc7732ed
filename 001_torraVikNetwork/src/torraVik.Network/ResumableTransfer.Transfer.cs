using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using torraVik.Network.Models;

namespace torraVik.Network;

internal sealed partial class ResumableTransfer
{
    /// <summary>
    /// Одна попытка: докачка с длины частичного файла (Range + If-Range), перезапуск с нуля при 412/416
    /// или несовпавшем 206 (не больше <see cref="MaxRestarts"/> раз), приём тела с контролем простоя и
    /// сохранением состояния, SHA-256 всего файла (уже лежавшие байты + принятые).
    /// </summary>
    private async Task<TransferResult> TransferAsync(TransferTarget target, Action<long, long>? onProgress,
        CancellationToken cancellationToken)
    {
        // The loop ends only by return or throw. restart counts only the passes that RestartNeeded
        // ended.
        for (var restart = 0; ; restart++)
        {
            var state = LoadResumeState(target, out var resumeFrom);
            // A new hash is created on every pass so that bytes hashed from a discarded partial
            // never reach the final digest.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            if (resumeFrom > 0
                && !await TryHashExistingAsync(target.PartPath, resumeFrom, hash, cancellationToken).ConfigureAwait(false))
            {
                // Уже принятые байты не читаются — хеш по ним не собрать, качаем заново.
                target.DiscardPartial.Invoke();
                state = null;
                resumeFrom = 0;
            }

            // Example: 1000 bytes on disk with Size 1000 returns the hash of the existing file
            // without sending a request.
            if (state is not null && resumeFrom == state.Size)
            {
                // Файл докачан целиком в прошлый раз: запрашивать нечего.
                onProgress?.Invoke(resumeFrom, 0);
                return new TransferResult(resumeFrom, Convert.ToHexStringLower(hash.GetHashAndReset()), resumeFrom);
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, target.Url);
            if (state is not null && resumeFrom > 0)
            {
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                // If the stored validator no longer matches, If-Range makes the server answer 200
                // with the whole file instead of 206. That case is handled below by resetting the
                // hash.
                request.Headers.IfRange = RangeCondition(state);
            }

            // The source starts with an infinite delay and is armed only around steps that can
            // hang. It uses the same time provider as the rest of the transfer.
            using var stall = new CancellationTokenSource(System.Threading.Timeout.InfiniteTimeSpan, _time);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stall.Token);
            try
            {
                // Простой считается и до заголовков ответа: зависший сервер иначе держал бы попытку вечно.
                stall.CancelAfter(_options.StallTimeout);
                using var response = await _client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                    .ConfigureAwait(false);
                // The timer is disarmed once headers arrive. ReceiveBodyAsync gets the same source
                // to time the body reads.
                stall.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);

                if (RestartNeeded(response, target, state, resumeFrom, out var total))
                {
                    target.DiscardPartial.Invoke();
                    // restart starts at 0, so with MaxRestarts = 2 at most three requests are sent
                    // before this non-retryable failure.
                    if (restart >= MaxRestarts)
                        throw new DownloadFailure(ModelDownloadError.HttpError, (int)response.StatusCode, retryable: false);
                    continue;
                }

                if (response.StatusCode == HttpStatusCode.OK && resumeFrom > 0)
                {
                    // Источник отдал файл целиком (версия сменилась или Range не поддержан): начинаем с нуля.
                    hash.GetHashAndReset();
                    resumeFrom = 0;
                }

                onProgress?.Invoke(resumeFrom, 0);
                var received = await ReceiveBodyAsync(target, response, resumeFrom, total, hash, stall, onProgress,
                    linked.Token).ConfigureAwait(false);
                // The third value is the offset the body started from. It is 0 after a full 200
                // response.
                return new TransferResult(received, Convert.ToHexStringLower(hash.GetHashAndReset()), resumeFrom);
            }
            catch (OperationCanceledException) when (stall.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // Only the stall source counts as a timeout. When the caller cancels,
                // OperationCanceledException passes through unchanged.
                throw new DownloadFailure(ModelDownloadError.Timeout, retryable: true);
            }
            catch (HttpRequestException exception)
            {
                throw DownloadFailure.FromNetwork(exception);
            }
            catch (IOException exception)
            {
                // Ошибки диска ReceiveBodyAsync уже перевёл в DownloadFailure; здесь — обрыв чтения тела.
                throw DownloadFailure.FromNetwork(exception);
            }
        }
    }
}
