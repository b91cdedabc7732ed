/*
 * Maps the speaker clusters from a new diarization run of a saved audio channel onto the speakers
 * already stored for that audio, using summed time overlap between new and old utterances. The two
 * convenience overloads keep only the channel's utterances, turn them into millisecond tuples and
 * hand them to the core MapSpeakers. The core method builds an overlap matrix with
 * CalculateOverlapMatrix and CalculateOverlap. On the microphone channel it picks a Me cluster,
 * collects majority-overlap candidates among named speakers, and resolves them so each speaker
 * goes to at most one cluster. CreateDefaultMapping skips overlap entirely and returns a single
 * result with cluster -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Storage;

namespace torraVik.Core.Transcription.Retranscription;

/// <summary>
/// Resultado do mapeamento de identidade para um cluster de fala da requalificação de um áudio salvo.
/// </summary>
public sealed record SpeakerMappingResult(
    AudioChannelKind Channel,
    int NewCluster,
    long? PreviousSpeakerId,
    string? DisplayName,
    int Role,
    long OverlapDurationMs,
    long TotalClusterDurationMs)
{
    /// <summary>
    /// Nome de exibição efetivo (ou designação padrão).
    /// </summary>
    public string EffectiveDisplayName
        => string.IsNullOrEmpty(DisplayName) ? Output.SpeakerLabels.For((SpeakerRole)Role, NewCluster >= 0 ? NewCluster : null) : DisplayName;

    /// <summary>
    /// Designação padrão ("Me", "Outro 1", etc.).
    /// </summary>
    public string DefaultDesignation => Output.SpeakerLabels.For((SpeakerRole)Role, NewCluster >= 0 ? NewCluster : null);
}

/// <summary>
/// Funcionalidades para mapear identidades de falantes de uma execução de requalificação
/// em relação aos falantes de um áudio salvo, usando sobreposição temporal de utterances.
/// </summary>
public static class SpeakerMapping
{
    /// <summary>
    /// Calcule a sobreposição temporal exata entre dois intervalos em milissegundos (ms).
    /// Se não houver sobreposição, retorna 0.
    /// </summary>
    public static long CalculateOverlap(long start1, long end1, long start2, long end2)
    {
        // Intervals behave as half-open: [0,100) and [100,200) give 100 minus 100, which is 0,
        // while [50,150) and [100,300) give 150 minus 100, which is 50. The outer Max turns the
        // negative difference of disjoint intervals into 0.
        long overlapStart = Math.Max(start1, start2);
        long overlapEnd = Math.Min(end1, end2);
        return Math.Max(0L, overlapEnd - overlapStart);
    }

    /// <summary>
    /// Calcule a matriz de sobreposições totais entre os clusters novos e os IDs antigos de falantes.
    /// </summary>
    public static Dictionary<(int NewCluster, long OldId), long> CalculateOverlapMatrix(
        IReadOnlyList<(int Cluster, long Start, long End)> newUtterances,
        IReadOnlyList<(long SpeakerId, long Start, long End)> oldUtterances)
    {
        ArgumentNullException.ThrowIfNull(newUtterances);
        ArgumentNullException.ThrowIfNull(oldUtterances);

        var matrix = new Dictionary<(int NewCluster, long OldId), long>();

        foreach (var newU in newUtterances)
        {
            // Empty or reversed spans are skipped on both sides, so they add nothing. The nested
            // loop costs the new count times the old count.
            if (newU.End <= newU.Start) continue;

            foreach (var oldU in oldUtterances)
            {
                if (oldU.End <= oldU.Start) continue;

                long overlap = CalculateOverlap(newU.Start, newU.End, oldU.Start, oldU.End);
                if (overlap > 0)
                {
                    var key = (newU.Cluster, oldU.SpeakerId);
                    // Overlap adds up across every utterance pair, so a cluster and speaker that
                    // meet in several places get the total. Pairs that never overlap get no key,
                    // and readers treat them as 0 through GetValueOrDefault.
                    matrix[key] = matrix.GetValueOrDefault(key, 0L) + overlap;
                }
            }
        }

        return matrix;
    }

    /// <summary>
    /// Efetue o mapeamento de identidades falantes de um canal. Um cluster só herda uma identidade
    /// antiga nomeada quando ela responde por mais de 50 % da sua sobreposição com falantes antigos,
    /// e cada identidade é atribuída a no máximo um cluster (1:1); os demais ficam como participantes novos.
    /// </summary>
    public static IReadOnlyList<SpeakerMappingResult> MapSpeakers(
        AudioChannelKind channel,
        IReadOnlyList<StoredSpeaker> oldSpeakers,
        IReadOnlyList<(long SpeakerId, long Start, long End)> oldUtterances,
        IReadOnlyList<(int Cluster, long Start, long End)> newUtterances)
    {
        ArgumentNullException.ThrowIfNull(oldSpeakers);
        ArgumentNullException.ThrowIfNull(oldUtterances);
        ArgumentNullException.ThrowIfNull(newUtterances);

        // Only this channel's speakers count. Old utterances whose speaker id is not among them
        // are dropped before the matrix is built, so ids from other channels cannot add overlap.
        var channelOldSpeakers = oldSpeakers.Where(s => s.Channel == channel).ToList();
        var validSpeakerIds = new HashSet<long>(channelOldSpeakers.Select(s => s.Id));
        var validOldUtterances = oldUtterances.Where(u => validSpeakerIds.Contains(u.SpeakerId)).ToList();

        // Ascending distinct order fixes the order of the results and makes the lowest cluster the
        // starting choice for Me. With no new utterances, the result is empty.
        var clusters = newUtterances.Select(u => u.Cluster).Distinct().Order().ToList();
        if (clusters.Count == 0)
        {
            return Array.Empty<SpeakerMappingResult>();
        }

        // Negative spans are clamped to 0 before summing. For example, spans 0–1000 and 3000–2500
        // give a cluster duration of 1000.
        var clusterDurations = clusters.ToDictionary(
            c => c,
            c => newUtterances.Where(u => u.Cluster == c).Sum(u => Math.Max(0L, u.End - u.Start)));

        var matrix = CalculateOverlapMatrix(newUtterances, validOldUtterances);
        // This is each cluster's overlap with all of the channel's old speakers, named or not. It
        // is the denominator for the majority test below.
        var oldSpeakerOverlaps = clusters.ToDictionary(
            c => c,
            c => channelOldSpeakers.Sum(s => matrix.GetValueOrDefault((c, s.Id), 0L)));

        int? meCluster = null;
        StoredSpeaker? meSpeaker = null;
        if (channel == AudioChannelKind.Microphone)
        {
            meSpeaker = channelOldSpeakers.FirstOrDefault(s => s.Role == SpeakerRole.Me);
            if (meSpeaker != null)
            {
                // Starting at -1 lets a cluster win even with zero overlap. An overlap tie goes to
                // the longer cluster, and a full tie keeps the lower cluster. Example: clusters 0
                // and 1 both overlap Me by 0, with durations 500 and 900, so cluster 1 becomes Me.
                long maxMeOverlap = -1;
                int bestMeCluster = clusters[0];
                foreach (var c in clusters)
                {
                    long overlap = matrix.GetValueOrDefault((c, meSpeaker.Id), 0L);
                    if (overlap > maxMeOverlap || (overlap == maxMeOverlap && clusterDurations[c] > clusterDurations[bestMeCluster]))
                    {
                        maxMeOverlap = overlap;
                        bestMeCluster = c;
                    }
                }
                meCluster = bestMeCluster;
            }
            else
            {
                // Without a stored Me speaker, the longest cluster becomes Me. OrderByDescending
                // is stable, so among equal durations the lowest cluster wins.
                meCluster = clusters.OrderByDescending(c => clusterDurations[c]).First();
            }
        }

        // Only speakers with a non-blank display name can be inherited, while unnamed speakers
        // still count toward the overlap total.
        var candidateSpeakers = channelOldSpeakers.Where(s => !string.IsNullOrWhiteSpace(s.DisplayName)).ToList();
        var assignmentCandidates = new List<(int Cluster, StoredSpeaker Speaker, long Overlap, long ClusterDur)>();

        foreach (var c in clusters)
        {
            long clusterDur = clusterDurations[c];
            long totalOldOverlap = oldSpeakerOverlaps[c];
            // A cluster that overlaps no old speaker of this channel has nothing to inherit.
            if (totalOldOverlap <= 0) continue;

            foreach (var s in candidateSpeakers)
            {
                long overlap = matrix.GetValueOrDefault((c, s.Id), 0L);
                // The test needs a strict majority: with a total of 1000, an overlap of 500 fails
                // and 501 passes. The break limits each cluster to at most one candidate.
                if (overlap * 2 > totalOldOverlap)
                {
                    assignmentCandidates.Add((c, s, overlap, clusterDur));
                    break;
                }
            }
        }

        var clusterToSpeaker = new Dictionary<int, StoredSpeaker>();
        // When several clusters claim the same speaker, the longest cluster wins, then the larger
        // overlap, then the lower cluster number. The losing clusters inherit nothing unless the
        // Me fallback below applies.
        foreach (var group in assignmentCandidates.GroupBy(c => c.Speaker.Id))
        {
            var best = group.OrderByDescending(c => c.ClusterDur)
                            .ThenByDescending(c => c.Overlap)
                            .ThenBy(c => c.Cluster)
                            .First();
            clusterToSpeaker[best.Cluster] = best.Speaker;
        }

        var results = new List<SpeakerMappingResult>(clusters.Count);
        foreach (var c in clusters)
        {
            int role;
            // Every loopback cluster is Remote. On any other channel only the chosen Me cluster
            // gets Me and the rest get Microphone. meCluster stays null except on the microphone
            // channel.
            if (channel == AudioChannelKind.Loopback)
            {
                role = (int)SpeakerRole.Remote;
            }
            else
            {
                role = (c == meCluster) ? (int)SpeakerRole.Me : (int)SpeakerRole.Microphone;
            }

            string? displayName = null;
            long? prevId = null;
            long overlapMs = 0;

            // A majority assignment comes first. Otherwise the Me cluster takes the stored Me
            // speaker, unless that speaker already went to another cluster, which keeps the
            // mapping one to one. This path can carry a null or blank name, which
            // EffectiveDisplayName then replaces with the default label.
            if (clusterToSpeaker.TryGetValue(c, out var speaker))
            {
                displayName = speaker.DisplayName;
                prevId = speaker.Id;
                // The overlap reported is only the one with the inherited speaker. For a cluster
                // that inherits nothing it stays 0.
                overlapMs = matrix.GetValueOrDefault((c, speaker.Id), 0L);
            }
            else if (c == meCluster && meSpeaker != null && !clusterToSpeaker.Values.Any(s => s.Id == meSpeaker.Id))
            {
                displayName = meSpeaker.DisplayName;
                prevId = meSpeaker.Id;
                overlapMs = matrix.GetValueOrDefault((c, meSpeaker.Id), 0L);
            }

            results.Add(new SpeakerMappingResult(
                channel,
                c,
                prevId,
                displayName,
                role,
                overlapMs,
                clusterDurations[c]));
        }

        return results;
    }

    /// <summary>
    /// Mesma lógica de mapeamento, mas utilizando as utterances retranscritas diretamente.
    /// </summary>
    public static IReadOnlyList<SpeakerMappingResult> MapSpeakers(
        AudioChannelKind channel,
        IReadOnlyList<StoredSpeaker> oldSpeakers,
        IReadOnlyList<StoredUtterance> oldUtterances,
        IReadOnlyList<(RetranscribedUtterance Utterance, int Cluster)> newUtterances)
    {
        ArgumentNullException.ThrowIfNull(oldSpeakers);
        ArgumentNullException.ThrowIfNull(oldUtterances);
        ArgumentNullException.ThrowIfNull(newUtterances);

        // Both sides are filtered to the channel. Start and End are truncated to whole
        // milliseconds by the cast to long.
        var oldUList = oldUtterances
            .Where(u => u.Channel == channel)
            .Select(u => (u.SpeakerId, (long)u.Start.TotalMilliseconds, (long)u.End.TotalMilliseconds))
            .ToList();

        var newUList = newUtterances
            .Where(nu => nu.Utterance.Channel == channel)
            .Select(nu => (nu.Cluster, nu.Utterance.StartMs, nu.Utterance.EndMs))
            .ToList();

        return MapSpeakers(channel, oldSpeakers, oldUList, newUList);
    }

    /// <summary>
    /// Mesma lógica de mapeamento, usando o cluster de cada utterance retranscrita (0 quando ausente).
    /// </summary>
    public static IReadOnlyList<SpeakerMappingResult> MapSpeakers(
        AudioChannelKind channel,
        IReadOnlyList<StoredSpeaker> oldSpeakers,
        IReadOnlyList<StoredUtterance> oldUtterances,
        IReadOnlyList<RetranscribedUtterance> newUtterances)
    {
        ArgumentNullException.ThrowIfNull(oldSpeakers);
        ArgumentNullException.ThrowIfNull(oldUtterances);
        ArgumentNullException.ThrowIfNull(newUtterances);

        // A missing cluster becomes 0, so unclustered utterances merge into the same group as
        // cluster 0.
        var withClusters = newUtterances
            .Select(u => (u, u.Cluster.GetValueOrDefault()))
            .ToList();

        return MapSpeakers(channel, oldSpeakers, oldUtterances, withClusters);
    }

    /// <summary>
    /// Cria um mapeamento padrão para quando ocorrer overflow da capacidade de diarização.
    /// </summary>
    public static IReadOnlyList<SpeakerMappingResult> CreateDefaultMapping(
        AudioChannelKind channel,
        IReadOnlyList<StoredSpeaker>? oldSpeakers,
        long totalSpeechDurationMs)
    {
        // The single result uses cluster -1, which the record's label properties pass to
        // SpeakerLabels.For as null. Overlap and duration are both set to the total speech
        // duration, and null oldSpeakers leaves no previous id or name. Any channel other than
        // Microphone takes the loopback branch, which reuses the first loopback speaker whatever
        // its role.
        if (channel == AudioChannelKind.Microphone)
        {
            var oldMe = oldSpeakers?.FirstOrDefault(s => s.Channel == AudioChannelKind.Microphone && s.Role == SpeakerRole.Me);
            return
            [
                new SpeakerMappingResult(
                    AudioChannelKind.Microphone,
                    -1,
                    oldMe?.Id,
                    oldMe?.DisplayName,
                    (int)SpeakerRole.Me,
                    totalSpeechDurationMs,
                    totalSpeechDurationMs)
            ];
        }
        else
        {
            var oldOther = oldSpeakers?.FirstOrDefault(s => s.Channel == AudioChannelKind.Loopback);
            return
            [
                new SpeakerMappingResult(
                    AudioChannelKind.Loopback,
                    -1,
                    oldOther?.Id,
                    oldOther?.DisplayName,
                    (int)SpeakerRole.Remote,
                    totalSpeechDurationMs,
                    totalSpeechDurationMs)
            ];
        }
    }
}
