namespace torraVik.WinApp.Logic;

/// <summary>История уровней идущей записи для осциллограммы: один отсчёт на <see cref="SampleInterval"/>,
/// громкость в дБ FS сводится к доле 0..1 (тише <see cref="FloorDbfs"/> — ноль).</summary>
public sealed class LevelHistory
{
    /// <summary>Шаг отсчётов; с ним же тикает таймер страницы записи.</summary>
    public static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Порог тишины, дБ FS.</summary>
    public const double FloorDbfs = -60;

    /// <summary>Сколько отсчётов хранится (десять минут).</summary>
    public const int Capacity = 6000;

    private readonly object _sync = new();
    private readonly List<(float Mine, float Their)> _samples = [];
    private long _lastSlot = -1;

    /// <summary>Уровни в момент <paramref name="elapsed"/> записи: системный звук (собеседники) и микрофон (я).
    /// Несколько замеров в одном шаге дают наибольший; пропущенные шаги заполняются тишиной.</summary>
    public void Add(TimeSpan elapsed, double loopbackDbfs, double microphoneDbfs)
    {
        var slot = Math.Max(0, elapsed.Ticks / SampleInterval.Ticks);
        var sample = (Mine: Normalize(microphoneDbfs), Their: Normalize(loopbackDbfs));
        lock (_sync)
        {
            if (slot == _lastSlot && _samples.Count > 0)
            {
                var last = _samples[^1];
                _samples[^1] = (Math.Max(last.Mine, sample.Mine), Math.Max(last.Their, sample.Their));
                return;
            }

            if (slot < _lastSlot)
            {
                return;
            }

            var gap = _lastSlot < 0 ? 0 : Math.Min(slot - _lastSlot - 1, Capacity);
            for (var i = 0; i < gap; i++)
            {
                _samples.Add((0, 0));
            }

            _samples.Add(sample);
            _lastSlot = slot;
            if (_samples.Count > Capacity)
            {
                _samples.RemoveRange(0, _samples.Count - Capacity);
            }
        }
    }

    /// <summary>Последние <paramref name="count"/> отсчётов, старые слева; в начале записи — меньше.</summary>
    public IReadOnlyList<(float Mine, float Their)> Bars(int count)
    {
        lock (_sync)
        {
            var take = Math.Clamp(count, 0, _samples.Count);
            return _samples.GetRange(_samples.Count - take, take);
        }
    }

    private static float Normalize(double dbfs)
    {
        if (double.IsNaN(dbfs) || dbfs <= FloorDbfs)
        {
            return 0;
        }

        return (float)Math.Min(1, (dbfs - FloorDbfs) / -FloorDbfs);
    }
}
