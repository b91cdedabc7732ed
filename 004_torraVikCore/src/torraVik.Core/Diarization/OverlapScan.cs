using System.Buffers;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization;

/// <summary>The recount one run caused; shown to the operator. All numbers
/// are the file's own, so they are self-consistent.</summary>
public sealed record OverlapRecount(int Found, int Added, int Gone, int ResultsReset, int DecisionsKept);

/// <summary>
/// Pure mapping for the overlap scan: clusters are numbered by their lowest sequence —
/// the same rule as the speaker list — and only blocks of the current take count.
/// Kept apart from the engine output so it can be proved without models.
/// </summary>
internal static class OverlapScanMapping
{
    /// <summary>
    /// Maps engine output onto the session's current speakers rather than a fresh assignment. Every
    /// sequence in the map gets exactly one entry, so Assigned plus Unassigned equals the map's
    /// size.
    /// </summary>
    public static SpeakerAssignmentResult FromCurrentSpeakers(
        DiarizationInput input,
        IReadOnlyDictionary<long, long> speakerOfSequence)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(speakerOfSequence);

        // Cluster numbers follow ascending speaker sequence. For speakers {42, 7, 19} the numbers
        // are 7→0, 19→1 and 42→2. The numbering covers every entry, including those outside the
        // current take, so the clusters actually used can have gaps. Speakers counts only the used
        // ones.
        var index = new Dictionary<long, int>();
        foreach (var speakerSeq in speakerOfSequence.Values.Distinct().Order())
            index[speakerSeq] = index.Count;

        var current = new HashSet<long>(input.Blocks.Count);
        foreach (var block in input.Blocks)
            current.Add(block.Sequence);

        var assignments = new List<DiarizationAssignment>(speakerOfSequence.Count);
        var clusters = new HashSet<int>();
        var skipped = 0;
        foreach (var (seq, speaker) in speakerOfSequence)
        {
            // A sequence outside the current take has no audio in this input. It stays listed with
            // a null cluster and counts as Unassigned.
            if (!current.Contains(seq))
            {
                assignments.Add(new DiarizationAssignment(seq, null));
                skipped++;
                continue;
            }

            var cluster = index[speaker];
            assignments.Add(new DiarizationAssignment(seq, cluster));
            clusters.Add(cluster);
        }

        // Dictionary enumeration order is not defined, so the result is put in sequence order
        // explicitly.
        assignments.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        return new SpeakerAssignmentResult(
            assignments,
            Speakers: clusters.Count,
            Assigned: assignments.Count - skipped,
            Unassigned: skipped);
    }
}

/// <summary>What one overlap scan produced; the numbers are shown to the operator.</summary>
public sealed record OverlapScanResult(long SessionId, int Found, TimeSpan Processing);
