namespace torraVik.Core.Playback;

/// <summary>
/// Часы воспроизведения: переводят число кадров, отданных выводом, в позицию звука.
/// </summary>
/// <remarks>
/// Кольцо при каждом чтении выводом сообщает, какие сэмплы звука легли на очередные кадры вывода,
/// а кадры тишины при недогрузке позицию не двигают. Счёт кадров начинается заново с
/// <see cref="Reset"/> — вместе со сбросом вывода.
/// </remarks>
internal sealed class PlaybackClock
{
    /// <summary>Сколько отрезков соответствия держится; старые отбрасываются.</summary>
    private const int MaxSegments = 4096;

    private readonly Lock _sync = new();

    /// <summary>Отрезки соответствия «кадр вывода → сэмпл звука» по возрастанию кадра.</summary>
    private readonly List<Segment> _segments = [];

    /// <summary>Позиция до первого отданного сэмпла.</summary>
    private long _baseSample;

    /// <summary>Сколько кадров отдано выводу с последнего сброса.</summary>
    private long _frames;

    /// <summary>Позиция звука, слышимая после <paramref name="renderedFrames"/> кадров вывода.</summary>
    /// <param name="renderedFrames">Кадры, отданные выводом с последнего сброса.</param>
    /// <returns>Позиция звука.</returns>
    public TimeSpan PositionAt(long renderedFrames)
    {
        using (_sync.EnterScope())
        {
            long sample = _baseSample;
            for (int i = _segments.Count - 1; i >= 0; i--)
            {
                Segment segment = _segments[i];
                if (segment.Frame <= renderedFrames)
                {
                    sample = segment.Sample + Math.Min(renderedFrames - segment.Frame, segment.Length);
                    break;
                }
            }

            return PlaybackTime.ToTime(sample);
        }
    }

    /// <summary>Начинает счёт кадров заново с позиции <paramref name="position"/>.</summary>
    /// <param name="position">Позиция, с которой пойдёт звук.</param>
    public void Reset(TimeSpan position)
    {
        using (_sync.EnterScope())
        {
            _segments.Clear();
            _frames = 0;
            _baseSample = PlaybackTime.ToSamples(position < TimeSpan.Zero ? TimeSpan.Zero : position);
        }
    }

    /// <summary>Очередные <paramref name="frames"/> кадров вывода несут сэмплы звука с <paramref name="sample"/>.</summary>
    /// <param name="sample">Первый сэмпл звука.</param>
    /// <param name="frames">Число кадров.</param>
    internal void Played(long sample, int frames)
    {
        if (frames <= 0)
        {
            return;
        }

        using (_sync.EnterScope())
        {
            if (_segments.Count > 0)
            {
                Segment last = _segments[^1];
                if (last.Frame + last.Length == _frames && last.Sample + last.Length == sample)
                {
                    _segments[^1] = last with { Length = last.Length + frames };
                    _frames += frames;
                    return;
                }
            }

            if (_segments.Count == MaxSegments)
            {
                _segments.RemoveAt(0);
            }

            _segments.Add(new Segment(_frames, sample, frames));
            _frames += frames;
        }
    }

    /// <summary>Очередные <paramref name="frames"/> кадров вывода — тишина: позиция стоит.</summary>
    /// <param name="frames">Число кадров.</param>
    internal void Silence(int frames)
    {
        if (frames <= 0)
        {
            return;
        }

        using (_sync.EnterScope())
        {
            _frames += frames;
        }
    }

    /// <summary>Отрезок соответствия: с кадра <see cref="Frame"/> идут <see cref="Length"/> сэмплов с <see cref="Sample"/>.</summary>
    private readonly record struct Segment(long Frame, long Sample, long Length);
}
