// Заглушка вместо C#-привязки sherpa-onnx: VoiceActivityDetector (Silero VAD).
// Члены, которые вызывают torraVik.Core.Speech.SherpaVoiceActivityDetector и SherpaSpeechEngine.
// Модели нет: «вероятность речи» окна считается по его энергии (логистическая кривая уровня в дБ),
// затем как у Silero — порог, минимальная длительность речи и тишины, предел длины сегмента.

using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>Параметры Silero VAD.</summary>
public struct SileroVadModelConfig
{
    public SileroVadModelConfig()
    {
        Model = "";
        Threshold = 0.5f;
        MinSilenceDuration = 0.5f;
        MinSpeechDuration = 0.25f;
        WindowSize = 512;
        MaxSpeechDuration = 5.0f;
    }

    public string Model;
    public float Threshold;
    public float MinSilenceDuration;
    public float MinSpeechDuration;
    public int WindowSize;
    public float MaxSpeechDuration;
}

/// <summary>Конфигурация детектора речи.</summary>
public struct VadModelConfig
{
    public VadModelConfig()
    {
        SileroVad = new SileroVadModelConfig();
        SampleRate = 16000;
        NumThreads = 1;
        Provider = "cpu";
        Debug = 0;
    }

    public SileroVadModelConfig SileroVad;
    public int SampleRate;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

/// <summary>Сегмент речи: номер первого отсчёта с последнего Reset и сами отсчёты.</summary>
public sealed class SpeechSegment
{
    internal SpeechSegment(int start, float[] samples)
    {
        Start = start;
        Samples = samples;
    }

    public int Start { get; }

    public float[] Samples { get; }
}

/// <summary>
/// Детектор речи по окнам WindowSize. Сегмент открывается, когда речь длится не меньше
/// MinSpeechDuration (начало — первое окно этой речи), и закрывается после MinSilenceDuration тишины
/// (конец — последнее окно с речью) или по достижении MaxSpeechDuration.
/// </summary>
public sealed class VoiceActivityDetector : IDisposable
{
    // Уровень, при котором «вероятность речи» равна 0,5, и крутизна кривой, дБ.
    private const double MidpointDb = -45;
    private const double SlopeDb = 4;

    private HandleRef _handle;
    private readonly int _window;
    private readonly float _threshold;
    private readonly int _minSpeech;
    private readonly int _minSilence;
    private readonly int _maxSpeech;
    private readonly float[] _pending;
    private readonly Queue<SpeechSegment> _segments = new();
    private readonly List<float> _buffer = [];
    private int _pendingFill;
    private int _bufferStart;   // номер отсчёта, с которого начинается _buffer
    private int _processed;     // отсчётов обработано окнами с последнего Reset
    private bool _triggered;    // «сеть» считает, что идёт речь
    private int _speechRun;     // подряд речи до срабатывания
    private int _runStart;
    private int _silenceRun;    // подряд тишины после срабатывания
    private int _segmentStart = -1;
    private int _lastSpeechEnd;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        var silero = config.SileroVad;
        var rate = config.SampleRate > 0 ? config.SampleRate : 16000;
        _window = silero.WindowSize > 0 ? silero.WindowSize : 512;
        _threshold = silero.Threshold;
        _minSpeech = Math.Max(1, (int)(silero.MinSpeechDuration * rate));
        _minSilence = Math.Max(1, (int)(silero.MinSilenceDuration * rate));
        var buffer = Math.Max(_window, (int)(bufferSizeInSeconds * rate));
        _maxSpeech = silero.MaxSpeechDuration > 0
            ? Math.Min(buffer, Math.Max(_window, (int)(silero.MaxSpeechDuration * rate)))
            : buffer;
        _pending = new float[_window];
        _handle = NativeObject.CreateIfFilesExist(this, "VoiceActivityDetector", silero.Model);
    }

    public void AcceptWaveform(float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        NativeObject.EnsureValid(_handle, this);
        var offset = 0;
        while (offset < samples.Length)
        {
            var take = Math.Min(_window - _pendingFill, samples.Length - offset);
            Array.Copy(samples, offset, _pending, _pendingFill, take);
            _pendingFill += take;
            offset += take;
            if (_pendingFill == _window)
            {
                _pendingFill = 0;
                ProcessWindow();
            }
        }
    }

