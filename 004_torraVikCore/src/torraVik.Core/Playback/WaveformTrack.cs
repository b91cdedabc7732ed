using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Audio;

namespace torraVik.Core.Playback;

/// <summary>Пиковая огибающая звукового канала — высота бара на каждые 100 мс.</summary>
/// <remarks>
/// Строится в фоновом потоке чтением исходного файла от начала до конца; готовые бары
/// публикуются по мере подсчета.
/// </remarks>
public sealed class WaveformTrack : IDisposable
{
    /// <summary>Длина отрезка, за которую каждый бар окна берет максимум.</summary>
    /// <value>100 мс.</value>
    public static readonly TimeSpan BucketDuration = TimeSpan.FromMilliseconds(100);

    /// <summary>Нижняя граница уровня шкалы.</summary>
    /// <value>-60 дБFS.</value>
    public const double FloorDbfs = -60;

    /// <summary>Сэмплов на один бар.</summary>
    private const int BucketSamples = 1_600;

    /// <summary>Построение идет.</summary>
    private const int Running = 0;

    /// <summary>Построение завершено.</summary>
    private const int Complete = 1;

    /// <summary>Исходник не открылся или искажен.</summary>
    private const int Failed = 2;

    /// <summary>Отменен <see cref="Dispose"/>.</summary>
    private const int Cancelled = 3;

    /// <summary>Дорожка, по которой строится огибающая.</summary>
    private readonly CallAudioTrack _track;

    /// <summary>Пиковый уровень в dBFS на каждые <see cref="BucketDuration"/>.</summary>
    private readonly float[] _peaks;

    /// <summary>Отменяется в <see cref="Dispose"/>.</summary>
    private readonly CancellationTokenSource _cancellation;

    /// <summary>Завершается по окончании построения при любом исходе.</summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Сколько баров окна уже посчитано.</summary>
    private int _filled;

    /// <summary>Исход построения.</summary>
    private int _outcome;

