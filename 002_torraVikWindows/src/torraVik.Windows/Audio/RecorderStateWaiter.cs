/*
 * Polls a recorder's capture state through delegates. One helper waits while the state is
 * Starting, up to a timeout. The other repeatedly requests a stop until the stop signal task
 * completes or the timeout passes, and can route exceptions to an optional fault callback.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace torraVik.Windows.Audio;

internal static class RecorderStateWaiter
{
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(5);

    public static async Task<CaptureState> WaitWhileStartingAsync(
        Func<CaptureState> getState,
        TimeSpan timeout,
        TimeSpan pollInterval,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(getState);

        var started = Stopwatch.GetTimestamp();
        var state = getState();
        // Returns the last state seen, which can still be Starting if the timeout ran out;
        // cancellation throws from Task.Delay.
        while (state == CaptureState.Starting && Stopwatch.GetElapsedTime(started) < timeout)
        {
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            state = getState();
        }

        return state;
    }

    public static async Task<RecorderStop> StopRecorderAsync(
        bool threadStarted,
        Func<CaptureState> getState,
        Action stop,
        Task stopSignal,
        TimeSpan timeout,
        TimeSpan pollInterval,
        Action<Exception>? onFault = null)
    {
        // Returns NoThread without calling getState or stop when no capture thread was started.
        if (!threadStarted)
        {
            return RecorderStop.NoThread;
        }

        return await StopUntilExitedAsync(getState, stop, stopSignal, timeout, pollInterval, onFault).ConfigureAwait(false)
            ? RecorderStop.Stopped
            : RecorderStop.NotExited;
    }

    public static async Task<bool> StopUntilExitedAsync(
        Func<CaptureState> getState,
        Action stop,
        Task stopSignal,
        TimeSpan timeout,
        TimeSpan pollInterval,
        Action<Exception>? onFault = null)
    {
        ArgumentNullException.ThrowIfNull(getState);
        ArgumentNullException.ThrowIfNull(stop);
        ArgumentNullException.ThrowIfNull(stopSignal);

        var started = Stopwatch.GetTimestamp();
        while (!stopSignal.IsCompleted)
        {
            // Without a fault callback, exceptions from getState or stop reach the caller; with
            // one, they are reported and polling continues.
            if (onFault is null)
            {
                RequestStop(getState, stop);
            }
            else
            {
                try
                {
                    RequestStop(getState, stop);
                }
                catch (Exception fault)
                {
                    ReportFault(onFault, fault);
                }
            }

            // The timeout is checked after a request, so at least one stop request is sent even
            // with a zero timeout; with 2 s and 5 ms polls, about 400 requests are sent.
            if (Stopwatch.GetElapsedTime(started) >= timeout)
            {
                return stopSignal.IsCompleted;
            }

            // Wakes as soon as the stop signal completes, or after one poll interval to request
            // the stop again.
            await Task.WhenAny(stopSignal, Task.Delay(pollInterval)).ConfigureAwait(false);
        }

        return true;
    }

    private static void RequestStop(Func<CaptureState> getState, Action stop)
    {
        var state = getState();
        if (state is CaptureState.Capturing or CaptureState.Starting or CaptureState.Stopping)
        {
            stop();
        }
    }

    private static void ReportFault(Action<Exception> onFault, Exception fault)
    {
        // Exceptions from the fault callback itself are swallowed so they can't break the stop
        // loop.
        try
        {
            onFault(fault);
        }
        catch (Exception)
        {
        }
    }
}
