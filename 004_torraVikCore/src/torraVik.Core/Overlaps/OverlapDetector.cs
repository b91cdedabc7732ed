/*
 * Finds, for each clustered utterance block, the stretches where two different diarization labels
 * speak at once, and reports which other clusters those labels belong to. Detect is the core. It
 * maps each label to a cluster (LabelMap), picks fallback member blocks per cluster
 * (OverlapRepresentatives), and scans each block's window of the concatenated audio against
 * segments sorted by start. The utterance overload first lays utterances end to end with
 * half-second gaps, builds a DiarizationInput from them, and then calls Detect. Windows and
 * segments share the concatenated sample coordinates. Reported starts are converted back to each
 * block's own StartSample timeline.
 */
using torraVik.Core.Diarization;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace torraVik.Core.Overlaps;

internal static class OverlapDetector
{
    // Member replica sequence -> its exclusive cluster, built once per detection run.
    private static Dictionary<long, int> ClustersBySequence(SpeakerAssignmentResult assignment)
    {
        var clustered = new Dictionary<long, int>(assignment.Assignments.Count);

        foreach (var item in assignment.Assignments)
        {
            // Blocks whose assignment has no cluster are left out, so they are skipped everywhere
            // below; if a sequence repeats, its last assignment wins.
            if (item.Cluster is { } cluster)
            {
                clustered[item.Sequence] = cluster;
            }
        }

        return clustered;
    }

    // Label with the most diarized speech time (ties to the lower label).
    private static int TopLabel(Dictionary<int, long> cover)
    {
        var top = 0;
        // Starting at -1 means the first entry always wins, since callers only pass positive
        // clipped times.
        var topTime = -1L;

        foreach (var (speaker, time) in cover)
        {
            // Equal times go to the lower label: with {2: 500, 1: 500}, label 1 is returned
            // whatever the enumeration order.
            if (time > topTime || (time == topTime && speaker < top))
            {
                top = speaker;
                topTime = time;
            }
        }

        return top;
    }

    private static void AddInterrupter(IReadOnlyDictionary<int, int> labels, int label, int own, SortedSet<int> interrupters)
    {
        // Labels that no cluster claims in the label map, and labels mapped to the block's own
        // cluster, add nothing.
        if (labels.TryGetValue(label, out var cluster) && cluster != own)
        {
            interrupters.Add(cluster);
        }
    }

    // Clipped pieces of the block window, ordered as the sorted segments are (start,
    // end, label).
    private readonly record struct Piece(long Lo, long Hi, int Label);

    private static void CollectClipped(SortedSegments sorted, long start, long end, List<Piece> pieces)
    {
        pieces.Clear();

        // The binary search skips every segment that ends at or before the window start, and the
        // loop stops at the first segment starting at or after the window end, which is valid
        // because items are sorted by start.
        for (var i = sorted.FirstEndingAfter(start); i < sorted.Items.Length && sorted.Items[i].StartSample < end; i++)
        {
            var segment = sorted.Items[i];
            var lo = Math.Max(segment.StartSample, start);
            var hi = Math.Min(segment.EndSample, end);

            // A segment found by the search can still end before the window (a short one after a
            // longer one), so empty or negative clips are dropped here.
            if (hi > lo)
            {
                pieces.Add(new Piece(lo, hi, segment.Speaker));
            }
        }
    }

