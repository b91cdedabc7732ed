// Заглушка вместо C#-привязки sherpa-onnx: вычисления, которые заменяют нейросети.
// Энергия кадров, спектр (БПФ), мел-полосы и голосовой вектор из спектра сигнала.
// Ни одной модели: всё считается из поданного звука.

using System.Collections.Concurrent;

namespace SherpaOnnx;

/// <summary>Признаки сигнала: уровень кадров, спектр и голосовой вектор.</summary>
internal static class SignalFeatures
{
    /// <summary>Длина голосового вектора (как у CAM++).</summary>
    public const int EmbeddingDim = 192;

    /// <summary>Уровень, ниже которого кадр считается тишиной, дБ относительно полной шкалы.</summary>
    public const double SilenceDb = -45;

    private const int MelBands = EmbeddingDim / 3;
    private const double FloorPower = 1e-10;
    private const double DynamicRange = 9.21; // 40 дБ в неперах мощности (ln 10^4)
    private const int SmoothBands = 3;

    private static readonly ConcurrentDictionary<(int SampleRate, int FftSize), Spectrum> s_spectra = new();

    /// <summary>Средняя мощность отрезка в дБ относительно полной шкалы.</summary>
    public static double LevelDb(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return double.NegativeInfinity;
        double sum = 0;
        foreach (var value in samples)
            sum += (double)value * value;
        return 10 * Math.Log10(sum / samples.Length + 1e-12);
    }

    /// <summary>Уровни кадров заданной длины (последний неполный кадр не считается).</summary>
    public static double[] FrameLevels(ReadOnlySpan<float> samples, int frame)
    {
        var levels = new double[samples.Length / frame];
        for (var i = 0; i < levels.Length; i++)
            levels[i] = LevelDb(samples.Slice(i * frame, frame));
        return levels;
    }

    /// <summary>
    /// Порог речи для записи целиком: на 10 дБ выше шумового пола (десятый процентиль уровней
    /// кадров), но не выше уровня громких кадров (95-й процентиль) минус 10 дБ — запись без пауз
    /// не теряется целиком; и не ниже <see cref="SilenceDb"/>.
    /// </summary>
    public static double SpeechThresholdDb(double[] levels)
    {
        if (levels.Length == 0) return SilenceDb;
        var sorted = (double[])levels.Clone();
        Array.Sort(sorted);
        var floor = sorted[sorted.Length / 10];
        var loud = sorted[(int)(0.95 * (sorted.Length - 1))];
        var threshold = Math.Min(floor + 10, loud - 10);
        return double.IsFinite(threshold) ? Math.Max(SilenceDb, threshold) : SilenceDb;
    }

    /// <summary>Спектральный анализатор для частоты и длины кадра (создаётся один раз).</summary>
    public static Spectrum GetSpectrum(int sampleRate, int frameLength)
    {
        var fftSize = 1;
        while (fftSize < frameLength) fftSize <<= 1;
        return s_spectra.GetOrAdd((sampleRate, fftSize), key => new Spectrum(key.SampleRate, key.FftSize));
    }

