/*
 * Aggregates download progress across files and pushes ModelDownloadProgress snapshots to an
 * optional sink. Callers set the total, call Enter on each state change, call SetCurrent as bytes
 * arrive, and call CompleteBytes when a file finishes so its bytes join the completed prefix.
 * Speed comes from a queue of (timestamp, cumulative bytes) samples spanning about five seconds.
 * An ETA is attached only once three seconds have passed since the first data.
 */
using torraVik.Network.Models;

namespace torraVik.Network;

/// <summary>
/// 整体下载进度聚合：已完成文件的「前缀字节」+ 当前文件的字节，速度按滑动
/// 窗口取「窗口内已传字节 / 窗口跨度」。窗口跨度不足 MinSpeedSpan 时速度记为 0。
/// </summary>
internal sealed class ProgressReporter(IProgress<ModelDownloadProgress>? sink, TimeProvider time, TimeSpan interval)
{
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan MinSpeedSpan = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Chunks that arrive within 100 ms of the last sample still raise _transferred but add no new
    /// sample.
    /// </summary>
    private static readonly TimeSpan SampleStep = TimeSpan.FromMilliseconds(100);

    private static readonly TimeSpan MinDataForEstimate = TimeSpan.FromSeconds(3);

    private readonly IProgress<ModelDownloadProgress>? _sink = sink;

    private readonly TimeProvider _time = time;

    private readonly TimeSpan _interval = interval;

    /// <summary>
    /// Cumulative network bytes, which never decrease. Speed is the difference between this value
    /// and a sample's stored value.
    /// </summary>
    private long _transferred;

    private long _lastReport;

    private bool _reportedOnce;

    private long _completed;

    private long _current;

    private readonly Queue<(long Timestamp, long Transferred)> _samples = [];

    /// <summary>首次有实际传输的时刻，剩余时间估算以此起算。</summary>
    private long _firstData = -1;

    public long TotalBytes { get; private set; }

    public void SetTotal(long totalBytes) => TotalBytes = totalBytes;

    public ModelDownloadState State { get; private set; }

    public string? ModelId { get; private set; }

    public string? File { get; private set; }

    public string? Mirror { get; private set; }

    /// <summary>对外的整体字节数（已完成文件前缀 + 当前文件字节），不超过总字节数。</summary>
    public long ReceivedBytes => Math.Min(_completed + _current, TotalBytes);

    public void Enter(ModelDownloadState state, string? modelId = null, string? file = null, string? mirror = null)
    {
        State = state;
        ModelId = modelId;
        File = file;
        Mirror = mirror;
        // Enter sends immediately, bypassing the interval throttle.
        Send();
    }

    /// <summary>
    /// 设置当前文件累计字节；<paramref name="networkDelta"/> 为正时计入速度统计。
    /// </summary>
    public void SetCurrent(long currentBytes, long networkDelta)
    {
        _current = currentBytes;
        // A zero or negative delta moves the position without touching the speed statistics.
        if (networkDelta > 0)
        {
            AddTransferred(networkDelta);
        }

        // 按 interval 节流上报；首次必发。
        if (!_reportedOnce || _time.GetElapsedTime(_lastReport) >= _interval)
        {
            Send();
        }
    }

    /// <summary>当前文件完成后并入前缀，使下一文件从 0 起再叠加。</summary>
    public void CompleteBytes(long bytes)
    {
        _completed += bytes;
        _current = 0;
    }

    /// <summary>
    /// Drops the current file's bytes without adding them to the completed prefix.
    /// </summary>
    public void ResetCurrent() => _current = 0;

    public void Send()
    {
        // The timestamp is updated even without a sink, so throttling still works.
        _lastReport = _time.GetTimestamp();
        _reportedOnce = true;
        if (_sink is null)
        {
            return;
        }

        double speed = BytesPerSecond();
        TimeSpan? eta = null;
        if (_firstData >= 0 && speed > 0 && _time.GetElapsedTime(_firstData) >= MinDataForEstimate)
        {
            // Example: total 1000 MB, received 400 MB and speed 10 MB/s give an ETA of 60 s.
            // Math.Max keeps the ETA at zero or above when received exceeds total.
            eta = TimeSpan.FromSeconds(Math.Max(0L, TotalBytes - ReceivedBytes) / speed);
        }

        _sink.Report(new ModelDownloadProgress(State, ReceivedBytes, TotalBytes, speed, eta, ModelId, File, Mirror));
    }

    /// <summary>记录一段正向传输，并按采样节奏维护速度窗口。</summary>
    private void AddTransferred(long delta)
    {
        long now = _time.GetTimestamp();
        if (_firstData < 0)
        {
            _firstData = now;
        }

        _transferred += delta;
        if (_samples.Count == 0 || _time.GetElapsedTime(_samples.Last().Timestamp, now) >= SampleStep)
        {
            _samples.Enqueue((now, _transferred));
        }

        // Keeping at least one sample leaves a baseline for the speed calculation.
        while (_samples.Count > 1 && _time.GetElapsedTime(_samples.Peek().Timestamp, now) > SpeedWindow)
        {
            _samples.Dequeue();
        }
    }

    /// <summary>
    /// 速度 = 自窗口内最早采样以来已传字节 / 距该采样的实际耗时；耗时不足 MinSpeedSpan 时为 0。
    /// </summary>
    private double BytesPerSecond()
    {
        if (_samples.Count == 0)
        {
            return 0;
        }

        (long timestamp, long transferred) = _samples.Peek();
        // The span is measured to now, not to the newest sample, so the speed decays while a
        // transfer stalls. Example: a sample of 0 bytes at t=0 and 4 MB transferred by t=2 s gives
        // 2 MB/s.
        TimeSpan span = _time.GetElapsedTime(timestamp);
        // Below 500 ms the result is 0, so a single early chunk over a few milliseconds cannot
        // produce a huge rate.
        return span < MinSpeedSpan ? 0 : (_transferred - transferred) / span.TotalSeconds;
    }
}
