/*
 * Runs a background thread that decodes fixed-size blocks from a CallAudioSource into a
 * PlaybackRing while the mode is Run, and otherwise sleeps on a semaphore with a short poll. The
 * owning player drives it in a set order: ParkAsync switches it to idle and waits for the thread
 * to confirm, Prepare refills the ring at a new point while it is parked, Resume lets it feed
 * again, and StopAsync ends the thread. Done, Damaged and EndTicks are written by the feeding code
 * and read from other threads through Volatile. When reading breaks, EndTicks moves to the break
 * point, so the end check stops playback there. The thread owns the source and disposes it when it
 * exits.
 */
using System.Threading;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Playback;

/// <summary>
/// Подкачка плеера: своя нить декодирует блоки источника и кладёт их в кольцо.
/// </summary>
public sealed partial class CallAudioPlayer
{
    private sealed class Feeder
    {
        private const int Idle = 0;
        private const int Run = 1;
        /// <summary>
        /// With a 20 ms poll, a release that lands between checks delays the thread by at most one
        /// poll.
        /// </summary>
        private const int IdlePollMilliseconds = 20;

        private readonly CallAudioSource _source;
        private readonly PlaybackRing _ring;
        private readonly PlaybackClock _clock;
        private readonly ILogger _logger;
        private readonly long _sessionId;
        /// <summary>
        /// Set by ParkAsync. The loop takes it and completes it when it sees the idle mode, or the
        /// exit path completes it.
        /// </summary>
        private TaskCompletionSource? _idleRequest;
        private int _mode = Idle;
        private int _exit;
        private bool _done;
        private bool _damaged;
        private long _endTicks;
        /// <summary>
        /// Starts at zero, so Wait only returns early after a Release from ParkAsync, Resume or
        /// StopAsync.
        /// </summary>
        private readonly SemaphoreSlim _signal = new(0);
        /// <summary>
        /// Continuations run asynchronously, so a StopAsync caller does not resume on the feeder
        /// thread inside its finally block.
        /// </summary>
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Reused for every block. The loop and Prepare both fill it, so Prepare must only run
        /// while the thread is parked.
        /// </summary>
        private readonly float[] _block = new float[BlockSamples];

        /// <summary>
        /// The thread starts at once but in Idle mode, so nothing is decoded until Prepare and
        /// Resume are called.
        /// </summary>
        public Feeder(CallAudioSource source, PlaybackRing ring, PlaybackClock clock, ILogger logger, long sessionId)
        {
            _source = source;
            _ring = ring;
            _clock = clock;
            _logger = logger;
            _sessionId = sessionId;
            _endTicks = source.Duration.Ticks;
            // As a background thread, it does not keep the process alive if StopAsync never gets
            // to end it.
            var thread = new Thread(Loop) { Name = "torraVik Playback Feeder", IsBackground = true, Priority = ThreadPriority.Normal };
            thread.Start();
        }

        /// <summary>Дочитан ли файл до конца</summary>
        public bool Done => Volatile.Read(ref _done);

        /// <summary>Оборвалось чтение, а не кончился файл</summary>
        public bool Damaged => Volatile.Read(ref _damaged);

        /// <summary>Конец звучащего: длина файла или место обрыва</summary>
        public long EndTicks => Volatile.Read(ref _endTicks);

        /// <summary>Сколько отсчётов ждёт вывода в кольце</summary>
        public int Buffered => _ring.AvailableSamples;

        /// <summary>
        /// Останавливает подкачку и ждёт, пока нить это подтвердит
        /// </summary>
        public async Task ParkAsync()
        {
            // The request is published before the mode changes. A loop that sees Idle will then
            // find the request to acknowledge.
            var request = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref _idleRequest, request);
            Volatile.Write(ref _mode, Idle);
            _signal.Release();
            // If the thread does not acknowledge within FeederParkTimeout (10 s), WaitAsync throws
            // TimeoutException to the caller.
            await request.Task.WaitAsync(FeederParkTimeout).ConfigureAwait(false);
        }

        /// <summary>Возобновляет подкачку</summary>
        public void Resume()
        {
            Volatile.Write(ref _mode, Run);
            _signal.Release();
        }