    public static IReadOnlyList<OverlapDetection> DetectOverlaps(
        IReadOnlyList<RetranscribedUtterance> utterances,
        IReadOnlyList<SpeakerSegment> segments,
        OverlapRules? rules = null)
    {
        ArgumentNullException.ThrowIfNull(utterances);
        ArgumentNullException.ThrowIfNull(segments);

        if (utterances.Count == 0 || segments.Count == 0)
        {
            return [];
        }

        var blocks = new List<DiarizationAudioBlock>(utterances.Count);
        long offset = 0;

        for (var i = 0; i < utterances.Count; i++)
        {
            var utterance = utterances[i];
            // Without audio, the length comes from the duration at 16 kHz: 1500 ms gives 1500 *
            // 16000 / 1000 = 24000 samples.
            var samples = utterance.AudioSamples?.Length
                          ?? (int)((utterance.EndMs - utterance.StartMs) * 16000L / 1000L);

            // StartSample is the running sum of lengths with no gaps, while the pcm positions
            // below include gaps.
            blocks.Add(new DiarizationAudioBlock(i, offset, samples, 0));
            offset += samples;
        }

        var pcm = new float[DiarizationInput.InputLength(offset, blocks.Count)];
        var offsets = new int[blocks.Count];
        var position = 0;

        for (var i = 0; i < blocks.Count; i++)
        {
            if (i > 0)
            {
                // An 8000-sample gap precedes every block but the first: blocks of 16000 and 24000
                // samples get offsets 0 and 24000.
                position += 8000;
            }

            offsets[i] = position;

            if (utterances[i].AudioSamples is { } samples)
            {
                // Audio longer than the block is cut to the block length; blocks without audio
                // stay as zeros in the new array.
                Array.Copy(samples, 0, pcm, position, Math.Min(samples.Length, blocks[i].Samples));
            }

            position += blocks[i].Samples;
        }

        var input = new DiarizationInput(pcm, blocks, offsets, offset);
        // A missing cluster becomes 0, so every block gets an assignment and these blocks are
        // never skipped in Detect.
        var speakers = utterances.Select(u => u.Cluster ?? 0).Distinct().ToList();
        var assignments = blocks.Select((b, i) => new DiarizationAssignment(b.Sequence, utterances[i].Cluster ?? 0)).ToList();
        var assignment = new SpeakerAssignmentResult(assignments, speakers.Count, assignments.Count, 0);

        return Detect(input, segments, assignment, rules ?? OverlapRules.Default);
    }

    public static IReadOnlyList<OverlapDetection> DetectOverlaps(
        DiarizationInput input,
        IReadOnlyList<SpeakerSegment> segments,
        SpeakerAssignmentResult assignment,
        OverlapRules? rules = null)
    {
        return Detect(input, segments, assignment, rules ?? OverlapRules.Default);
    }

    public static IReadOnlyList<OverlapDetection> Detect(
        DiarizationInput input,
        IReadOnlyList<SpeakerSegment> segments,
        SpeakerAssignmentResult assignment,
        OverlapRules rules)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(assignment);
        ArgumentNullException.ThrowIfNull(rules);

        var clusters = ClustersBySequence(assignment);
        // With fewer than two distinct clusters, or no segments, nothing is detected.
        if (segments.Count == 0 || clusters.Values.Distinct().Count() < 2)
        {
            return [];
        }

        var labelMap = LabelMap(input, segments, assignment);
        var representatives = OverlapRepresentatives.Build(input, assignment);
        var sorted = SortedSegments.Of(segments);
        var detections = new List<OverlapDetection>();
        var pieces = new List<Piece>();
        var interrupters = new SortedSet<int>();

