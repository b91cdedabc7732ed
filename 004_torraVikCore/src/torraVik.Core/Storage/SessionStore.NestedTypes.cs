/*
 * Declares the private and internal data shapes SessionStore works with: a session summary, the
 * process start time, preserved utterances, items of a merged transcript, and search rows with
 * their sort order. TranscriptItem wraps either a PreservedUtterance or a RetranscribedUtterance
 * behind the same start, end and channel fields, so code building the merged transcript can read
 * timing without knowing which kind it holds.
 */
using System;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    private sealed partial record MomentForSave;

    internal sealed record Summary(SessionListItem Item, DateTimeOffset? EndedAt, string AppVersion,
                            string RecognizerModelId, string VadModelId, string FaultReason,
                            string ImportSource, bool MicDiarization);

    // Start time of the current process in Unix milliseconds, computed once.
    private static class ProcessStartMs
    {
        public static readonly long Value = ProcessLiveness.CurrentProcessStart().ToUnixTimeMilliseconds();
    }

    private sealed record PreservedUtterance(long Id, long OldSeq, long SpeakerId,
                                             long StartMs, long EndMs, long PublishedMs, long? LatencyMs,
                                             string Text, string RecognizedText, long? EditedAtMs,
                                             int SpeakerSource, AudioChannelKind Channel);

    // An entry of the merged transcript: either a kept utterance or a newly recognized one.
    private sealed class TranscriptItem
    {
        /// <summary>
        /// Decides which source is meaningful: when true, ExistingId holds the kept row's Id and
        /// NewUtterance is null; when false, ExistingId is 0 and NewUtterance is set.
        /// </summary>
        public bool IsExisting { get; }
        public long ExistingId { get; }
        public RetranscribedUtterance? NewUtterance { get; }
        public long StartMs { get; }
        public long EndMs { get; }
        public AudioChannelKind Channel { get; }

        /// <summary>
        /// Private so that only the two factories create items, which keeps IsExisting consistent
        /// with whether ExistingId or NewUtterance is filled.
        /// </summary>
        private TranscriptItem(bool isExisting, long existingId, RetranscribedUtterance? newUtterance,
                               long startMs, long endMs, AudioChannelKind channel)
        {
            IsExisting = isExisting;
            ExistingId = existingId;
            NewUtterance = newUtterance;
            StartMs = startMs;
            EndMs = endMs;
            Channel = channel;
        }

        /// <summary>
        /// Copies the timing and channel from the preserved row and drops its text, which stays
        /// reachable through ExistingId.
        /// </summary>
        public static TranscriptItem FromExisting(PreservedUtterance existing) =>
            new(true, existing.Id, null, existing.StartMs, existing.EndMs, existing.Channel);

        public static TranscriptItem FromNew(RetranscribedUtterance newUtterance) =>
            new(false, 0, newUtterance, newUtterance.StartMs, newUtterance.EndMs, newUtterance.Channel);
    }

    /// <summary>A search hit with the keys it is ordered by.</summary>
    private readonly partial record struct SearchRow(SearchHit Hit, long SessionId, long StartedAtMs, long StartMs, long Channel,
                                      long Sequence, int Kind)
    {
        public SearchHit Hit { get; init; } = Hit;
        public long SessionId { get; init; } = SessionId;
        public long StartedAtMs { get; init; } = StartedAtMs;
        public long StartMs { get; init; } = StartMs;
        public long Channel { get; init; } = Channel;
        public long Sequence { get; init; } = Sequence;
        public int Kind { get; init; } = Kind;

        // Newest recording first, then by position inside the recording.
        // The remaining keys keep the order the same across two runs.
        public static int Compare(SearchRow left, SearchRow right)
        {
            // Arguments are swapped here and on the next line, giving descending order:
            // StartedAtMs 2000 against 1000 yields a negative result, so the 2000 row sorts first.
            var order = right.StartedAtMs.CompareTo(left.StartedAtMs);
            order = order != 0 ? order : right.SessionId.CompareTo(left.SessionId);
            // Inside one recording the keys compare ascending, so earlier StartMs comes first.
            order = order != 0 ? order : left.StartMs.CompareTo(right.StartMs);
            order = order != 0 ? order : left.Channel.CompareTo(right.Channel);
            order = order != 0 ? order : left.Sequence.CompareTo(right.Sequence);
            // Rows equal on every key compare as 0, so their relative order depends on the sort
            // used.
            return order != 0 ? order : left.Kind.CompareTo(right.Kind);
        }
    }
}