        /// <summary>
        /// Returns true if the thread exits within FeederStopTimeout (1 s). On false the thread
        /// keeps running and still disposes the source when it finishes.
        /// </summary>
        public async Task<bool> StopAsync()
        {
            Volatile.Write(ref _exit, 1);
            _signal.Release();
            try
            {
                await _exited.Task.WaitAsync(FeederStopTimeout).ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>Синхронно переходит к точке и наполняет кольцо до запаса старта</summary>
        public void Prepare(TimeSpan target)
        {
            // The order is: empty the ring, reset the clock and seek the source to the same
            // target, clear the flags, then fill. For example, PrimeSamples 1600 with blocks of
            // 320 takes five full reads, unless end of file or damage sets Done first.
            _ring.Clear();
            _clock.Reset(target);
            _source.Seek(target);
            Volatile.Write(ref _done, false);
            Volatile.Write(ref _damaged, false);
            // A previous break may have moved the end point, so it is restored to the full length.
            Volatile.Write(ref _endTicks, _source.Duration.Ticks);
            while (!Done && _ring.AvailableSamples < PrimeSamples)
            {
                FeedBlock();
            }
        }

        private void Loop()
        {
            try
            {
                while (Volatile.Read(ref _exit) is 0)
                {
                    // While idle, any pending park request is confirmed on every pass, then the
                    // thread sleeps for up to one poll.
                    if (Volatile.Read(ref _mode) is not Run)
                    {
                        // Остановка подтверждается ждущему ParkAsync
                        var idle = Interlocked.Exchange(ref _idleRequest, null);
                        idle?.TrySetResult();
                        _signal.Wait(IdlePollMilliseconds);
                        continue;
                    }

                    // No block is decoded unless the ring has room for a whole block of
                    // BlockSamples, so a partly full ring waits rather than splitting a block.
                    if (Done || _ring.FreeSamples < BlockSamples)
                    {
                        _signal.Wait(IdlePollMilliseconds);
                        continue;
                    }

                    FeedBlock();
                }

                return;
            }
            catch (Exception ex)
            {
                // An exception that FeedBlock does not handle ends the thread. It is reported like
                // damage at the source's current position, with Done written last.
                CallAudioPlayer.LogFeederStopped(_logger, _sessionId, ex.GetType().Name);
                Volatile.Write(ref _endTicks, PlaybackTime.ToTime(_source.Position).Ticks);
                Volatile.Write(ref _damaged, true);
                Volatile.Write(ref _done, true);
                return;
            }
            finally
            {
                // The thread owns the source. Pending park requests are completed so a late
                // ParkAsync returns instead of timing out, and _exited releases StopAsync.
                _source.Dispose();
                // Запрос, пришедший после остановки, не ждёт зря
                var pending = Interlocked.Exchange(ref _idleRequest, null);
                pending?.TrySetResult();
                _exited.TrySetResult();
            }
        }

        private void FeedBlock()
        {
            try
            {
                int filled = _source.Read(_block, out var span);
                // A read of zero samples is treated as end of file.
                if (filled is 0)
                {
                    Volatile.Write(ref _done, true);
                    return;
                }

                // The samples go to the ring together with the out value that Read returned.
                _ring.TryWrite(_block.AsSpan(0, filled), span);
            }
            catch (CallAudioDamagedException ex)
            {
                // The exception supplies its own break position. Its inner exception type is
                // logged when it has one.
                MarkDamaged(ex.At, ex.InnerException ?? ex);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // Other I/O-type failures take the source's current position, converted to time,
                // as the break point.
                MarkDamaged(PlaybackTime.ToTime(_source.Position), ex);
            }
        }

        /// <summary>Звук кончается на месте обрыва</summary>
        private void MarkDamaged(TimeSpan at, Exception cause)
        {
            // Done is written last. A reader that sees Done as true through Volatile.Read then
            // also sees the matching Damaged and EndTicks, as Evaluate in the player expects.
            Volatile.Write(ref _endTicks, at.Ticks);
            Volatile.Write(ref _damaged, true);
            Volatile.Write(ref _done, true);
            CallAudioPlayer.LogAudioDamaged(_logger, _sessionId, cause.GetType().Name);
        }
    }
}
