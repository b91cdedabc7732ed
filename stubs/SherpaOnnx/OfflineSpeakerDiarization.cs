// Заглушка вместо C#-привязки sherpa-onnx: OfflineSpeakerDiarization (pyannote-сегментация + CAM++).
// Члены, которые вызывает torraVik.Core.Diarization.SherpaSpeakerDiarizer.
// Моделей нет: участки речи ищутся по энергии кадров, каждый участок режется на куски,
// у кусков считаются голосовые векторы из спектра (SignalFeatures), куски объединяются
// агломеративной кластеризацией по косинусному расстоянию центров: до NumClusters кластеров,
// если оно задано, иначе пока ближайшие кластеры ближе Threshold. Как pyannote, разметка отдаёт
// перекрытия: кусок, чей вектор лежит у смеси центров двух собеседников, получает участки обоих
// (если один голос заглушает в спектре другой, кусок остаётся за громким).

using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>Модель сегментации pyannote.</summary>
public struct OfflineSpeakerSegmentationPyannoteModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig()
    {
        Model = "";
        WindowShiftRatio = 0.1f;
    }

    public string Model;
    public float WindowShiftRatio;
}

/// <summary>Сегментация собеседников.</summary>
public struct OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationModelConfig()
    {
        Pyannote = new OfflineSpeakerSegmentationPyannoteModelConfig();
        NumThreads = 1;
        Debug = 0;
        Provider = "cpu";
    }

    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote;
    public int NumThreads;
    public int Debug;
    public string Provider;
}

/// <summary>Кластеризация голосовых векторов.</summary>
public struct FastClusteringConfig
{
    public FastClusteringConfig()
    {
        NumClusters = -1;
        Threshold = 0.5f;
        ComputeConfidence = 0;
    }

    /// <summary>Число собеседников; не больше нуля — определяется по Threshold.</summary>
    public int NumClusters;

    /// <summary>Косинусное расстояние, ближе которого кластеры объединяются.</summary>
    public float Threshold;

    public int ComputeConfidence;
}

/// <summary>Конфигурация разметки собеседников.</summary>
public struct OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerDiarizationConfig()
    {
        Segmentation = new OfflineSpeakerSegmentationModelConfig();
        Embedding = new SpeakerEmbeddingExtractorConfig();
        Clustering = new FastClusteringConfig();
        MinDurationOn = 0.3f;
        MinDurationOff = 0.5f;
    }

    public OfflineSpeakerSegmentationModelConfig Segmentation;
    public SpeakerEmbeddingExtractorConfig Embedding;
    public FastClusteringConfig Clustering;
    public float MinDurationOn;
    public float MinDurationOff;
}

/// <summary>Участок одного собеседника, секунды от начала входа.</summary>
public sealed class OfflineSpeakerDiarizationSegment
{
    internal OfflineSpeakerDiarizationSegment(float start, float end, int speaker)
    {
        Start = start;
        End = end;
        Speaker = speaker;
    }

    public float Start { get; }

    public float End { get; }

    public int Speaker { get; }
}

/// <summary>Ход вычисления голосовых векторов: обработано processed из total кусков.</summary>
public delegate int OfflineSpeakerDiarizationProgressCallback(int processed, int total, IntPtr arg);

/// <summary>Разметка записи по собеседникам.</summary>
public sealed class OfflineSpeakerDiarization : IDisposable
{
    private const int Rate = 16000;
    private const int FrameSamples = Rate / 50;           // 20 мс
    private const double PieceSeconds = 1.0;             // кусок для голосового вектора
    private const int MaxPieces = 2000;                  // на длинном входе куски удлиняются
    private const double BlendRatio = 0.3;               // смесь двух голосов: к ней ближе, чем к каждому, во столько раз

