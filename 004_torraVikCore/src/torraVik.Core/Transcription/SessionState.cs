/*
 * Lists the states of a transcription session, from creation through stopping or fault.
 */
namespace torraVik.Core.Transcription;

/// <summary>Состояние сессии транскрипции.</summary>
public enum SessionState
{
    Created,
    Starting,
    Running,
    Stopping,
    Stopped,
    Faulted,
}
