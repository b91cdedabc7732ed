/*
 * Returns the kept speaker plus counts of moved utterances and removed speakers and overlaps.
 */
namespace torraVik.Core.Storage;

public sealed record CollapseMicResult(
    StoredSpeaker MeSpeaker,
    int MovedUtterances,
    int RemovedSpeakers,
    int RemovedOverlaps);