    private HandleRef _handle;
    private OfflineSpeakerDiarizationConfig _config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        _config = config;
        _handle = NativeObject.CreateIfFilesExist(this, "OfflineSpeakerDiarization",
            config.Segmentation.Pyannote.Model, config.Embedding.Model);
    }

    /// <summary>Частота дискретизации, которую ждёт модель сегментации.</summary>
    public int SampleRate
    {
        get
        {
            NativeObject.EnsureValid(_handle, this);
            return Rate;
        }
    }

    /// <summary>Меняет параметры кластеризации (остальное задаётся при создании).</summary>
    public void SetConfig(OfflineSpeakerDiarizationConfig config)
    {
        NativeObject.EnsureValid(_handle, this);
        _config.Clustering = config.Clustering;
    }

    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(
        float[] samples, OfflineSpeakerDiarizationProgressCallback? callback, IntPtr arg)
    {
        ArgumentNullException.ThrowIfNull(samples);
        NativeObject.EnsureValid(_handle, this);

        var regions = FindSpeech(samples);
        var pieceSamples = Math.Max((int)(PieceSeconds * Rate),
            (int)Math.Ceiling(regions.Sum(r => (long)(r.End - r.Start)) / (double)MaxPieces));
        var pieces = new List<(int Start, int End, int Region)>();
        for (var r = 0; r < regions.Count; r++)
        {
            var (start, end) = regions[r];
            var count = Math.Max(1, (int)Math.Round((end - start) / (double)pieceSamples));
            for (var i = 0; i < count; i++)
                pieces.Add((start + (int)((long)(end - start) * i / count),
                    start + (int)((long)(end - start) * (i + 1) / count), r));
        }

        var vectors = new float[pieces.Count][];
        for (var i = 0; i < pieces.Count; i++)
        {
            vectors[i] = SignalFeatures.Embedding(samples.AsSpan(pieces[i].Start, pieces[i].End - pieces[i].Start), Rate);
            callback?.Invoke(i + 1, pieces.Count, arg);
        }

        var (labels, second) = Cluster(vectors, _config.Clustering);
        var segments = new List<OfflineSpeakerDiarizationSegment>();
        // Второй собеседник кусков, где звучат двое сразу, даёт свои участки поверх участков первого.
        foreach (var speakers in new[] { labels, second })
        {
            for (var i = 0; i < pieces.Count;)
            {
                var j = i + 1;
                while (j < pieces.Count && pieces[j].Region == pieces[i].Region && speakers[j] == speakers[i]) j++;
                if (speakers[i] >= 0)
                    segments.Add(new OfflineSpeakerDiarizationSegment(
                        pieces[i].Start / (float)Rate, pieces[j - 1].End / (float)Rate, speakers[i]));
                i = j;
            }
        }
        return [.. segments.OrderBy(segment => segment.Start)];
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);

    /// <summary>Участки речи по энергии кадров: паузы короче MinDurationOff заполняются, участки короче MinDurationOn отбрасываются.</summary>
    private List<(int Start, int End)> FindSpeech(float[] samples)
    {
        var levels = SignalFeatures.FrameLevels(samples, FrameSamples);
        var threshold = SignalFeatures.SpeechThresholdDb(levels);
        var minOff = (int)Math.Round(_config.MinDurationOff * Rate / FrameSamples);
        var minOn = (int)Math.Round(_config.MinDurationOn * Rate / FrameSamples);

        var frames = new List<(int Start, int End)>();
        for (var f = 0; f < levels.Length; f++)
        {
            if (levels[f] < threshold) continue;
            if (frames.Count > 0 && f - frames[^1].End <= minOff)
                frames[^1] = (frames[^1].Start, f + 1);
            else
                frames.Add((f, f + 1));
        }

        var regions = new List<(int Start, int End)>();
        foreach (var (start, end) in frames)
            if (end - start >= Math.Max(1, minOn))
                regions.Add((start * FrameSamples, Math.Min(samples.Length, end * FrameSamples)));
        return regions;
    }

    /// <summary>
    /// Агломеративная кластеризация по центрам (сумма единичных векторов). Номера собеседников
    /// идут по первому появлению во времени. Кластер, который перед слиянием звучит как смесь двух
    /// других (его центр во много раз ближе к смеси их центров, чем к каждому), не сливается: его куски
    /// получают обоих — первого в Labels, второго в Second (у остальных кусков там −1).
    /// </summary>
    private static (int[] Labels, int[] Second) Cluster(float[][] vectors, FastClusteringConfig config)
    {
        var n = vectors.Length;
        var sums = vectors.Select(v => v.Select(x => (double)x).ToArray()).ToArray();
        var parent = Enumerable.Range(0, n).ToArray();
        var secondOf = Enumerable.Repeat(-1, n).ToArray();
        var alive = Enumerable.Repeat(true, n).ToArray();
        var nearest = new int[n];
        var nearestDistance = new double[n];
        for (var i = 0; i < n; i++) FindNearest(i);

        var clusters = n;
        while (clusters > 1)
        {
            var best = -1;
            for (var i = 0; i < n; i++)
                if (alive[i] && nearest[i] >= 0 && (best < 0 || nearestDistance[i] < nearestDistance[best]))
                    best = i;
            if (best < 0) break;
            if (config.NumClusters > 0 ? clusters <= config.NumClusters : nearestDistance[best] >= config.Threshold)
                break;

            var other = nearest[best];
            if (SetAsideAsBlend(best, other) || SetAsideAsBlend(other, best)) continue;
            for (var d = 0; d < sums[best].Length; d++) sums[best][d] += sums[other][d];
            alive[other] = false;
            parent[other] = best;
            clusters--;

            FindNearest(best);
            for (var k = 0; k < n; k++)
            {
                if (!alive[k] || k == best) continue;
                if (nearest[k] == best || nearest[k] == other)
                {
                    FindNearest(k);
                }
                else
                {
                    var distance = Distance(sums[k], sums[best]);
                    if (distance < nearestDistance[k])
                    {
                        nearest[k] = best;
                        nearestDistance[k] = distance;
                    }
                }
            }
        }

        var labels = new int[n];
        var second = new int[n];
        var names = new Dictionary<int, int>();
        for (var i = 0; i < n; i++)
        {
            var (root, with) = (i, secondOf[i]);
            while (parent[root] != root)
            {
                root = parent[root];
                if (with < 0) with = secondOf[root];
            }
            labels[i] = Name(root);
            var other = with >= 0 ? Name(Root(with)) : -1;
            second[i] = other == labels[i] ? -1 : other;
        }
        return (labels, second);

        int Root(int i)
        {
            while (parent[i] != i) i = parent[i];
            return i;
        }

        int Name(int root) => names.TryGetValue(root, out var name) ? name : names[root] = names.Count;

        // Кластер m звучит как a и ещё один собеседник b сразу: он выходит из слияний, его куски — за a и b.
        bool SetAsideAsBlend(int m, int a)
        {
            var toA = Distance(sums[m], sums[a]);
            for (var b = 0; b < n; b++)
            {
                if (!alive[b] || b == m || b == a) continue;
                // Смесь — сумма единичных центров a и b: её длина √(2 + 2·cos(a, b)), косинус с m — (cos(m, a) + cos(m, b)) / длина.
                var toB = Distance(sums[m], sums[b]);
                var length = Math.Sqrt(2 + 2 * (1 - Distance(sums[a], sums[b])));
                var toBlend = length > 0 ? 1 - (2 - toA - toB) / length : 1;
                if (toBlend >= BlendRatio * Math.Min(toA, toB)) continue;
                (alive[m], parent[m], secondOf[m]) = (false, a, b);
                clusters--;
                for (var k = 0; k < n; k++)
                    if (alive[k] && nearest[k] == m) FindNearest(k);
                return true;
            }
            return false;
        }

        void FindNearest(int i)
        {
            nearest[i] = -1;
            nearestDistance[i] = double.PositiveInfinity;
            for (var k = 0; k < n; k++)
            {
                if (k == i || !alive[k]) continue;
                var distance = Distance(sums[i], sums[k]);
                if (distance < nearestDistance[i])
                {
                    nearest[i] = k;
                    nearestDistance[i] = distance;
                }
            }
        }
    }

    // Косинусное расстояние: 0 — одно направление, 2 — противоположные; нулевой вектор на расстоянии 1.
    private static double Distance(double[] a, double[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        return na > 0 && nb > 0 ? 1 - dot / Math.Sqrt(na * nb) : 1;
    }
}