    /// <summary>Создает построение огибающей дорожки.</summary>
    /// <param name="track">Дорожка.</param>
    /// <param name="cancellationToken">Прерывает построение при закрытии журнала.</param>
    private WaveformTrack(CallAudioTrack track, CancellationToken cancellationToken)
    {
        this._track = track;
        this.BucketCount = (int)Math.Min(int.MaxValue,
            (track.Duration.Ticks + BucketDuration.Ticks - 1) / BucketDuration.Ticks);
        this._peaks = new float[this.BucketCount];
        this._cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    /// <summary>Звуковой канал.</summary>
    /// <value>Дорожка.</value>
    public AudioChannelKind Channel => this._track.Channel;

    /// <summary>Длина записи.</summary>
    public TimeSpan Duration => this._track.Duration;

    /// <summary>Сколько баров окна покроет дорожка целиком.</summary>
    public int BucketCount { get; }

    /// <summary>Сколько баров окна уже посчитано — фоновый поток растит это значение с каждым баром.</summary>
    public int Filled => Volatile.Read(ref this._filled);

    /// <summary>Сколько пакетов прочитает построение: по бару окна (100 мс звука) на пакет.</summary>
    /// <value>То же, что <see cref="BucketCount"/>.</value>
    public long TotalPackets => this.BucketCount;

    /// <summary>Сколько пакетов уже пройдено: посчитанные бары, а после сбоя или отмены — все, читать больше нечего.</summary>
    public long PacketsRead => Volatile.Read(ref this._outcome) is Failed or Cancelled ? this.BucketCount : this.Filled;

    /// <summary>Построение завершено полностью.</summary>
    public bool IsComplete => Volatile.Read(ref this._outcome) == Complete;

    /// <summary>Исходник не открылся или искажен.</summary>
    public bool IsFailed => Volatile.Read(ref this._outcome) == Failed;

    /// <summary>Завершается, когда построение закончено, отменено или сорвалось.</summary>
    public Task Completion => this._completion.Task;

    /// <summary>Создает огибающую дорожки и запускает фоновый поток.</summary>
    /// <param name="track">Дорожка.</param>
    /// <param name="cancellationToken">Прерывает построение при закрытии журнала.</param>
    /// <returns>Построение, еще не завершенное.</returns>
    public static WaveformTrack Start(CallAudioTrack track, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(track);
        WaveformTrack waveform = new(track, cancellationToken);
        Thread thread = new(waveform.Build)
        {
            IsBackground = true,
            Name = $"torraVik Waveform {track.Channel}",
            Priority = ThreadPriority.BelowNormal,
        };
        thread.Start();
        return waveform;
    }

    /// <summary>Берет максимум группы баров на каждый столбец <paramref name="destination"/> по доле окна <c>[from, to]</c>.</summary>
    /// <param name="destination">Приемник высот 0..1.</param>
    /// <param name="from">Начало окна.</param>
    /// <param name="to">Конец окна.</param>
    /// <remarks>
    /// Столбец, для которого бары еще не посчитаны, получает <see cref="float.NaN"/>; столбец за
    /// концом записи — 0. Пустое или обратное окно очищает все столбцы.
    /// </remarks>
    public void CopyBars(Span<float> destination, TimeSpan from, TimeSpan to)
    {
        if (destination.IsEmpty)
        {
            return;
        }

        double step = (to - from).Ticks;
        if (step <= 0)
        {
            destination.Clear();
            return;
        }

        int ready = this.Filled;
        double ticksPerBucket = BucketDuration.Ticks;
        for (int column = 0; column < destination.Length; column++)
        {
            double start = from.Ticks + (step * column) / destination.Length;
            double end = from.Ticks + (step * (column + 1)) / destination.Length;
            int oldest = Math.Max(0, (int)Math.Floor(start / ticksPerBucket));
            if (oldest >= this.BucketCount)
            {
                destination[column] = 0;
                continue;
            }
            // Каждый столбец берет хотя бы один бар.
            int last = Math.Min(this.BucketCount - 1, Math.Max(oldest, (int)Math.Ceiling(end / ticksPerBucket) - 1));
            float maximum = float.NegativeInfinity;
            for (int i = oldest; i <= last && i < ready; i++)
            {
                maximum = Math.Max(maximum, this._peaks[i]);
            }

            destination[column] = float.IsNegativeInfinity(maximum)
                ? float.NaN
                : ToHeight(maximum);
        }
    }

    /// <summary>Отменяет построение; источник отмены освобождает фоновый поток.</summary>
    public void Dispose()
    {
        try
        {
            this._cancellation.Cancel();
        }
#pragma warning disable S108 // Empty block is intended.
        catch (ObjectDisposedException)
        {
            // Построение уже завершилось и освободило источник отмены.
        }
#pragma warning restore S108 // Empty block is intended.
    }

    /// <summary>Переводит dBFS в высоту 0..1 шкалой <see cref="FloorDbfs"/>.</summary>
    /// <param name="dbfs">Пиковый уровень бара.</param>
    /// <returns>Высота 0..1.</returns>
    private static float ToHeight(float dbfs)
    {
        return (float)Math.Clamp((dbfs - FloorDbfs) / -FloorDbfs, 0, 1);
    }

    /// <summary>Тело фонового потока.</summary>
    private void Build()
    {
        int outcome = Complete;
        try
        {
            CancellationToken cancellation = this._cancellation.Token;
            using OggOpusSeekableReader reader = OggOpusSeekableReader.Open(this._track.FullPath);
            float[] window = new float[BucketSamples];
            for (int bucket = 0; bucket < this.BucketCount; bucket++)
            {
                cancellation.ThrowIfCancellationRequested();
                int read = 0;
                int chunk;
                while (read < window.Length
                    && (chunk = reader.Read(window.AsSpan(read))) > 0)
                {
                    read += chunk;
                }

                this.Publish(bucket, read == 0
                    ? (float)FloorDbfs
                    : PeakDbfs(window.AsSpan(0, read)));
            }
        }
        catch (OperationCanceledException)
        {
            outcome = Cancelled;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
            or UnauthorizedAccessException or ObjectDisposedException)
        {
            outcome = Failed;
        }
        finally
        {
            Volatile.Write(ref this._outcome, outcome);
            this._cancellation.Dispose();
            this._completion.TrySetResult();
        }
    }

    /// <summary>Публикует посчитанный бар и продвигает счетчик.</summary>
    /// <param name="bucket">Индекс бара.</param>
    /// <param name="dbfs">Уровень.</param>
    private void Publish(int bucket, float dbfs)
    {
        this._peaks[bucket] = dbfs;
        Volatile.Write(ref this._filled, bucket + 1);
    }

    /// <summary>Пиковый уровень <paramref name="samples"/> в dBFS.</summary>
    /// <param name="samples">Сэмплы бара.</param>
    /// <returns>Уровень, не ниже <see cref="FloorDbfs"/>.</returns>
    /// <remarks>Берется максимум модуля по бару, а не среднее.</remarks>
    private static float PeakDbfs(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (float sample in samples)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }

        if (peak <= 0)
        {
            return (float)FloorDbfs;
        }

        return (float)Math.Max(FloorDbfs, 20.0 * Math.Log10(peak));
    }
}
