// Заглушка вместо C#-привязки sherpa-onnx: OfflineRecognizer (распознавание фрагмента целиком).
// Члены, которые вызывают torraVik.Core.Speech.SherpaSpeechEngine и SherpaRecognizer.
// Модели нет: текст строится из самого звука — каждое слышимое слово (участок звука между паузами)
// даёт псевдослово, слоги которого выбираются по длительности, частоте пересечений нуля и
// спектральному центру тяжести. Тишина даёт пустой текст; одинаковый звук — одинаковый текст.

using System.Runtime.InteropServices;
using System.Text;

namespace SherpaOnnx;

/// <summary>Параметры признаков.</summary>
public struct FeatureConfig
{
    public FeatureConfig() => SampleRate = 16000;

    public int SampleRate;
}

/// <summary>Файлы модели-преобразователя (transducer).</summary>
public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig()
    {
        Encoder = "";
        Decoder = "";
        Joiner = "";
    }

    public string Encoder;
    public string Decoder;
    public string Joiner;
}

/// <summary>Модель распознавания.</summary>
public struct OfflineModelConfig
{
    public OfflineModelConfig()
    {
        Transducer = new OfflineTransducerModelConfig();
        Tokens = "";
        NumThreads = 1;
        Provider = "cpu";
        ModelType = "";
        Debug = 0;
    }

    public OfflineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string Provider;
    public string ModelType;
    public int Debug;
}

/// <summary>Конфигурация распознавателя.</summary>
public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig()
    {
        FeatConfig = new FeatureConfig();
        ModelConfig = new OfflineModelConfig();
        DecodingMethod = "greedy_search";
    }

    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    public string DecodingMethod;
}

/// <summary>Результат распознавания потока.</summary>
public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;

    public string Text { get; }
}

/// <summary>Поток одного фрагмента: принимает звук, после Decode хранит результат.</summary>
public sealed class OfflineStream : IDisposable
{
    private HandleRef _handle;
    private readonly List<float> _samples = [];

    internal OfflineStream() => _handle = NativeObject.Create(this);

    public IntPtr Handle => _handle.Handle;

    internal int SampleRate { get; private set; }

    internal IReadOnlyList<float> Samples => _samples;

    public OfflineRecognizerResult Result { get; internal set; } = new(string.Empty);

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1000);
        NativeObject.EnsureValid(_handle, this);
        if (SampleRate != 0 && SampleRate != sampleRate)
            throw new ArgumentException("Частота дискретизации потока не может меняться.", nameof(sampleRate));
        SampleRate = sampleRate;
        _samples.AddRange(samples);
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);
}

