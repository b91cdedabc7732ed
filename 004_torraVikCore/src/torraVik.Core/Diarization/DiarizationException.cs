/*
 * Carries a DiarizationErrorCode and an optional session id next to the message and inner
 * exception, so handlers can branch on the code instead of the text.
 */
namespace torraVik.Core.Diarization;

/// <summary>Типизированная ошибка подсистемы разметки с кодом и идентификатором сессии.</summary>
public sealed class DiarizationException : Exception
{
    public DiarizationException(DiarizationErrorCode code, long? sessionId, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        SessionId = sessionId;
    }

    public DiarizationErrorCode Code { get; }
    public long? SessionId { get; }
}
