using torraVik.Network.Models;

namespace torraVik.Network;

internal sealed partial class DownloadFailure
{
    /// <param name="error">Код ошибки загрузки.</param>
    /// <param name="httpStatus">HTTP-статус ответа, если он был.</param>
    /// <param name="retryable">Попытку можно повторить на том же адресе.</param>
    /// <param name="fatal">Сбой обрывает всю загрузку, к следующему источнику не переходят.</param>
    /// <param name="requiredFreeBytes">Сколько байт не хватает на диске (для нехватки места).</param>
    public DownloadFailure(ModelDownloadError error, int? httpStatus = null, bool retryable = false, bool fatal = false,
        long requiredFreeBytes = 0)
        : base(httpStatus is { } status ? $"Сбой загрузки: {error}, HTTP {status}." : $"Сбой загрузки: {error}.")
    {
        // The base message shows the error code and, when one is given, the HTTP status. The
        // properties keep the same values so callers can classify the failure without parsing
        // text.
        Error = error;
        HttpStatus = httpStatus;
        Retryable = retryable;
        Fatal = fatal;
        RequiredFreeBytes = requiredFreeBytes;
    }
}
