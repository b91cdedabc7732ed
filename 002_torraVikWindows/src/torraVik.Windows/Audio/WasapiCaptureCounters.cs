/*
 * Immutable counter set compared by value; the last two fields, Restarts and OpenFailures, default
 * to zero, so callers may omit them.
 */
namespace torraVik.Windows.Audio;

public readonly record struct WasapiCaptureCounters(
    long Packets,
    long EmptyPackets,
    long TimestampErrors,
    long Forwarded,
    long SinkRejected,
    long MalformedPackets,
    long CallbackErrors,
    long HandlerErrors,
    long UnstoppedCaptureThreads,
    long UnstoppedRenderThreads,
    long LateStoppedThreads,
    long Restarts = 0,
    long OpenFailures = 0);
