/*
 * Keeps the last 1024 latencies in a ring and reports p50, p95 and an all-time maximum. Add
 * overwrites the oldest slot once the ring is full. Snapshot copies the filled part under the lock
 * and sorts it outside the lock.
 */
namespace torraVik.Core.Transcription;

/// <summary>
/// Скользящее окно последних <see cref="Capacity"/> задержек с перцентилями; максимум — за всё время.
/// Запись и снимок идут под одним замком.
/// </summary>
internal sealed class LatencyStatistics
{
    public const int Capacity = 1024;

    private readonly long[] _ring = new long[Capacity];
    private readonly Lock _gate = new();
    private int _count, _next;
    /// <summary>
    /// The maximum lives outside the ring, so it survives overwrites. It starts at 0, so a negative
    /// latency never lowers it.
    /// </summary>
    private long _max;

    public void Add(TimeSpan latency)
    {
        lock (_gate)
        {
            _ring[_next] = latency.Ticks;
            // _next wraps to 0 after slot 1023, and _count stops at Capacity, so after the first
            // wrap the whole ring is valid.
            _next = (_next + 1) % Capacity;
            _count = Math.Min(_count + 1, Capacity);
            _max = Math.Max(_max, latency.Ticks);
        }
    }

    public (TimeSpan P50, TimeSpan P95, TimeSpan Max)? Snapshot()
    {
        long[] copy;
        long max;
        lock (_gate)
        {
            if (_count == 0)
            {
                return null;
            }

            // Before the first wrap, slots 0 to _count−1 are exactly the filled ones; after it,
            // the whole ring is copied. Order does not matter, since the copy is sorted.
            copy = _ring.AsSpan(0, _count).ToArray();
            max = _max;
        }

        Array.Sort(copy);
        return (TimeSpan.FromTicks(Percentile(copy, 0.50)), TimeSpan.FromTicks(Percentile(copy, 0.95)),
            TimeSpan.FromTicks(max));
    }

    private static long Percentile(long[] sorted, double p)
    {
        // Nearest-rank: with 10 values, p = 0.95 gives rank ceil(9.5) = 10, the largest value, and
        // p = 0.50 gives rank 5, the fifth smallest.
        int rank = (int)Math.Ceiling(p * sorted.Length);
        return sorted[Math.Clamp(rank, 1, sorted.Length) - 1];
    }
}
