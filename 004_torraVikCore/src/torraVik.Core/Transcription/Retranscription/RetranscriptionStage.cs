/*
 * Names the stages of a retranscription, from validation and audio decoding through database
 * replacement, plus three outcome values.
 */
namespace torraVik.Core.Transcription.Retranscription;

public enum RetranscriptionStage
{
    Validating,
    DecodingAudio,
    RecognizingSpeech,
    ClusteringSpeakers,
    MatchingSpeakers,
    ReplacingDatabaseRecords,
    InvalidatingOverlaps,
    Completed,
    Failed,
    Cancelled
}