    /// <summary>
    /// Голосовой вектор: по 64 мел-полосам — средний логарифм энергии, его разброс по кадрам и средний
    /// модуль приращения между кадрами, каждая часть без плавной огибающей по полосам; вектор единичной
    /// длины. Кадры тишины не учитываются. Вектор нулевой, если в отрезке нет ни одного кадра.
    /// </summary>
    public static float[] Embedding(ReadOnlySpan<float> samples, int sampleRate)
    {
        var frame = Math.Max(16, sampleRate / 40);     // 25 мс
        var hop = Math.Max(8, sampleRate / 100);       // 10 мс
        var spectrum = GetSpectrum(sampleRate, frame * 2);
        // This vector comes from spectral statistics of the signal, whereas sherpa-onnx computes
        // it with the loaded neural model, so similarity scores between voices differ.
        var vector = new float[EmbeddingDim];
        if (samples.Length < frame) return vector;

        var frames = (samples.Length - frame) / hop + 1;
        var levels = new double[frames];
        for (var f = 0; f < frames; f++)
            levels[f] = LevelDb(samples.Slice(f * hop, frame));
        var threshold = SpeechThresholdDb(levels) - 10;

        var mean = new double[MelBands];
        var square = new double[MelBands];
        var delta = new double[MelBands];
        var previous = new double[MelBands];
        var current = new double[MelBands];
        var power = new double[spectrum.Bins];
        var used = 0;
        var deltas = 0;
        for (var pass = 0; pass < 2 && used == 0; pass++)
        {
            for (var f = 0; f < frames; f++)
            {
                // Первый проход — только кадры с речью; если их нет, второй берёт все.
                if (pass == 0 && levels[f] < threshold) continue;
                spectrum.Power(samples.Slice(f * hop, frame), power);
                spectrum.MelLog(power, current);
                // Полосы тише громкой на 40 дБ и более считаются одинаково пустыми.
                var top = current.Max() - DynamicRange;
                for (var b = 0; b < MelBands; b++)
                    current[b] = Math.Max(current[b], top);
                for (var b = 0; b < MelBands; b++)
                {
                    mean[b] += current[b];
                    square[b] += current[b] * current[b];
                    if (used > 0) delta[b] += Math.Abs(current[b] - previous[b]);
                }
                if (used > 0) deltas++;
                used++;
                (previous, current) = (current, previous);
            }
        }

        var spread = new double[MelBands];
        for (var b = 0; b < MelBands; b++)
        {
            mean[b] /= used;
            spread[b] = Math.Sqrt(Math.Max(0, square[b] / used - mean[b] * mean[b]));
            delta[b] = deltas > 0 ? delta[b] / deltas : 0;
        }
        // Общий уровень и плавная огибающая спектра похожи у любых голосов: из каждой части вектора
        // вычитается скользящее среднее по полосам, остаются местные пики (гармоники, форманты).
        HighPass(mean);
        HighPass(spread);
        HighPass(delta);
        for (var b = 0; b < MelBands; b++)
        {
            vector[b] = (float)mean[b];
            vector[MelBands + b] = (float)(0.5 * spread[b]);
            vector[2 * MelBands + b] = (float)(0.5 * delta[b]);
        }
        return Normalize(vector);
    }

    /// <summary>Вычитает из значений по полосам их скользящее среднее (±<see cref="SmoothBands"/> полосы).</summary>
    private static void HighPass(double[] values)
    {
        var n = values.Length;
        var smooth = new double[n];
        for (var i = 0; i < n; i++)
        {
            var from = Math.Max(0, i - SmoothBands);
            var to = Math.Min(n - 1, i + SmoothBands);
            double sum = 0;
            for (var k = from; k <= to; k++) sum += values[k];
            smooth[i] = sum / (to - from + 1);
        }
        for (var i = 0; i < n; i++)
            values[i] -= smooth[i];
    }

    /// <summary>Приведение к единичной длине; нулевой вектор остаётся нулевым.</summary>
    public static float[] Normalize(float[] vector)
    {
        double sum = 0;
        foreach (var value in vector)
            sum += (double)value * value;
        if (sum <= 0 || !double.IsFinite(sum)) return vector;
        var norm = Math.Sqrt(sum);
        for (var i = 0; i < vector.Length; i++)
            vector[i] = (float)(vector[i] / norm);
        return vector;
    }

    /// <summary>БПФ по окну Ханна и мел-полосы для одной частоты дискретизации и длины БПФ.</summary>
    internal sealed class Spectrum
    {
        private readonly int _size;
        private readonly int _sampleRate;
        private readonly double[] _cos;
        private readonly double[] _sin;
        private readonly int[] _reversed;
        private readonly double[][] _melWeights;
        private readonly int[] _melStart;

        // Рабочие массивы БПФ и окно — свои у каждого потока.
        [ThreadStatic] private static double[]? t_re;
        [ThreadStatic] private static double[]? t_im;
        [ThreadStatic] private static double[]? t_window;

        public Spectrum(int sampleRate, int size)
        {
            _size = size;
            _sampleRate = sampleRate;
            _cos = new double[size / 2];
            _sin = new double[size / 2];
            for (var i = 0; i < size / 2; i++)
            {
                _cos[i] = Math.Cos(2 * Math.PI * i / size);
                _sin[i] = -Math.Sin(2 * Math.PI * i / size);
            }
            _reversed = new int[size];
            var bits = (int)Math.Log2(size);
            for (var i = 0; i < size; i++)
            {
                var r = 0;
                for (var b = 0; b < bits; b++)
                    if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);
                _reversed[i] = r;
            }
            (_melWeights, _melStart) = BuildMelBank(sampleRate, size);
        }

