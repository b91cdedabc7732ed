using System.Diagnostics;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization;

/// <summary>
/// Уточнение назначения реплик по голосовым отпечаткам (правила — <see cref="RefinementRules"/>):
/// реплика, чей отпечаток ближе к другому говорящему хотя бы на <see cref="RefinementRules.Margin"/>,
/// переносится к нему.
/// </summary>
/// <remarks>
/// Отпечаток берётся у каждой реплики не короче <see cref="RefinementRules.MinUtteranceSamples"/>.
/// Образ говорящего складывается из отпечатков его реплик не длиннее
/// <see cref="RefinementRules.MaxUtteranceSamples"/> с весом их длины; говорящий, набравший меньше
/// <see cref="RefinementRules.MinClusterSpeechSamples"/> такой речи, в сравнении не участвует.
/// Собственный образ реплики сравнивается без её вклада.
/// </remarks>
internal static class AssignmentRefinement
{
    /// <summary>Уточняет назначение <paramref name="assignment"/> по отпечаткам блоков входа.</summary>
    /// <param name="input">Вход разметки.</param>
    /// <param name="assignment">Назначение по разметке движка.</param>
    /// <param name="embedder">Вычислитель голосовых отпечатков.</param>
    /// <param name="options">Параметры разметки.</param>
    /// <param name="progress">Ход работы.</param>
    /// <param name="logger">Журнал.</param>
    /// <param name="sessionId">Сессия — для журнала; <see langword="null"/> — прогон без хранилища.</param>
    /// <param name="cancellationToken">Отмена.</param>
    public static async Task<RefinedAssignment> RefineAsync(
        DiarizationInput input,
        SpeakerAssignmentResult assignment,
        IUtteranceEmbedder embedder,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        ILogger logger,
        long? sessionId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(assignment);
        ArgumentNullException.ThrowIfNull(embedder);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        var started = Stopwatch.GetTimestamp();
        var rules = RefinementRules.Default;

        var indexOf = new Dictionary<long, int>(input.Blocks.Count);
        for (var i = 0; i < input.Blocks.Count; i++)
            indexOf[input.Blocks[i].Sequence] = i;

        var candidates = new List<(long Sequence, int Cluster, int Index)>();
        foreach (var item in assignment.Assignments)
        {
            if (item.Cluster is { } cluster && indexOf.TryGetValue(item.Sequence, out var index)
                && input.Blocks[index].Samples >= rules.MinUtteranceSamples)
            {
                candidates.Add((item.Sequence, cluster, index));
            }
        }

        if (candidates.Count == 0)
            return Unchanged(assignment, DiarizationRefinementStatus.NoBasis, 0, started);

        Report(progress, 0, candidates.Count);
        IReadOnlyList<float[]> vectors;
        try
        {
            vectors = await embedder.EmbedAsync(
                    input.Samples,
                    // Реплика длиннее предела отпечатка (25 с) отпечатывается по началу: в основу она не идёт, но перенести её можно.
                    [.. candidates.Select(item => new InputSpan(input.Offsets[item.Index], Math.Min(input.Blocks[item.Index].Samples, rules.MaxUtteranceSamples)))],
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SpeechEngineException error) when (!error.IsOutOfMemory)
        {
            logger.LogWarning(error, "Уточнение разметки сессии #{SessionId}: отпечатки не вычислились, назначение оставлено как есть",
                sessionId);
            return Unchanged(assignment, DiarizationRefinementStatus.Failed, 0, started);
        }

        if (vectors.Count != candidates.Count)
        {
            logger.LogWarning("Уточнение разметки сессии #{SessionId}: отпечатков {Vectors} вместо {Expected}",
                sessionId, vectors.Count, candidates.Count);
            return Unchanged(assignment, DiarizationRefinementStatus.Failed, 0, started);
        }

        Report(progress, candidates.Count, candidates.Count);
        cancellationToken.ThrowIfCancellationRequested();

        var items = new List<RefinementItem>(candidates.Count);
        for (var i = 0; i < candidates.Count; i++)
        {
            // Отпечатка нет, если признаков реплики не хватило: такая реплика остаётся на месте.
            if (vectors[i] is { } raw && Normalized(raw) is { } vector)
                items.Add(new RefinementItem(candidates[i].Sequence, candidates[i].Cluster, input.Blocks[candidates[i].Index].Samples, vector));
        }

        // Образы говорящих: взвешенная длиной сумма отпечатков реплик, годных в основу.
        var sums = new Dictionary<int, double[]>();
        var speech = new Dictionary<int, long>();
        foreach (var item in items.Where(item => IsBasis(item, rules)))
        {
            if (!sums.TryGetValue(item.Cluster, out var sum))
                sums[item.Cluster] = sum = new double[item.Embedding.Length];
            if (sum.Length != item.Embedding.Length)
                continue;
            for (var d = 0; d < sum.Length; d++)
                sum[d] += item.Samples * (double)item.Embedding[d];
            speech[item.Cluster] = speech.GetValueOrDefault(item.Cluster) + item.Samples;
        }

        var basis = speech.Where(pair => pair.Value >= rules.MinClusterSpeechSamples).Select(pair => pair.Key).ToHashSet();
        if (basis.Count < 2)
            return Unchanged(assignment, DiarizationRefinementStatus.NoBasis, items.Count, started);

        var moves = new Dictionary<long, int>();
        foreach (var item in items)
        {
            if (!basis.Contains(item.Cluster))
                continue;

            var own = Similarity(item.Embedding, sums[item.Cluster], IsBasis(item, rules) ? item : null);
            if (own is not { } ownSimilarity)
                continue;

            var bestCluster = -1;
            var bestSimilarity = double.NegativeInfinity;
            foreach (var cluster in basis.Order())
            {
                if (cluster == item.Cluster || Similarity(item.Embedding, sums[cluster], null) is not { } similarity)
                    continue;
                if (similarity > bestSimilarity)
                {
                    bestSimilarity = similarity;
                    bestCluster = cluster;
                }
            }

            if (bestCluster >= 0 && bestSimilarity - ownSimilarity >= rules.Margin)
                moves[item.Sequence] = bestCluster;
        }

        var refined = moves.Count == 0 ? assignment : Renumbered(assignment, moves);
        logger.LogInformation(
            "Уточнение разметки сессии #{SessionId}: отпечатков {Embedded}, говорящих в основе {Basis}, перенесено реплик {Moved}",
            sessionId, items.Count, basis.Count, moves.Count);
        return new RefinedAssignment(
            refined,
            new DiarizationRefinement(DiarizationRefinementStatus.Completed, items.Count, moves.Count, Elapsed(started)));
    }

    private static bool IsBasis(RefinementItem item, RefinementRules rules) => item.Samples <= rules.MaxUtteranceSamples;

    /// <summary>
    /// Назначение с переносами; говорящие нумеруются заново по первому появлению, как у
    /// <see cref="SpeakerAssigner"/>, чтобы опустевший говорящий не оставил дыры в номерах.
    /// </summary>
    private static SpeakerAssignmentResult Renumbered(SpeakerAssignmentResult assignment, Dictionary<long, int> moves)
    {
        var numbers = new Dictionary<int, int>();
        var assignments = new List<DiarizationAssignment>(assignment.Assignments.Count);
        foreach (var item in assignment.Assignments.OrderBy(item => item.Sequence))
        {
            if (item.Cluster is not { } cluster)
            {
                assignments.Add(item);
                continue;
            }

            cluster = moves.GetValueOrDefault(item.Sequence, cluster);
            if (!numbers.TryGetValue(cluster, out var number))
            {
                number = numbers.Count;
                numbers.Add(cluster, number);
            }

            assignments.Add(new DiarizationAssignment(item.Sequence, number));
        }

        return assignment with { Assignments = assignments, Speakers = numbers.Count };
    }

    /// <summary>Косинус отпечатка с образом говорящего; <paramref name="excluded"/> вычитается из образа.</summary>
    private static double? Similarity(float[] vector, double[] sum, RefinementItem? excluded)
    {
        if (sum.Length != vector.Length)
            return null;

        double dot = 0, norm = 0;
        for (var d = 0; d < sum.Length; d++)
        {
            var value = sum[d] - (excluded is { } item ? item.Samples * (double)item.Embedding[d] : 0);
            dot += value * vector[d];
            norm += value * value;
        }

        return norm > 0 ? dot / Math.Sqrt(norm) : null;
    }

    /// <summary>Отпечаток единичной длины; нулевой или нечисловой — <see langword="null"/>.</summary>
    private static float[]? Normalized(float[] vector)
    {
        double norm = 0;
        foreach (var value in vector)
            norm += (double)value * value;
        if (!(norm > 0) || !double.IsFinite(norm))
            return null;

        var scale = 1 / Math.Sqrt(norm);
        var result = new float[vector.Length];
        for (var d = 0; d < vector.Length; d++)
            result[d] = (float)(vector[d] * scale);
        return result;
    }

    private static RefinedAssignment Unchanged(
        SpeakerAssignmentResult assignment, DiarizationRefinementStatus status, int embedded, long started) =>
        new(assignment, new DiarizationRefinement(status, embedded, 0, Elapsed(started)));

    private static TimeSpan Elapsed(long started) =>
        TimeSpan.FromMilliseconds((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);

    private static void Report(IProgress<DiarizationProgress>? progress, int processed, int total)
    {
        // Прогресс — вспомогательная информация: сбой его отображения не должен мешать работе.
        try { progress?.Report(new DiarizationProgress(DiarizationPhase.Embeddings, processed, total)); } catch (Exception) { }
    }
}
