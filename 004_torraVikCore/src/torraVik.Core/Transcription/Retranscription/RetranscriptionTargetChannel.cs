/*
 * Chooses the audio channel to retranscribe; explicit values make Loopback 1 although it is
 * declared first.
 */
namespace torraVik.Core.Transcription.Retranscription;

public enum RetranscriptionTargetChannel
{
    Loopback = 1,
    Microphone = 0,
    Both = 2
}
