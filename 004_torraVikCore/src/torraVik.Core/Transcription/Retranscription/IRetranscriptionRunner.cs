/*
 * Declares one asynchronous retranscription of a stored session, chosen by id, reporting progress
 * and honoring cancellation.
 */
namespace torraVik.Core.Transcription.Retranscription;

public interface IRetranscriptionRunner
{
    Task<RetranscriptionResult> RetranscribeAsync(
        long sessionId,
        RetranscriptionOptions options,
        IProgress<RetranscriptionProgress> progress,
        CancellationToken cancellationToken);
}
