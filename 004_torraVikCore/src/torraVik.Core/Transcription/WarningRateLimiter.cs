/*
 * Throttles warnings per code and channel pair: a call succeeds only if that key has no success
 * within the interval. The shared map is guarded by a lock.
 */
using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

internal sealed class WarningRateLimiter(TimeProvider timeProvider, TimeSpan interval)
{
    private readonly Lock _gate = new();
    private readonly Dictionary<(PipelineWarningCode Code, AudioChannelKind? Channel), long> _last = [];

    public bool TryAcquire(PipelineWarningCode code, AudioChannelKind? channel)
    {
        using Lock.Scope _ = _gate.EnterScope();

        long timestamp = timeProvider.GetTimestamp();
        (PipelineWarningCode, AudioChannelKind?) key = (code, channel);

        // Rejected calls keep the old timestamp, so the interval counts from the last accepted
        // warning.
        if (_last.TryGetValue(key, out long previous) && timeProvider.GetElapsedTime(previous, timestamp) < interval)
        {
            return false;
        }

        _last[key] = timestamp;

        return true;
    }
}