    public bool IsEmpty()
    {
        NativeObject.EnsureValid(_handle, this);
        return _segments.Count == 0;
    }

    public bool IsSpeechDetected()
    {
        NativeObject.EnsureValid(_handle, this);
        return _segmentStart >= 0;
    }

    public SpeechSegment Front()
    {
        NativeObject.EnsureValid(_handle, this);
        return _segments.Count > 0
            ? _segments.Peek()
            : throw new InvalidOperationException("Очередь сегментов речи пуста.");
    }

    public void Pop()
    {
        NativeObject.EnsureValid(_handle, this);
        _segments.TryDequeue(out _);
    }

    /// <summary>Закрывает открытый сегмент (хвост тишины отбрасывается); состояние речи сохраняется.</summary>
    public void Flush()
    {
        NativeObject.EnsureValid(_handle, this);
        if (_segmentStart >= 0)
        {
            Emit(_segmentStart, _lastSpeechEnd);
            _segmentStart = -1;
        }
        Trim();
    }

    /// <summary>Полный сброс: очередь, буфер, состояние и счёт отсчётов.</summary>
    public void Reset()
    {
        NativeObject.EnsureValid(_handle, this);
        _segments.Clear();
        _buffer.Clear();
        _pendingFill = 0;
        _bufferStart = 0;
        _processed = 0;
        _triggered = false;
        _speechRun = 0;
        _runStart = 0;
        _silenceRun = 0;
        _segmentStart = -1;
        _lastSpeechEnd = 0;
    }

    public void Dispose()
    {
        _handle = new HandleRef(this, IntPtr.Zero);
        _segments.Clear();
        _buffer.Clear();
    }

    private void ProcessWindow()
    {
        var start = _processed;
        _processed += _window;
        _buffer.AddRange(_pending);
        var level = SignalFeatures.LevelDb(_pending);
        var probability = 1 / (1 + Math.Exp(-(level - MidpointDb) / SlopeDb));
        var speech = probability > _threshold;

        if (!_triggered)
        {
            if (speech)
            {
                if (_speechRun == 0) _runStart = start;
                _speechRun += _window;
                if (_speechRun >= _minSpeech)
                {
                    _triggered = true;
                    _silenceRun = 0;
                    _lastSpeechEnd = _processed;
                    if (_segmentStart < 0) _segmentStart = _runStart;
                }
            }
            else
            {
                _speechRun = 0;
            }
        }
        else if (speech)
        {
            _silenceRun = 0;
            _lastSpeechEnd = _processed;
            // После Flush речь продолжается: новый сегмент начинается с этого окна.
            if (_segmentStart < 0) _segmentStart = start;
        }
        else
        {
            _silenceRun += _window;
            if (_silenceRun >= _minSilence)
            {
                _triggered = false;
                _speechRun = 0;
                if (_segmentStart >= 0) Emit(_segmentStart, _lastSpeechEnd);
                _segmentStart = -1;
            }
        }

        // Слишком длинная речь режется, сегмент продолжается со следующего окна.
        if (_segmentStart >= 0 && _processed - _segmentStart >= _maxSpeech)
        {
            Emit(_segmentStart, _processed);
            _segmentStart = _processed;
        }
        Trim();
    }

    private void Emit(int start, int end)
    {
        start = Math.Max(start, _bufferStart);
        if (end <= start) return;
        var samples = new float[end - start];
        _buffer.CopyTo(start - _bufferStart, samples, 0, samples.Length);
        _segments.Enqueue(new SpeechSegment(start, samples));
    }

    // В буфере остаётся только то, что ещё может войти в сегмент.
    private void Trim()
    {
        var keepFrom = _segmentStart >= 0 ? _segmentStart
            : _speechRun > 0 && !_triggered ? _runStart
            : _processed;
        keepFrom = Math.Max(keepFrom, _processed - _maxSpeech - _window);
        if (keepFrom <= _bufferStart) return;
        _buffer.RemoveRange(0, Math.Min(_buffer.Count, keepFrom - _bufferStart));
        _bufferStart = keepFrom;
    }
}
