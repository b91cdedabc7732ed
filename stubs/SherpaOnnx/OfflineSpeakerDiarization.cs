// Заглушка вместо C#-привязки sherpa-onnx: OfflineSpeakerDiarization (pyannote-сегментация + CAM++).
// Члены, которые вызывает torraVik.Core.Diarization.SherpaSpeakerDiarizer.
// Моделей нет: участки речи ищутся по энергии кадров, каждый участок режется на куски,
// у кусков считаются голосовые векторы из спектра (SignalFeatures), куски объединяются
// агломеративной кластеризацией по косинусному расстоянию центров: до NumClusters кластеров,
// если оно задано, иначе пока ближайшие кластеры ближе Threshold.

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

        var labels = Cluster(vectors, _config.Clustering);
        var segments = new List<OfflineSpeakerDiarizationSegment>();
        for (var i = 0; i < pieces.Count;)
        {
            var j = i + 1;
            while (j < pieces.Count && pieces[j].Region == pieces[i].Region && labels[j] == labels[i]) j++;
            segments.Add(new OfflineSpeakerDiarizationSegment(
                pieces[i].Start / (float)Rate, pieces[j - 1].End / (float)Rate, labels[i]));
            i = j;
        }
        return [.. segments];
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
    /// идут по первому появлению во времени.
    /// </summary>
    private static int[] Cluster(float[][] vectors, FastClusteringConfig config)
    {
        var n = vectors.Length;
        var sums = vectors.Select(v => v.Select(x => (double)x).ToArray()).ToArray();
        var parent = Enumerable.Range(0, n).ToArray();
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
        var names = new Dictionary<int, int>();
        for (var i = 0; i < n; i++)
        {
            var root = i;
            while (parent[root] != root) root = parent[root];
            if (!names.TryGetValue(root, out var name))
                names[root] = name = names.Count;
            labels[i] = name;
        }
        return labels;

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