        for (var i = 0; i < input.Blocks.Count; i++)
        {
            var block = input.Blocks[i];

            if (!clusters.TryGetValue(block.Sequence, out var cluster))
            {
                continue;
            }

            // The window uses the pcm offset that includes gaps, not the block's StartSample, so
            // that it lines up with segment sample positions.
            var blockStart = input.Offsets[i];
            var blockEnd = blockStart + block.Samples;

            CollectClipped(sorted, blockStart, blockEnd, pieces);

            long total = 0;
            var first = long.MaxValue;
            interrupters.Clear();

            for (var a = 0; a < pieces.Count; a++)
            {
                // Pieces are in ascending Lo order because clipping keeps the sort by start, so
                // once piece b starts at or after the end of piece a, no later piece can overlap
                // a.
                for (var b = a + 1; b < pieces.Count && pieces[b].Lo < pieces[a].Hi; b++)
                {
                    // A label overlapping itself is not speech from two voices.
                    if (pieces[a].Label == pieces[b].Label)
                    {
                        continue;
                    }

                    var lo = Math.Max(pieces[a].Lo, pieces[b].Lo);
                    var hi = Math.Min(pieces[a].Hi, pieces[b].Hi);

                    if (hi > lo)
                    {
                        // The total is summed over every pair, so where three labels overlap, each
                        // pair adds its share. For example, A [100,400) with label 0 and B
                        // [300,600) with label 1 add 100 samples, and first becomes 300.
                        total += hi - lo;
                        first = Math.Min(first, lo);
                        AddInterrupter(labelMap, pieces[a].Label, cluster, interrupters);
                        AddInterrupter(labelMap, pieces[b].Label, cluster, interrupters);
                    }
                }
            }

            // Blocks whose summed overlap falls short of the rule's minimum produce no detection.
            if (total < rules.MinOverlapSamples)
            {
                continue;
            }

            // When no overlapping label maps to another cluster, the detection still gets one
            // voice with no cluster and no representative.
            var voices = interrupters.Count == 0
                ? new[] { new OverlapVoice(null, null) }
                : interrupters
                    .Select(cluster => new OverlapVoice(cluster, representatives.Of(cluster, block.Sequence)))
                    .ToArray();

            detections.Add(new OverlapDetection(
                block.Sequence,
                block.StartSample + (first - blockStart),
                (int)Math.Min(total, int.MaxValue),
                interrupters.Count >= 2,
                voices));
        }

        detections.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        return detections;
    }

    // Diarization label -> the cluster whose blocks most often have it as their top label.
    public static IReadOnlyDictionary<int, int> LabelMap(
        DiarizationInput input,
        IReadOnlyList<SpeakerSegment> segments,
        SpeakerAssignmentResult assignment)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(assignment);

        // The mapping works per block: each block votes for its top label, and each label goes to
        // the cluster that voted for it most.
        var clusters = ClustersBySequence(assignment);
        var sorted = SortedSegments.Of(segments);
        // top label -> (cluster -> block count)
        var cover = new Dictionary<int, Dictionary<int, int>>();
        var clipped = new Dictionary<int, long>();

        for (var i = 0; i < input.Blocks.Count; i++)
        {
            if (!clusters.TryGetValue(input.Blocks[i].Sequence, out var cluster))
            {
                continue;
            }

            var blockStart = input.Offsets[i];
            var blockEnd = blockStart + input.Blocks[i].Samples;
            clipped.Clear();

            for (var s = sorted.FirstEndingAfter(blockStart); s < sorted.Items.Length && sorted.Items[s].StartSample < blockEnd; s++)
            {
                var segment = sorted.Items[s];
                // This is zero or negative for segments that end before the window, and those are
                // ignored.
                var overlap = Math.Min(segment.EndSample, blockEnd) - Math.Max(segment.StartSample, blockStart);

                if (overlap > 0)
                {
                    // Clipped time is accumulated per label, so a label split over several
                    // segments is summed.
                    clipped[segment.Speaker] = clipped.GetValueOrDefault(segment.Speaker) + overlap;
                }
            }

            // Blocks with no diarized speech in their window cast no vote.
            if (clipped.Count == 0)
            {
                continue;
            }

            var speaker = TopLabel(clipped);

            if (!cover.TryGetValue(speaker, out var group))
            {
                cover[speaker] = group = new Dictionary<int, int>();
            }

            group[cluster] = group.GetValueOrDefault(cluster) + 1;
        }

        // Per label, the cluster with the most blocks; ties to the lower cluster, like TopLabel.
        var result = new Dictionary<int, int>(cover.Count);

        foreach (var (label, group) in cover)
        {
            // With the -1 sentinels, the first cluster always wins, since every count is at least
            // 1.
            var top = -1;
            var topCount = -1;

            foreach (var (cluster, count) in group)
            {
                if (count > topCount || (count == topCount && cluster < top))
                {
                    top = cluster;
                    topCount = count;
                }
            }

            result[label] = top;
        }

        return result;
    }

    // Segments sorted by start, with the running maximum of their ends for a binary search.
    private sealed class SortedSegments
    {
        /// <summary>
        /// _maxEndBefore[i] holds the largest end among items 0..i, so it never decreases.
        /// </summary>
        private readonly long[] _maxEndBefore;

        private SortedSegments(SpeakerSegment[] items, long[] maxEndBefore)
        {
            Items = items;
            _maxEndBefore = maxEndBefore;
        }

        public SpeakerSegment[] Items { get; }

        public static SortedSegments Of(IReadOnlyList<SpeakerSegment> segments)
        {
            // Sorting on start, then end, then speaker gives one fixed order even when segments
            // share a start.
            var items = segments
                .OrderBy(s => s.StartSample)
                .ThenBy(s => s.EndSample)
                .ThenBy(s => s.Speaker)
                .ToArray();
            var maxEndBefore = new long[items.Length];
            var max = long.MinValue;

            for (var i = 0; i < items.Length; i++)
            {
                max = Math.Max(max, items[i].EndSample);
                maxEndBefore[i] = max;
            }

            return new SortedSegments(items, maxEndBefore);
        }

        public int FirstEndingAfter(long start)
        {
            var lo = 0;
            var hi = _maxEndBefore.Length;

            // This finds the first index whose running maximum end exceeds start. For ends [5, 3,
            // 9], the maxima are [5, 5, 9], and start 5 gives index 2.
            while (lo < hi)
            {
                var mid = lo + (hi - lo) / 2;

                if (_maxEndBefore[mid] > start)
                {
                    hi = mid;
                }
                else
                {
                    lo = mid + 1;
                }
            }

            // This returns Items.Length when no segment ends after start, so the caller's loop
            // does not run.
            return lo;
        }
    }
}

