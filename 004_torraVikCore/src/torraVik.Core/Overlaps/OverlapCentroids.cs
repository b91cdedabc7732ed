using torraVik.Core.Diarization;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Overlaps;

/// <summary>
///     Одна реплика сеанса, как ее видят наложения: номер реплики, чтобы найти ее вектор,
///     и границы, чтобы взять ее звук.
/// </summary>
/// <param name="Sequence">Номер реплики (<c>utterance.sequence</c>).</param>
/// <param name="StartMs">Начало реплики в миллисекундах сеанса.</param>
/// <param name="EndMs">Конец реплики в миллисекундах сеанса.</param>
/// <param name="Group">Группа говорящего, по которой копится центроид.</param>
internal readonly record struct OverlapSpeech(long Sequence, long StartMs, long EndMs, long Group)
{
    /// <summary>Длина реплики в отсчетах при 16 кГц.</summary>
    public long Samples => (EndMs - StartMs) * 16;
}

/// <summary>Сумма взвешенных векторов группы и ее суммарный вес.</summary>
internal sealed record OverlapCentroid(double[] Sum, long Weight);

/// <summary>
///     Центроиды групп, векторы реплик по их номеру и число реплик, для которых вектор получен.
/// </summary>
internal sealed record OverlapCentroidSet(
    IReadOnlyDictionary<long, OverlapCentroid> Groups,
    IReadOnlyDictionary<long, float[]> Vectors,
    int Embedded);

/// <summary>
///     Центроиды групп: по выбранным репликам звук читается чанками из целых реплик,
///     для каждой реплики берется вектор, и в сумму ее группы он входит с весом длины реплики.
/// </summary>
internal static class OverlapCentroids
{
    /// <summary>В чанке наложений звучит не больше десяти минут (9 600 000 отсчетов по 16 кГц).</summary>
    public const int ChunkSamples = 9600000;

    /// <summary>Собирает центроиды групп и векторы реплик.</summary>
    public static async Task<OverlapCentroidSet> PrepareAsync(IReadOnlyList<OverlapSpeech> speech,
        IOverlapAudio audio,
        IUtteranceEmbedder embedder,
        OverlapRules rules,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var selected = Select(speech, rules);
        var groups = new Dictionary<long, double[]>();
        var weights = new Dictionary<long, long>();
        var vectors = new Dictionary<long, float[]>();
        var unreadable = 0;
        var failedChunks = 0;
        foreach (var chunk in Chunks(selected))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pcm = new float[chunk.Sum(item => (int)item.Samples)];
            var used = new List<OverlapSpeech>(chunk.Count);
            var spans = new List<InputSpan>(chunk.Count);
            var position = 0;
            foreach (var item in chunk)
            {
                float[] read;
                try
                {
                    read = audio.Read(item.Sequence, item.StartMs, item.EndMs);
                }
                catch (OverlapAudioException)
                {
                    //Звук реплики не прочитан: пропуск учитывается в протоколе.
                    unreadable++;
                    continue;
                }

                read.CopyTo(pcm, position);
                spans.Add(new InputSpan(position, read.Length));
                used.Add(item);
                position += read.Length;
            }

            if (spans.Count == 0)
            {
                continue;
            }

            IReadOnlyList<float[]?> embeddings;
            try
            {
                embeddings = await embedder.EmbedAsync(pcm, spans, cancellationToken).ConfigureAwait(false);
            }
            catch (Speech.SpeechEngineException exception) when (!exception.IsOutOfMemory)
            {
                //Порция признаков не прочиталась: ее реплики остаются без вектора,
                //а сбор продолжается со следующей порции.
                failedChunks++;
                logger.LogWarning(exception, "Признаки голоса порции реплик не получены: порция пропущена, реплик {Count}",
                    spans.Count);
                continue;
            }

            if (embeddings.Count != used.Count)
            {
                failedChunks++;
                logger.LogWarning("Эмбеддер вернул {Count} векторов на {Spans} отрезков: порция пропущена",
                    embeddings.Count, used.Count);
                continue;
            }

            for (var index = 0; index < used.Count; index++)
            {
                if (embeddings[index] == null)
                {
                    continue;
                }

                AddToGroup(groups, weights, used[index].Group, embeddings[index]!, used[index].Samples);
                vectors[used[index].Sequence] = embeddings[index]!;
            }
        }

        var centroids = weights.Where(pair => pair.Value > 0)
            .ToDictionary(pair => pair.Key, pair => new OverlapCentroid(groups[pair.Key], pair.Value));
        logger.LogInformation(
            "Центроиды собеседников: групп {Groups}, реплик с вектором {Embedded} из {Selected}, не прочитано {Unreadable}, порций с ошибкой {Failed}",
            centroids.Count, vectors.Count, selected.Count, unreadable, failedChunks);
        return new OverlapCentroidSet(centroids, vectors, vectors.Count);
    }

    /// <summary>Реплики для центроидов: в пределах допустимой длины, по номеру реплики.</summary>
    internal static List<OverlapSpeech> Select(IReadOnlyList<OverlapSpeech> speech, OverlapRules rules)
    {
        var selected = new List<OverlapSpeech>();
        foreach (var group in speech.Where(item => item.Samples >= rules.MinEmbeddingSamples
                                                   && item.Samples <= rules.MaxEmbeddingSamples)
                     .GroupBy(item => item.Group))
        {
            //В каждой группе копятся сначала самые длинные реплики, пока не набран потолок группы.
            var perGroup = 0L;
            foreach (var item in group.OrderByDescending(item => item.Samples).ThenBy(item => item.Sequence))
            {
                if (perGroup >= rules.MaxCentroidSamplesPerGroup)
                {
                    break;
                }

                selected.Add(item);
                perGroup += item.Samples;
            }
        }

        selected.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        return selected;
    }

    /// <summary>Чанки до <see cref="ChunkSamples" /> по целым репликам, жадно.</summary>
    private static IEnumerable<List<OverlapSpeech>> Chunks(List<OverlapSpeech> selected)
    {
        var chunk = new List<OverlapSpeech>();
        long total = 0;
        foreach (var item in selected)
        {
            if (chunk.Count > 0 && total + item.Samples > ChunkSamples)
            {
                yield return chunk;
                chunk = [];
                total = 0;
            }

            chunk.Add(item);
            total += item.Samples;
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }

    /// <summary>Добавляет вектор в сумму группы с весом длины реплики.</summary>
    private static void AddToGroup(Dictionary<long, double[]> sums, Dictionary<long, long> weights,
        long group, float[] vector, long samples)
    {
        if (!sums.TryGetValue(group, out var sum))
        {
            sums[group] = sum = new double[vector.Length];
            weights[group] = 0;
        }

        if (sum.Length != vector.Length)
        {
            //Другая размерность вектора: в сумму группы он не входит.
            return;
        }

        for (var index = 0; index < sum.Length; index++)
        {
            sum[index] += samples * (double)vector[index];
        }

        weights[group] += samples;
    }
}
