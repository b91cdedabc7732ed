using System;
using System.Collections.Generic;
using System.Linq;

namespace torraVik.Core.Diarization;

/// <summary>
/// Принадлежность блока спикеру определяется его местом на оси времени.
/// Каждому блоку достаётся кластер, чья речь перекрывает его дольше всех.
/// </summary>
internal static class SpeakerAssigner
{
    /// <summary>
    /// Блоку достаётся голос, под который у него больше всего совпало по времени.
    /// При ничьей выигрывает кластер с самой ранней репликой.
    /// </summary>
    public static SpeakerAssignmentResult? Assign(
        DiarizationInput input,
        IReadOnlyList<SpeakerSegment> segments,
        IReadOnlyCollection<long>? storedSequences = null)
    {
        if (segments.Count == 0) return null;

        var speech = segments.OrderBy(s => s.StartSample).ThenBy(s => s.EndSample).ToArray();
        var prefixMaxEnd = PrefixMaxEnd(speech);
        var firstStartOfCluster = FirstStartOfClusters(speech);

        var stored = storedSequences is null ? null : new HashSet<long>(storedSequences);
        var cluster = new int[input.Blocks.Count];
        var overlaps = new Dictionary<int, long>();
        for (var i = 0; i < cluster.Length; i++)
        {
            var start = input.Offsets[i];
            cluster[i] = ClusterOfBlock(
                speech, prefixMaxEnd, firstStartOfCluster, overlaps,
                start, start + input.Blocks[i].Samples);
        }

        // Спикеры нумеруются по порядку первого появления их кластера среди блоков.
        var emitted = new Dictionary<int, int>();
        var assignments = new List<DiarizationAssignment>(stored?.Count ?? input.Blocks.Count);
        var assigned = new HashSet<long>();
        for (var i = 0; i < cluster.Length; i++)
        {
            var sequence = input.Blocks[i].Sequence;
            if (stored is not null && !stored.Contains(sequence)) continue;
            if (!emitted.TryGetValue(cluster[i], out var speaker))
            {
                speaker = emitted.Count;
                emitted.Add(cluster[i], speaker);
            }
            assignments.Add(new DiarizationAssignment(sequence, speaker));
            assigned.Add(sequence);
        }

        // Сохранённые блоки, которых нет во входе, остаются без спикера.
        var unassigned = 0;
        if (stored is not null)
        {
            foreach (var sequence in stored)
            {
                if (assigned.Contains(sequence)) continue;
                assignments.Add(new DiarizationAssignment(sequence, null));
                unassigned++;
            }
        }

        assignments.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        return new SpeakerAssignmentResult(
            assignments,
            emitted.Count,
            assigned.Count,
            unassigned);
    }

    /// <summary>
    /// Кластеры, перекрывающие блок по времени, наибольший получает. Ничью
    /// выбирает кластер самой ранней реплики. Если перекрытия нет ни у кого,
    /// блок получает кластер ближайшей к нему речи.
    /// </summary>
    private static int ClusterOfBlock(
        SpeakerSegment[] bySpeech,
        long[] prefixMaxEnd,
        Dictionary<int, long> firstStart,
        Dictionary<int, long> overlaps,
        long start,
        long end)
    {
        overlaps.Clear();
        for (var i = FirstIndexEndingAfter(prefixMaxEnd, start);
             i < bySpeech.Length && bySpeech[i].StartSample < end;
             i++)
        {
            var s = bySpeech[i];
            var share = Math.Min(s.EndSample, end) - Math.Max(s.StartSample, start);
            if (share <= 0) continue;
            overlaps[s.Speaker] = overlaps.GetValueOrDefault(s.Speaker) + share;
        }

        if (overlaps.Count == 0) return NearestSegment(bySpeech, start, end).Speaker;

        var best = 0;
        var bestShare = -1L;
        foreach (var (speaker, share) in overlaps)
            if (share > bestShare || (share == bestShare && EarlierCluster(firstStart, speaker, best)))
            {
                best = speaker;
                bestShare = share;
            }
        return best;
    }

    /// <summary>
    /// Кластер с более ранней первой репликой; при равных началах — с меньшим номером.
    /// </summary>
    private static bool EarlierCluster(Dictionary<int, long> firstStart, int candidate, int current)
    {
        if (firstStart[candidate] == firstStart[current]) return candidate < current;
        return firstStart[candidate] < firstStart[current];
    }

    /// <summary>
    /// Речь, ближайшая к блоку по обе стороны.
    /// </summary>
    private static SpeakerSegment NearestSegment(SpeakerSegment[] bySpeech, long start, long end)
    {
        var nearest = bySpeech[0];
        var nearestDistance = long.MaxValue;
        foreach (var segment in bySpeech)
        {
            var distance = Math.Max(0, Math.Max(segment.StartSample - end, start - segment.EndSample));
            if (distance >= nearestDistance) continue;
            nearest = segment;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// Префиксный максимум концов отрезков, упорядоченных по началу.
    /// </summary>
    private static long[] PrefixMaxEnd(SpeakerSegment[] bySpeech)
    {
        var result = new long[bySpeech.Length];
        var best = long.MinValue;
        for (var i = 0; i < bySpeech.Length; i++)
        {
            best = Math.Max(best, bySpeech[i].EndSample);
            result[i] = best;
        }
        return result;
    }

    /// <summary>
    /// Первый отрезок, доходящий до блока: всё левее него закончилось до его
    /// начала.
    /// </summary>
    private static int FirstIndexEndingAfter(long[] maxEndBefore, long start)
    {
        var lo = 0;
        var hi = maxEndBefore.Length;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (maxEndBefore[mid] > start) hi = mid;
            else lo = mid + 1;
        }
        return lo;
    }

    /// <summary>
    /// Начало первой реплики кластера.
    /// </summary>
    private static Dictionary<int, long> FirstStartOfClusters(SpeakerSegment[] bySpeech)
    {
        var result = new Dictionary<int, long>();
        foreach (var segment in bySpeech)
            result.TryAdd(segment.Speaker, segment.StartSample);
        return result;
    }
}

/// <summary>
/// Итог того, к кому отнесён каждый блок своей реплики.
/// </summary>
/// <param name="Assignments">К кому отнесён каждый блок, по порядку номеров.</param>
/// <param name="Speakers">Сколько разных спикеров получили блоки.</param>
/// <param name="Assigned">Сколько блоков получили место.</param>
/// <param name="Unassigned">Сколько сохранённых блоков не нашлось во входе и осталось без спикера.</param>
internal sealed record SpeakerAssignmentResult(
    IReadOnlyList<DiarizationAssignment> Assignments,
    int Speakers,
    int Assigned,
    int Unassigned);
