using System.Threading.Channels;

namespace torraVik.Core.Recording;

/// <summary>
/// Наблюдатель записи, передающий уведомления в ограниченный канал для одного читателя;
/// при переполнении уведомление отбрасывается и учитывается в <see cref="Dropped"/>.
/// </summary>
public sealed class RecordingEventChannel : IRecordingObserver
{
    public const int DefaultCapacity = 4096;

    private readonly Channel<RecordingNotice> _channel;
    private long _dropped;

    public RecordingEventChannel(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _channel = Channel.CreateBounded<RecordingNotice>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
    }

    public ChannelReader<RecordingNotice> Reader => _channel.Reader;

    /// <summary>Сколько записей потеряно из-за нехватки места.</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    public void OnNotice(RecordingNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        if (!_channel.Writer.TryWrite(notice))
            Interlocked.Increment(ref _dropped);
    }

    public void OnCompleted() => _channel.Writer.TryComplete();
}