        /// <summary>Число частотных отсчётов (от 0 до половины частоты дискретизации).</summary>
        public int Bins => _size / 2 + 1;

        /// <summary>Частота отсчёта спектра, Гц.</summary>
        public double BinFrequency(int bin) => bin * (double)_sampleRate / _size;

        /// <summary>Спектр мощности кадра (окно Ханна по длине кадра, дополнение нулями до БПФ).</summary>
        public void Power(ReadOnlySpan<float> frame, Span<double> power)
        {
            var length = Math.Min(frame.Length, _size);
            if (t_re is null || t_re.Length != _size)
            {
                t_re = new double[_size];
                t_im = new double[_size];
            }
            if (t_window is null || t_window.Length != length)
            {
                t_window = new double[length];
                for (var i = 0; i < length; i++)
                    t_window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Math.Max(1, length - 1));
            }
            var re = t_re;
            var im = t_im!;
            Array.Clear(re);
            Array.Clear(im);
            for (var i = 0; i < length; i++)
                re[_reversed[i]] = frame[i] * t_window[i];
            for (var span = 2; span <= _size; span <<= 1)
            {
                var half = span / 2;
                var step = _size / span;
                for (var start = 0; start < _size; start += span)
                {
                    for (var k = 0; k < half; k++)
                    {
                        var c = _cos[k * step];
                        var s = _sin[k * step];
                        var a = start + k;
                        var b = a + half;
                        var tr = re[b] * c - im[b] * s;
                        var ti = re[b] * s + im[b] * c;
                        re[b] = re[a] - tr;
                        im[b] = im[a] - ti;
                        re[a] += tr;
                        im[a] += ti;
                    }
                }
            }
            for (var i = 0; i < Bins; i++)
                power[i] = re[i] * re[i] + im[i] * im[i];
        }

        /// <summary>Натуральный логарифм энергии мел-полос.</summary>
        public void MelLog(ReadOnlySpan<double> power, Span<double> bands)
        {
            for (var b = 0; b < _melWeights.Length; b++)
            {
                var weights = _melWeights[b];
                double sum = 0;
                for (var i = 0; i < weights.Length; i++)
                    sum += weights[i] * power[_melStart[b] + i];
                bands[b] = Math.Log(sum + FloorPower);
            }
        }

        // Треугольные полосы на шкале мел от 20 Гц до половины частоты; полоса уже отсчёта
        // получает ближайший отсчёт целиком.
        private static (double[][] Weights, int[] Start) BuildMelBank(int sampleRate, int size)
        {
            static double ToMel(double hz) => 1127 * Math.Log(1 + hz / 700);
            static double ToHz(double mel) => 700 * (Math.Exp(mel / 1127) - 1);

            var bins = size / 2 + 1;
            var binHz = (double)sampleRate / size;
            var low = ToMel(20);
            var high = ToMel(sampleRate / 2.0);
            var weights = new double[MelBands][];
            var starts = new int[MelBands];
            for (var b = 0; b < MelBands; b++)
            {
                var left = ToHz(low + (high - low) * b / (MelBands + 1));
                var center = ToHz(low + (high - low) * (b + 1) / (MelBands + 1));
                var right = ToHz(low + (high - low) * (b + 2) / (MelBands + 1));
                var first = Math.Clamp((int)Math.Ceiling(left / binHz), 0, bins - 1);
                var last = Math.Clamp((int)Math.Floor(right / binHz), 0, bins - 1);
                var row = new List<double>();
                for (var i = first; i <= last; i++)
                {
                    var hz = i * binHz;
                    row.Add(hz <= center ? (hz - left) / (center - left) : (right - hz) / (right - center));
                }
                if (row.Sum() <= 0)
                {
                    first = Math.Clamp((int)Math.Round(center / binHz), 0, bins - 1);
                    row = [1.0];
                }
                weights[b] = [.. row];
                starts[b] = first;
            }
            return (weights, starts);
        }
    }
}
