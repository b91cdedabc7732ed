/*
 * Hands out 2048-sample float buffers from a bounded channel filled at construction, and takes
 * them back through Return. Larger requests go to the shared ArrayPool, and both that path and an
 * empty channel add to AllocatedOnDemand.
 */
using System.Buffers;
using System.Threading.Channels;

namespace torraVik.Core.Transcription;

internal sealed class PacketBufferPool
{
    public const int BufferSamples = 2048;

    private readonly Channel<float[]> _free;
    private long _allocatedOnDemand;

    public PacketBufferPool(int capacity)
    {
        // With DropWrite, a Return into a full channel quietly discards the buffer.
        _free = Channel.CreateBounded<float[]>(
            new BoundedChannelOptions(capacity) { FullMode = BoundedChannelFullMode.DropWrite, AllowSynchronousContinuations = false });
        for (var i = 0; i < capacity; i++)
            _free.Writer.TryWrite(new float[BufferSamples]);
    }

    public long AllocatedOnDemand => Volatile.Read(ref _allocatedOnDemand);

    public float[] Rent(int minimumSamples)
    {
        if (minimumSamples > BufferSamples) { Interlocked.Increment(ref _allocatedOnDemand); return ArrayPool<float>.Shared.Rent(minimumSamples); }
        if (_free.Reader.TryRead(out var b)) return b;
        Interlocked.Increment(ref _allocatedOnDemand);
        return new float[BufferSamples];
    }

    public void Return(float[] buffer)
    {
        // Shared-pool arrays are only rented for more than 2048 samples, so they are always
        // longer, and length alone tells which pool gets the buffer back.
        if (buffer.Length == BufferSamples) _free.Writer.TryWrite(buffer);
        else ArrayPool<float>.Shared.Return(buffer, false);
    }
}
