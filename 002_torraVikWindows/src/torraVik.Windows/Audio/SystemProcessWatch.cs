/*
 * Watches a process by ID for exit through a Win32 process handle wrapped as a wait handle. Open
 * covers three cases: a handle opens; error 87 (invalid parameter), which marks the process as
 * already gone; or any other error, which is logged and leaves exit unobservable. HasExited checks
 * without blocking, and WaitForExitAsync waits on the handle through the thread pool with
 * cancellation.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

internal sealed partial class SystemProcessWatch : IProcessWatch
{
    /// <summary>
    /// SYNCHRONIZE allows waiting on the handle; PROCESS_QUERY_LIMITED_INFORMATION is the minimal
    /// query right.
    /// </summary>
    private const uint Synchronize = 0x00100000;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorInvalidParameter = 87;

    private readonly bool _gone;
    private readonly ExitWaitHandle? _wait;

    private SystemProcessWatch(uint processId, bool gone, ExitWaitHandle? wait)
    {
        ProcessId = processId;
        _gone = gone;
        _wait = wait;
    }

    public uint ProcessId { get; }

    public static SystemProcessWatch Open(uint processId, ILogger logger)
    {
        var handle = OpenProcess(Synchronize | ProcessQueryLimitedInformation, inheritHandle: false, processId);
        if (handle != 0)
        {
            return new SystemProcessWatch(processId, gone: false, new ExitWaitHandle(handle));
        }

        // Valid right after the call because the import sets SetLastError = true.
        var error = Marshal.GetLastPInvokeError();
        if (error == ErrorInvalidParameter)
        {
            return new SystemProcessWatch(processId, gone: true, null);
        }

        CaptureAttempt.TryLog(() => LogWatchUnavailable(logger, processId, error));
        return new SystemProcessWatch(processId, gone: false, null);
    }

    public bool HasExited
    {
        get
        {
            if (_gone)
            {
                return true;
            }

            try
            {
                // A zero timeout makes WaitOne a non-blocking check; with no handle the process
                // counts as running.
                return _wait?.WaitOne(0) == true;
            }
            catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        if (_gone)
        {
            return;
        }

        if (_wait is null)
        {
            // With no handle, exit can't be seen, so this waits only for cancellation, which then
            // throws.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Asynchronous continuations keep the awaiting code from running inline on the thread-pool
        // wait callback.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ThreadPool.RegisterWaitForSingleObject(
            _wait,
            static (state, _) => ((TaskCompletionSource)state!).TrySetResult(),
            exited,
            Timeout.Infinite,
            executeOnlyOnce: true);

        try
        {
            using (cancellationToken.Register(static state => ((TaskCompletionSource)state!).TrySetCanceled(), exited))
            {
                await exited.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs after completion or cancellation, so the wait never stays registered on the
            // handle.
            registration.Unregister(waitObject: null);
        }
    }

    public void Dispose() => _wait?.Dispose();

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial IntPtr OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Процесс PID {ProcessId}: дескриптор для наблюдения не открыт (код Win32 {Error}), завершение процесса не будет замечено")]
    private static partial void LogWatchUnavailable(ILogger logger, uint processId, int error);

    private sealed class ExitWaitHandle : WaitHandle
    {
        public ExitWaitHandle(IntPtr processHandle)
        {
            // The wait handle owns the process handle, so Dispose closes it.
            SafeWaitHandle = new SafeWaitHandle(processHandle, ownsHandle: true);
        }
    }
}
