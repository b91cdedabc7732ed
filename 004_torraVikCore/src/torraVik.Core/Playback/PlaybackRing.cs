namespace torraVik.Core.Playback;

/// <summary>
/// Кольцо между подкачкой и выводом: подкачка кладёт блоки с их местом в звуке, вывод вытягивает кадры
/// со своего потока, а часы узнают, какой сэмпл звука лёг на каждый кадр вывода.
/// </summary>
/// <remarks>
/// Чего не хватило выводу, добивается тишиной; пока кольцо ждёт данных (<see cref="ExpectData"/>),
/// такие кадры считаются недогрузкой.
/// </remarks>
internal sealed class PlaybackRing
{
    /// <summary>Ёмкость кольца: одна секунда звука 16 кГц.</summary>
    private const int Capacity = 16_000;

    private readonly Lock _sync = new();
    private readonly PlaybackClock _clock;
    private readonly float[] _samples = new float[Capacity];

    /// <summary>Места в звуке для лежащих в кольце сэмплов, в порядке записи.</summary>
    private readonly Queue<PlaybackSpan> _spans = new();

    /// <summary>Сколько сэмплов головного места уже отдано.</summary>
    private int _headOffset;

    private int _readIndex;
    private int _count;
    private long _underrunFrames;
    private bool _expectData;

    /// <summary>Создаёт пустое кольцо, сообщающее часам <paramref name="clock"/> о каждом чтении.</summary>
    /// <param name="clock">Часы воспроизведения.</param>
    public PlaybackRing(PlaybackClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>Сколько сэмплов ждёт вывода.</summary>
    public int AvailableSamples
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _count;
            }
        }
    }

    /// <summary>Сколько сэмплов ещё помещается.</summary>
    public int FreeSamples
    {
        get
        {
            using (_sync.EnterScope())
            {
                return Capacity - _count;
            }
        }
    }

    /// <summary>Сколько кадров вывод получил тишиной, пока ждал данных.</summary>
    public long UnderrunFrames => Interlocked.Read(ref _underrunFrames);

    /// <summary>Ждёт ли вывод данных: только тогда нехватка считается недогрузкой.</summary>
    public bool ExpectData
    {
        set
        {
            using (_sync.EnterScope())
            {
                _expectData = value;
            }
        }
    }

    /// <summary>Выбрасывает всё, что лежит в кольце.</summary>
    public void Clear()
    {
        using (_sync.EnterScope())
        {
            _readIndex = 0;
            _count = 0;
            _spans.Clear();
            _headOffset = 0;
        }
    }

    /// <summary>
    /// Заполняет <paramref name="destination"/> целиком: сначала данными кольца, остаток — тишиной.
    /// </summary>
    /// <param name="destination">Кадры вывода.</param>
    /// <returns>Число заполненных кадров — всегда длина <paramref name="destination"/>.</returns>
    public int Read(Span<float> destination)
    {
        using (_sync.EnterScope())
        {
            int served = Math.Min(_count, destination.Length);
            int first = Math.Min(served, Capacity - _readIndex);
            _samples.AsSpan(_readIndex, first).CopyTo(destination);
            _samples.AsSpan(0, served - first).CopyTo(destination[first..]);
            _readIndex = (_readIndex + served) % Capacity;
            _count -= served;
            ReportPlayed(served);

            int missing = destination.Length - served;
            if (missing > 0)
            {
                destination[served..].Clear();
                _clock.Silence(missing);
                if (_expectData)
                {
                    Interlocked.Add(ref _underrunFrames, missing);
                }
            }

            return destination.Length;
        }
    }

    /// <summary>Кладёт блок <paramref name="samples"/>, лежащий в звуке на месте <paramref name="span"/>.</summary>
    /// <param name="samples">Сэмплы блока.</param>
    /// <param name="span">Место блока в звуке; длина равна длине блока.</param>
    /// <returns><see langword="false"/>, если блок не поместился и не записан.</returns>
    public bool TryWrite(ReadOnlySpan<float> samples, PlaybackSpan span)
    {
        if (span.Length != samples.Length)
        {
            throw new ArgumentException("Длина места в звуке не равна длине блока.", nameof(span));
        }

        if (samples.IsEmpty)
        {
            return true;
        }

        using (_sync.EnterScope())
        {
            if (Capacity - _count < samples.Length)
            {
                return false;
            }

            int writeIndex = (_readIndex + _count) % Capacity;
            int first = Math.Min(samples.Length, Capacity - writeIndex);
            samples[..first].CopyTo(_samples.AsSpan(writeIndex));
            samples[first..].CopyTo(_samples);
            _count += samples.Length;
            _spans.Enqueue(span);
            return true;
        }
    }

    /// <summary>Снимает с очереди мест <paramref name="served"/> отданных сэмплов и сообщает их часам.</summary>
    /// <param name="served">Сколько сэмплов отдано выводу.</param>
    private void ReportPlayed(int served)
    {
        while (served > 0)
        {
            PlaybackSpan head = _spans.Peek();
            int part = (int)Math.Min(served, head.Length - _headOffset);
            _clock.Played(head.Start + _headOffset, part);
            served -= part;
            _headOffset += part;
            if (_headOffset == head.Length)
            {
                _spans.Dequeue();
                _headOffset = 0;
            }
        }
    }
}