// The longest members per cluster (ties to the lower sequence). Built once per detection run.
internal sealed class OverlapRepresentatives
{
    // Per cluster, the two longest members; the second serves when the first is excluded.
    private readonly Dictionary<int, (long Sequence, int Samples)[]> _best;

    private OverlapRepresentatives(Dictionary<int, (long, int)[]> best) => _best = best;

    public static OverlapRepresentatives Build(DiarizationInput input, SpeakerAssignmentResult assignment)
    {
        // This builds the same sequence-to-cluster map as ClustersBySequence: unclustered blocks
        // are skipped, and the last duplicate wins.
        var clusters = new Dictionary<long, int>(assignment.Assignments.Count);
        foreach (var item in assignment.Assignments)
        {
            if (item.Cluster is { } cluster)
            {
                clusters[item.Sequence] = cluster;
            }
        }

        var best = new Dictionary<int, (long, int)[]>();

        foreach (var block in input.Blocks)
        {
            if (!clusters.TryGetValue(block.Sequence, out var cluster))
            {
                continue;
            }

            if (!best.TryGetValue(cluster, out var pair))
            {
                // The (-1, -1) entries mark empty slots, and Better ranks any real block above
                // them.
                best[cluster] = pair = [(-1, -1), (-1, -1)];
            }

            var candidate = (block.Sequence, block.Samples);
            if (Better(candidate, pair[0]))
            {
                // The old best moves down to second place, so the second slot keeps the runner-up.
                pair[1] = pair[0];
                pair[0] = candidate;
            }
            else if (Better(candidate, pair[1]))
            {
                pair[1] = candidate;
            }
        }

        return new OverlapRepresentatives(best);
    }

    public long? Of(int cluster, long exceptSequence)
    {
        if (!_best.TryGetValue(cluster, out var pair))
        {
            return null;
        }

        // This returns the first filled slot whose block is not the excluded one. With slots 7
        // (30000 samples) and 3 (20000 samples), Of(c, 7) gives 3, and for a cluster with one
        // block, excluding it gives null.
        foreach (var (sequence, samples) in pair)
        {
            if (samples >= 0 && sequence != exceptSequence)
            {
                return sequence;
            }
        }

        return null;
    }

    /// <summary>
    /// Longer wins; at equal length, the lower sequence wins, so (4, 100) beats (9, 100).
    /// </summary>
    private static bool Better((long Sequence, int Samples) a, (long Sequence, int Samples) b)
        => b.Samples < 0 || a.Samples > b.Samples || (a.Samples == b.Samples && a.Sequence < b.Sequence);
}
