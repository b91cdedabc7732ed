/*
 * Holds the update client's timeouts, retry count, retry delays, buffer size and progress interval
 * as init-only values, each with a default that callers can override.
 */
namespace torraVik.Network.Updates;

// Таймауты клиента обновлений как данные (не литералы в коде).
public sealed record UpdateClientOptions {
	public TimeSpan ManifestConnectTimeout { get; init; } = TimeSpan.FromSeconds(7);
	public TimeSpan DownloadConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
	public TimeSpan ManifestRequestTimeout { get; init; } = TimeSpan.FromSeconds(12);
	public int Retries { get; init; } = 3;
	/// <summary>
	/// By default there are three delays, one for each of the three Retries.
	/// </summary>
	public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [
		TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
	];
	public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
	/// <summary>
	/// 1 &lt;&lt; 20 is 1,048,576 bytes (1 MiB).
	/// </summary>
	public int BufferBytes { get; init; } = 1 << 20;
	public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);
}
