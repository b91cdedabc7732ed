/*
 * Exception that carries a RetranscriptionErrorCode, so callers can branch on the failure kind.
 */
namespace torraVik.Core.Transcription.Retranscription;

public sealed class RetranscriptionException(
    RetranscriptionErrorCode errorCode,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    public RetranscriptionErrorCode ErrorCode { get; } = errorCode;
}
