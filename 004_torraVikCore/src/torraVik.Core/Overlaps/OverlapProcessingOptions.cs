/*
 * Holds the options for overlap processing: thread count, memory flags and a separation window
 * limit taken from the rules.
 */
using torraVik.Core.Diarization;

namespace torraVik.Core.Overlaps;

public sealed record OverlapProcessingOptions
{
	/// <summary>
	/// For example, 12 processors give 4 threads and 2 processors give 1.
	/// </summary>
	public static int DefaultThreads { get; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

	public int Threads { get; init; } = DefaultThreads;

	public static int MaxThreads => Math.Max(Environment.ProcessorCount, 4);

	internal bool UseMemoryArena { get; init; } = true;

	internal bool UseMemoryPattern { get; init; } = true;

	internal int MaxSeparationSamples { get; init; } = OverlapRules.Default.MaxSeparationSamples;
}