/// <summary>Распознаватель фрагментов речи.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    // Согласные от «глухих тёмных» к «шипящим» (по частоте пересечений нуля),
    // гласные от низкого спектрального центра к высокому.
    private const string Consonants = "мнлрвбдгжзкптфхсцчшщ";
    private const string Vowels = "уоыаэеи";
    private const double SyllableSeconds = 0.18;
    private const double GapSeconds = 0.12;
    private const double MinWordSeconds = 0.06;

    private HandleRef _handle;

    /// <summary>
    /// The real constructor loads the transducer and token files into a native recognizer; here
    /// those paths only go to NativeObject.CreateIfFilesExist and no model is read, and the other
    /// settings, such as NumThreads, Provider, FeatConfig and DecodingMethod, are ignored.
    /// </summary>
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var transducer = config.ModelConfig.Transducer;
        _handle = NativeObject.CreateIfFilesExist(this, "OfflineRecognizer",
            transducer.Encoder, transducer.Decoder, transducer.Joiner, config.ModelConfig.Tokens);
    }

    public OfflineStream CreateStream()
    {
        NativeObject.EnsureValid(_handle, this);
        return new OfflineStream();
    }

    public void Decode(OfflineStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        NativeObject.EnsureValid(_handle, this);
        NativeObject.EnsureValid(new HandleRef(stream, stream.Handle), stream);
        // Unlike the model-backed decode, a stream that never got audio gets empty text here.
        stream.Result = new OfflineRecognizerResult(
            stream.SampleRate == 0 ? string.Empty : Transcribe([.. stream.Samples], stream.SampleRate));
    }

    /// <summary>
    /// The real Dispose frees the native recognizer; here it only swaps in a zero handle.
    /// </summary>
    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);

    /// <summary>Текст из звука: слово на каждый участок звука между паузами, слог на каждые 180 мс.</summary>
    private static string Transcribe(float[] samples, int sampleRate)
    {
        // Where the real recognizer runs the model, this stub builds text from the signal alone:
        // at 16000 Hz a frame is 320 samples, pauses of up to 6 quiet frames do not split a word,
        // a word needs at least 3 frames, and it gets one syllable per 9 frames, capped at 6.
        var frame = Math.Max(16, sampleRate / 50); // 20 мс
        var levels = SignalFeatures.FrameLevels(samples, frame);
        var threshold = SignalFeatures.SpeechThresholdDb(levels);
        var gapFrames = (int)Math.Round(GapSeconds * sampleRate / frame);
        var minFrames = Math.Max(1, (int)Math.Round(MinWordSeconds * sampleRate / frame));
        var syllableFrames = Math.Max(1, (int)Math.Round(SyllableSeconds * sampleRate / frame));
        var spectrum = SignalFeatures.GetSpectrum(sampleRate, frame);
        var power = new double[spectrum.Bins];

        var text = new StringBuilder();
        var index = 0;
        while (index < levels.Length)
        {
            if (levels[index] < threshold)
            {
                index++;
                continue;
            }
            // Слово: звучащие кадры, паузы короче GapSeconds не разрывают его.
            var start = index;
            var end = index + 1;
            var quiet = 0;
            for (var i = index + 1; i < levels.Length && quiet <= gapFrames; i++)
            {
                if (levels[i] >= threshold)
                {
                    end = i + 1;
                    quiet = 0;
                }
                else
                {
                    quiet++;
                }
            }
            index = end;
            if (end - start < minFrames) continue;

            if (text.Length > 0) text.Append(' ');
            var syllables = Math.Clamp((int)Math.Round((end - start) / (double)syllableFrames), 1, 6);
            for (var s = 0; s < syllables; s++)
            {
                var from = start + (end - start) * s / syllables;
                var to = start + (end - start) * (s + 1) / syllables;
                double crossings = 0;
                double centroid = 0;
                for (var f = from; f < to; f++)
                {
                    var slice = samples.AsSpan(f * frame, frame);
                    crossings += ZeroCrossingRate(slice);
                    centroid += Centroid(spectrum, slice, power);
                }
                crossings /= to - from;
                centroid /= to - from;
                // Доля пересечений нуля до 0,5; центр тяжести — по шкале до 4 кГц.
                var consonant = Consonants[Math.Clamp((int)(crossings * 2 * Consonants.Length), 0, Consonants.Length - 1)];
                var vowel = Vowels[Math.Clamp((int)(centroid / 4000 * Vowels.Length), 0, Vowels.Length - 1)];
                text.Append(consonant).Append(vowel);
            }
        }
        return text.ToString();
    }

    private static double ZeroCrossingRate(ReadOnlySpan<float> frame)
    {
        var crossings = 0;
        for (var i = 1; i < frame.Length; i++)
            if ((frame[i - 1] >= 0) != (frame[i] >= 0)) crossings++;
        return crossings / (double)Math.Max(1, frame.Length - 1);
    }

    private static double Centroid(SignalFeatures.Spectrum spectrum, ReadOnlySpan<float> frame, double[] power)
    {
        spectrum.Power(frame, power);
        double weighted = 0;
        double total = 0;
        for (var i = 0; i < power.Length; i++)
        {
            weighted += power[i] * spectrum.BinFrequency(i);
            total += power[i];
        }
        return total > 0 ? weighted / total : 0;
    }
}
