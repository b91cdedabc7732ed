/*
 * Holds and checks the embedding thread count.
 */
using System;

namespace torraVik.Core.Diarization;

/// <summary>
/// Параметры разметки спикеров: число потоков вычисления эмбеддингов реплик.
/// </summary>
public sealed record SpeakerDiarizerOptions
{
    /// <summary>
    /// At least 4, even on fewer cores.
    /// </summary>
    public static int MaxThreads => Math.Max(Environment.ProcessorCount, 4);

    public int Threads { get; init; } = DefaultThreads;

    internal void Validate()
    {
        if (Threads is < 1 || Threads > MaxThreads)
            throw new ArgumentOutOfRangeException(null, Threads,
                $"Число потоков разметки должно быть в диапазоне 1…{MaxThreads}.");
    }

    /// <summary>
    /// ProcessorCount / 4, clamped to 1…2: 4 cores give 1, 8 or more give 2.
    /// </summary>
    public static int DefaultThreads { get; } = Math.Clamp(Environment.ProcessorCount / 4, 1, 2);
}
