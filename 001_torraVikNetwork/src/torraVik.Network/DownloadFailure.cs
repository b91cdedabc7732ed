/*
 * Turns a failed download attempt into one exception that carries an error code, an optional HTTP
 * status, retry and fatal flags, and the free space needed. FromStatus handles HTTP responses,
 * FromNetwork handles transport exceptions, and FromDisk handles file errors. IsDiskFull spots a
 * full disk from the IOException HResult on Windows and POSIX.
 */
using System.Net;
using torraVik.Network.Models;

namespace torraVik.Network;

/// <summary>
/// Ошибка одной попытки загрузки: код ModelDownloadError, HTTP-статус,
/// признаки повтора и фатальности, требуемые свободные байты.
/// </summary>
internal sealed partial class DownloadFailure : Exception
{
    public ModelDownloadError Error { get; }
    /// <summary>
    /// Null for TLS failures, for disk failures, and for transport errors that have no response
    /// status.
    /// </summary>
    public int? HttpStatus { get; }
    public bool Retryable { get; }
    /// <summary>
    /// Of the factories here, only FromDisk sets this, and every disk failure it returns is fatal
    /// and never retryable.
    /// </summary>
    public bool Fatal { get; }
    /// <summary>
    /// Only the DiskFull branch of FromDisk passes the caller's requiredFreeBytes through.
    /// </summary>
    public long RequiredFreeBytes { get; }

    /// <summary>Классификация HTTP-статуса (407 - прокси-авторизация, 5xx, 408 и 429 - повторно, остальное - HttpError).</summary>
    public static DownloadFailure FromStatus(HttpStatusCode status)
        => (int)status switch
        {
            407 => new DownloadFailure(ModelDownloadError.ProxyAuth, (int)status, retryable: false),
            >= 500 or 429 or 408 => new DownloadFailure(ModelDownloadError.HttpError, (int)status, retryable: true),
            _ => new DownloadFailure(ModelDownloadError.HttpError, (int)status, retryable: false)
        };

    /// <summary>Классификация транспортной ошибки (обрыв/отказ в соединении - повторно).</summary>
    public static DownloadFailure FromNetwork(Exception error)
    {
        // Walks the whole InnerException chain until it reaches null, so a TLS
        // AuthenticationException wrapped inside other exceptions is still found.
        for (var current = error; current is not null; current = current.InnerException!)
        {
            if (current is System.Security.Authentication.AuthenticationException)
            {
                return new DownloadFailure(ModelDownloadError.TlsError, null, retryable: false);
            }
        }
        // The chain check above comes first, so this part only looks at the outermost exception.
        if (error is HttpRequestException http)
        {
            if (http.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                // Gives the same ProxyAuth result as FromStatus does for 407, even though no
                // response object exists.
                return new DownloadFailure(ModelDownloadError.ProxyAuth, 407, retryable: false);
            }
            // Any HttpRequestError other than SecureConnectionError, including
            // NameResolutionError, is treated as Offline and retryable.
            return http.HttpRequestError switch
            {
                HttpRequestError.SecureConnectionError => new DownloadFailure(ModelDownloadError.TlsError, null, retryable: false),
                _ => new DownloadFailure(ModelDownloadError.Offline, (int?)http.StatusCode, retryable: true)
            };
        }
        return new DownloadFailure(ModelDownloadError.Offline, null, retryable: true);
    }

    /// <summary>Классификация файловой ошибки: нехватка места - отдельный код, все файловые ошибки фатальны.</summary>
    public static DownloadFailure FromDisk(Exception error, long requiredFreeBytes = 0)
        => error switch
        {
            UnauthorizedAccessException => new DownloadFailure(ModelDownloadError.AccessDenied, null, retryable: false, fatal: true),
            IOException io when IsDiskFull(io) => new DownloadFailure(ModelDownloadError.DiskFull, null, retryable: false, fatal: true, requiredFreeBytes: requiredFreeBytes),
            _ => new DownloadFailure(ModelDownloadError.DiskWrite, null, retryable: false, fatal: true)
        };

    /// <summary>ENOSPC/DISK_FULL на любой ОС (Windows 0x80070070/0x80070027, POSIX 28).</summary>
    public static bool IsDiskFull(IOException error)
        => error.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027)
           || (!OperatingSystem.IsWindows() && (error.HResult == 28));
}
