using torraVik.Core.Playback;

namespace torraVik.Windows.Playback;

/// <summary>
/// Часы слышимой позиции вывода: позиция устройства плюс поправка, не больше доставленного
/// и неубывающая. После старта замеряется опорное отставание (доставлено − сыграно); после
/// смены устройства отставание сверх опоры проверяется в заданные моменты и, если превышает
/// порог, добавляется к поправке.
/// </summary>
internal sealed class RenderClock
{
    /// <summary>Избыток отставания над опорой меньше этого не корректируется.</summary>
    public const int ThresholdFrames = 480;

    /// <summary>Избыток больше этого считается ошибкой измерения и не корректируется.</summary>
    public const int CapFrames = 16_000;

    /// <summary>
    /// Backward steps of up to 160 frames (10 ms at the 16000 frames per second used below) are
    /// treated as jitter and ignored.
    /// </summary>
    public const int StepBackToleranceFrames = 160;
    /// <summary>
    /// A backward step larger than 8000 frames (0.5 s) that lands within 8000 frames plus the
    /// elapsed time of zero counts as a stream restart.
    /// </summary>
    public const int HoldLimitFrames = 8_000;

    /// <summary>Сколько раз смена устройства может отложить замер опоры.</summary>
    private const int MaxBaselinePostponements = 3;

    /// <summary>Пауза после первого ненулевого отсчёта устройства до начала замера опоры.</summary>
    public static readonly TimeSpan BaselineSettle = TimeSpan.FromMilliseconds(300);

    /// <summary>Длительность замера опорного отставания.</summary>
    public static readonly TimeSpan BaselineWindow = TimeSpan.FromSeconds(1);

    /// <summary>Моменты проверки отставания после смены устройства.</summary>
    public static readonly TimeSpan[] EvaluationDelays =
    [
        TimeSpan.FromMilliseconds(600),
        TimeSpan.FromMilliseconds(1600),
        TimeSpan.FromMilliseconds(3100),
    ];

    /// <summary>Окно перед моментом проверки, в котором копится минимум отставания; более близкие проверки сливаются.</summary>
    public static readonly TimeSpan EvaluationWindow = TimeSpan.FromMilliseconds(400);

    private enum Phase
    {
        Idle,
        WaitingForClock,
        Baseline,
        Tracking,
    }

    /// <summary>
    /// Kept in ascending order, with no two entries closer than EvaluationWindow.
    /// </summary>
    private readonly List<TimeSpan> _evaluations = [];

    // Минимумы отставания; опора вычитается один раз при оценке окна.
    private long _baselineMin = long.MaxValue;
    /// <summary>
    /// long.MaxValue marks a minimum with no sample yet, and Evaluate skips such a window.
    /// </summary>
    private long _windowMin = long.MaxValue;
    private Phase _phase;
    private long _offset;
    private long _lastDevice;
    private long _lastOutput;
    private TimeSpan? _lastReadAt;
    private TimeSpan _holdUntil;
    private TimeSpan _baselineFrom;
    private int _baselinePostponements;
    private long _baseline;

    public long Offset => _offset;

    /// <summary>Опорное отставание; 0, пока замер не завершён.</summary>
    public long Baseline => _phase is Phase.Tracking ? _baseline : 0L;

    public bool IsTracking => _phase is Phase.Tracking;

    public void Reset()
    {
        _phase = Phase.Idle;
        _offset = 0;
        _lastDevice = 0;
        _lastOutput = 0;
        _lastReadAt = null;
        _baseline = 0;
        _holdUntil = TimeSpan.Zero;
        _baselinePostponements = 0;
        _baselineMin = long.MaxValue;
        _windowMin = long.MaxValue;
        _evaluations.Clear();
    }

    /// <summary>
    /// Unlike Reset, this keeps the offset and the last device and output positions, so the output
    /// never goes back across a restart. Baseline reads 0 until a new one is measured.
    /// </summary>
    public void OnStarted()
    {
        _phase = Phase.WaitingForClock;
        _lastReadAt = null;
        _holdUntil = TimeSpan.Zero;
        _baselinePostponements = 0;
        _baselineMin = long.MaxValue;
        _windowMin = long.MaxValue;
        _evaluations.Clear();
    }

    /// <summary>
    /// Вывод сменился: до первого отсчёта откладывает замер опоры, во время замера перезапускает
    /// его (не больше <see cref="MaxBaselinePostponements"/> раз), при слежении назначает
    /// проверки отставания.
    /// </summary>
    public void NotifyDeviceChanged(TimeSpan now)
    {
        switch (_phase)
        {
            case Phase.WaitingForClock:
                _holdUntil = now + EvaluationDelays[0];
                break;

            case Phase.Baseline:
                // After three postponements, further changes are ignored and the running
                // measurement completes.
                if (_baselinePostponements < MaxBaselinePostponements)
                {
                    _baselinePostponements++;
                    _baselineMin = long.MaxValue;
                    _baselineFrom = now + EvaluationDelays[0];
                }

                break;

            case Phase.Tracking:
                // The window minimum is cleared only when nothing is pending. A minimum already
                // collecting for a queued check is kept.
                var noPendingEvaluations = _evaluations.Count == 0;
                foreach (var delay in EvaluationDelays)
                {
                    AddEvaluation(now + delay);
                }

                if (noPendingEvaluations)
                {
                    // Проверок не было: минимум окна копится заново.
                    _windowMin = long.MaxValue;
                }

                break;
        }
    }

