using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Элемент очереди захвата: пакет аудио из пула или сигнал простоя. Значимый тип —
/// копируется по значению, очередь не держит живых объектов на каждый пакет.
/// </summary>
/// <param name="Buffer">Буфер из пула — задан только для <see cref="CaptureItemKind.Audio"/>.</param>
internal readonly record struct CaptureQueueItem(
    CaptureItemKind Kind,
    float[] Buffer,
    int Count,
    long Timestamp100ns,
    AudioPacketFlags Flags);
