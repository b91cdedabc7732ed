/*
 * Lists the reasons a retranscription attempt can fail, numbered implicitly from 0 in declaration
 * order.
 */
namespace torraVik.Core.Transcription.Retranscription;

public enum RetranscriptionErrorCode
{
    SessionNotFound,
    SessionIsActive,
    AudioFileNotFound,
    AudioCorrupted,
    ModelNotReady,
    OutOfMemory,
    OperationCancelled,
    DatabaseError,
    Unexpected
}
