namespace torraVik.Core.Audio.Capture;

/// <summary>
/// Счётчики пакетов захвата: все пакеты, пустые (без кадров), с ошибкой метки времени, переданные
/// приёмнику, отвергнутые им, повреждённые (длина не кратна кадру) и сбои обработки пакета.
/// Складываются: итог клиента — сумма закрытых попыток и текущей.
/// </summary>
public readonly record struct CapturePacketCounters(
    long Packets,
    long EmptyPackets,
    long TimestampErrors,
    long Forwarded,
    long SinkRejected,
    long MalformedPackets,
    long CallbackErrors)
{
    public static CapturePacketCounters operator +(CapturePacketCounters left, CapturePacketCounters right) => new(
        left.Packets + right.Packets,
        left.EmptyPackets + right.EmptyPackets,
        left.TimestampErrors + right.TimestampErrors,
        left.Forwarded + right.Forwarded,
        left.SinkRejected + right.SinkRejected,
        left.MalformedPackets + right.MalformedPackets,
        left.CallbackErrors + right.CallbackErrors);
}