    public long Update(
        long deviceFrames,
        long deliveredFrames,
        TimeSpan now,
        out ClockEvent clockEvent)
    {
        clockEvent = default;

        // In Idle there is no cap by delivered frames and no monotonic hold.
        if (_phase is Phase.Idle)
        {
            // До старта часы отдают позицию устройства с поправкой.
            return deviceFrames + _offset;
        }

        var kind = ClockEventKind.None;
        var lag = 0L;

        // Кадры, прошедшие с прошлого чтения.
        var framesSinceRead = _lastReadAt is { } prev
            ? Math.Max(0, (long)((now - prev).TotalSeconds * 16000))
            : 0;

        // Позиция устройства ушла назад: большой откат к началу — перезапуск потока,
        // его компенсирует поправка; иначе откат считается сменой устройства.
        if (deviceFrames + StepBackToleranceFrames < _lastDevice)
        {
            var backward = _lastDevice - deviceFrames;
            // Example: last 40000, now 1200, 100 ms since the last read (1600 frames). Since 38800
            // > 8000 and 1200 <= 9600, the offset grows by 40400 and the output keeps advancing.
            if (backward > HoldLimitFrames && deviceFrames <= HoldLimitFrames + framesSinceRead)
            {
                _offset += backward + framesSinceRead;
                kind = ClockEventKind.StepBack;
            }
            else
            {
                kind = ClockEventKind.StepBackHeld;
                // A mid-stream step is not compensated directly; it schedules lag checks like a
                // device change does.
                NotifyDeviceChanged(now);
            }

            lag = _lastDevice - deviceFrames;
        }

        _lastDevice = deviceFrames;
        _lastReadAt = now;

        // The audible position can never exceed what was delivered.
        var rendered = Math.Min(deviceFrames + _offset, deliveredFrames);

        switch (kind)
        {
            case ClockEventKind.StepBack:
            case ClockEventKind.StepBackHeld:
                clockEvent = new ClockEvent(
                    kind,
                    lag,
                    deliveredFrames - rendered,
                    _baseline);
                break;
        }

        // A zero count leaves the phase unchanged, so baseline timing starts only at the first
        // nonzero count.
        if (deviceFrames <= 0)
        {
            // Устройство ещё не начало отсчёт.
            return Output(rendered);
        }

        var deviceBacklog = deliveredFrames - rendered;

        switch (_phase)
        {
            case Phase.WaitingForClock:
                _phase = Phase.Baseline;

                // Замер опоры начинается после успокоения, но не раньше момента, отложенного сменой устройства.
                var settleUntil = now + BaselineSettle;
                _baselineFrom = settleUntil > _holdUntil ? settleUntil : _holdUntil;
                break;

            case Phase.Baseline:
                // The baseline is the smallest backlog seen from _baselineFrom until the first
                // update at least BaselineWindow later.
                if (now >= _baselineFrom)
                {
                    _baselineMin = Math.Min(_baselineMin, deviceBacklog);

                    if (now >= _baselineFrom + BaselineWindow)
                    {
                        _baseline = _baselineMin;
                        _phase = Phase.Tracking;
                        clockEvent = new ClockEvent(
                            ClockEventKind.BaselineSet,
                            0,
                            deviceBacklog,
                            _baseline);
                    }
                }

                break;

            case Phase.Tracking:
                if (_evaluations.Count > 0)
                {
                    var due = _evaluations[0];
                    // The minimum collects from EvaluationWindow before the due time. The check
                    // itself runs on the first update at or after it.
                    if (now >= due - EvaluationWindow)
                    {
                        _windowMin = Math.Min(_windowMin, deviceBacklog);
                    }

                    if (now >= due)
                    {
                        _evaluations.RemoveAt(0);

                        var windowMin = _windowMin;
                        _windowMin = long.MaxValue;

                        var evaluated = Evaluate(windowMin, ref rendered);
                        if (evaluated.Kind is not ClockEventKind.None)
                        {
                            clockEvent = evaluated;
                        }

                        // The added excess must not push the position past the delivered frames.
                        rendered = Math.Min(rendered, deliveredFrames);
                    }
                }

                break;
        }

        return Output(rendered);
    }

    /// <summary>
    /// Выход хранится неубывающим.
    /// </summary>
    private long Output(long rendered)
    {
        if (rendered > _lastOutput)
        {
            _lastOutput = rendered;
        }

        return _lastOutput;
    }

    /// <summary>
    /// Вставляет проверку по порядку; проверка ближе <see cref="EvaluationWindow"/> к уже
    /// назначенной не добавляется.
    /// </summary>
    private void AddEvaluation(TimeSpan due)
    {
        var at = 0;
        while (at < _evaluations.Count)
        {
            var existing = _evaluations[at];
            // Example: a check due at 1300 ms is dropped when one is already set at 1000 ms, since
            // 300 ms < 400 ms.
            if ((existing - due).Duration() < EvaluationWindow)
            {
                return;
            }

            if (existing > due)
            {
                break;
            }

            at++;
        }

        _evaluations.Insert(at, due);
    }

    /// <summary>
    /// Корректируется лишь избыток отставания над опорой не меньше <see cref="ThresholdFrames"/>;
    /// избыток сверх <see cref="CapFrames"/> не трогается и помечается.
    /// </summary>
    private ClockEvent Evaluate(long windowMinimum, ref long rendered)
    {
        if (windowMinimum == long.MaxValue)
        {
            return default;
        }

        // Example: baseline 1600 and window minimum 2400 give an excess of 800 ≥ 480, which is
        // added to the offset. A minimum of 20000 gives 18400 > 16000, which is only reported.
        var excess = windowMinimum - _baseline;

        if (excess < ThresholdFrames)
        {
            return default;
        }

        if (excess > CapFrames)
        {
            return new ClockEvent(ClockEventKind.LagIgnored, excess, windowMinimum, _baseline);
        }

        _offset += excess;
        rendered += excess;
        return new ClockEvent(ClockEventKind.LagCorrected, excess, windowMinimum, _baseline);
    }
}
