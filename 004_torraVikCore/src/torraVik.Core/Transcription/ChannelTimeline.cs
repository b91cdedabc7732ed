using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Непрерывная timeline одного канала: единственный writer-счётчик, из него строится всё.
/// Пакеты принимаются по ожидаемому индексу из своего timestamp: внутриканальный gap
/// дозаполняется как тишина, overlap усекается, пакет вне tolerances — discontinuity.
/// Состояние трогает только один writer-поток; наружу только снимки.
/// </summary>
internal sealed class ChannelTimeline
{
    private static readonly TimeSpan ImplausibleSkew = TimeSpan.FromSeconds(60);
    private readonly long _origin100ns;
    private readonly ITimelineSink _sink;
    private readonly Action<PipelineWarningCode, string>? _onWarning;
    private readonly long _gap, _overlap, _maxSilenceFill, _implausible;
    // Одиночный пакет за implausible-окном вперёд ложится на текущий индекс и в шкалу не прыгает.
    // Конец такого выброса помнится: если следующий пакет продолжает его (начинается у конца
    // в пределах overlap), прыжок настоящий и принимается по своему timestamp.
    private long _pendingJumpEnd = -1;

    public ChannelTimeline(long origin100ns, TimelineOptions options, ITimelineSink sink,
        Action<PipelineWarningCode, string>? onWarning = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sink);
        _origin100ns = origin100ns;
        _sink = sink;
        _onWarning = onWarning;
        _gap = ToSamples(options.GapTolerance);
        _overlap = ToSamples(options.OverlapTolerance);
        _maxSilenceFill = Math.Min(ToSamples(options.MaxSilenceFill), int.MaxValue);
        _implausible = Math.Max(ToSamples(ImplausibleSkew), _maxSilenceFill);
    }

    /// <summary>Фактически записанная timeline: сумма samples + silence + discontinuity.</summary>
    public long WriteIndex { get; private set; }

    public long SilenceSamplesInserted { get; private set; }
    public long TimelineCorrections { get; private set; }
    public int Discontinuities { get; private set; }
    public int IgnoredTimestamps { get; private set; }

    public void AddPacket(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        // Ломаный timestamp (TimestampError): у пакета нет доверенного времени, только порядок
        // прихода — он ложится на текущий индекс.
        long expected = (flags & AudioPacketFlags.TimestampError) != 0
            ? WriteIndex
            : ResolveExpected(AudioTimestamp.ToSampleIndex(timestamp100ns, _origin100ns), samples.Length);
        if (expected < 0)
        {
            if (-expected >= samples.Length)
            {
                return; // пакет целиком до начала шкалы
            }

            samples = samples.Slice((int)-expected);
            expected = 0;
        }

        long delta = expected - WriteIndex;
        if (delta > _maxSilenceFill)
        {
            RegisterDiscontinuity(expected);
        }
        else if (delta > _gap)
        {
            InsertSilence((int)delta);
        }
        else if (delta < -_overlap)
        {
            // Перекрытие больше допуска: лишнее усекается.
            samples = samples.Slice((int)Math.Min(-delta, samples.Length));
            TimelineCorrections++;
        }
        else if (delta < -_gap)
        {
            // Перекрытие в пределах допуска: пакет пишется как есть, коррекция учитывается.
            TimelineCorrections++;
        }

        if (samples.Length > 0)
        {
            _sink.Samples(samples, WriteIndex);
            WriteIndex += samples.Length;
        }
    }

    /// <summary>
    /// Отсеивает прыжки timestamp: выброс дальше implausible-окна назад игнорируется,
    /// вперёд — ложится на текущий индекс, пока следующий пакет его не продолжит.
    /// </summary>
    private long ResolveExpected(long expected, int length)
    {
        long delta = expected - WriteIndex;
        if (delta < -_implausible)
        {
            _pendingJumpEnd = -1;
            IgnoredTimestamps++;
            return WriteIndex;
        }

        if (delta <= _implausible)
        {
            _pendingJumpEnd = -1; // в окне: ожидание продолжения выброса сбрасывается
            return expected;
        }

        if (_pendingJumpEnd >= 0 && Math.Abs(expected - _pendingJumpEnd) <= _overlap)
        {
            _pendingJumpEnd = -1; // выброс продолжен — прыжок настоящий
            return expected;
        }

        // Первый прыжок: пакет ложится на текущий индекс; конец выброса запоминается.
        _pendingJumpEnd = expected + length;
        IgnoredTimestamps++;
        return WriteIndex;
    }

    /// <summary>Capture-idle: следующий пакет ожидается не раньше timestamp, с lag.</summary>
    public void AddIdle(long timestamp100ns)
    {
        long expected = AudioTimestamp.ToSampleIndex(timestamp100ns, _origin100ns);
        long delta = expected - WriteIndex;
        _pendingJumpEnd = -1; // idle сбрасывает ожидание продолжения выброса
        if (delta <= 0)
        {
            return;
        }

        if (delta > _maxSilenceFill)
        {
            RegisterDiscontinuity(expected);
            return;
        }

        InsertSilence((int)delta);
    }

    private void InsertSilence(int count)
    {
        _sink.Silence(count, WriteIndex);
        WriteIndex += count;
        SilenceSamplesInserted += count;
    }

    private void RegisterDiscontinuity(long newIndex)
    {
        long skipped = newIndex - WriteIndex;
        _sink.Discontinuity(newIndex);
        WriteIndex = newIndex;
        Discontinuities++;
        _onWarning?.Invoke(PipelineWarningCode.TimelineDiscontinuity,
            $"Разрыв шкалы: пропущено {AudioTimestamp.ToTime(skipped).TotalSeconds:F1} с");
    }

    // 625 × 100 нс — один сэмпл при 16 кГц.
    private static long ToSamples(TimeSpan duration) => duration.Ticks / 625;
}
