/*
 * Stops a worker process on request. Cancellation writes a cancel line to its stdin and starts a
 * one-shot timer; if the process is still running when the timer fires, it is killed with its
 * whole process tree. ReadUntilExitAsync owns the read loop and marks the stopper done on return,
 * so a late timer or cancel no longer acts. A lock guards the timer and the done and killed flags
 * shared by the timer callback, the cancel callback and the reader.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Остановка рабочего процесса по отмене: строка <c>cancel</c> в stdin, а не вышел за отведённое время —
/// процесс снимается вместе с деревом.
/// </summary>
internal sealed class WorkerStopper : IDisposable
{
    private const string CancelCommand = "cancel";

    private readonly Process _process;
    private readonly TimeSpan _grace;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private ITimer? _timer;
    private bool _done;
    private bool _killed;

    public WorkerStopper(Process process, TimeSpan grace, TimeProvider timeProvider, ILogger logger)
    {
        _process = process;
        _grace = grace;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Процесс снят принудительно.</summary>
    public bool Killed
    {
        get
        {
            lock (_gate)
            {
                return _killed;
            }
        }
    }

    /// <summary>Просит процесс остановиться и заводит срок, после которого он снимается.</summary>
    public void RequestCancel()
    {
        lock (_gate)
        {
            // After exit, or once a cancel is already pending, further requests are ignored, so
            // the command is sent at most once.
            if (_done || _timer != null)
            {
                return;
            }

            // Created under the lock before writing, so Dispose cannot miss a timer that is about
            // to exist.
            _timer = _timeProvider.CreateTimer(_ => Kill(), null, _grace, Timeout.InfiniteTimeSpan);
        }

        // The write runs outside the lock; a closed or disposed input stream, e.g. after the
        // process exited, is only logged.
        try
        {
            _process.StandardInput.WriteLine(CancelCommand);
            _process.StandardInput.Flush();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogInformation("Команда отмены исполнителю не передана ({ErrorType})", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Читает строки протокола из stdout до выхода процесса и отдаёт разобранные сообщения в <paramref name="handle"/>;
    /// строка не из протокола пропускается с предупреждением. После выхода срок снятия снимается (<see cref="Dispose"/>).
    /// </summary>
    public async Task ReadUntilExitAsync<TMessage>(Func<string, TMessage?> parse, Action<TMessage> handle, string workerName)
        where TMessage : class
    {
        try
        {
            string? line;
            // Reading is not tied to any token; it ends only when the worker closes stdout.
            while ((line = await _process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) != null)
            {
                TMessage? message;
                try
                {
                    message = parse(line);
                }
                catch (NotSupportedException exception)
                {
                    _logger.LogWarning("Строка исполнителя {Worker} пропущена: {Reason}", workerName, exception.Message);
                    continue;
                }

                if (message == null)
                {
                    _logger.LogWarning("Строка исполнителя {Worker} не из протокола ({Length} знаков)", workerName, line.Length);
                    continue;
                }

                handle(message);
            }

            // End of output can come before the actual exit, so this wait makes ExitCode available
            // to the caller.
            await _process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            Dispose();
        }
    }

    private void Kill()
    {
        lock (_gate)
        {
            if (_done)
            {
                return;
            }

            // Set before the kill attempt, so Killed reads true even if the kill then fails.
            _killed = true;
        }

        try
        {
            _logger.LogWarning("Исполнитель не вышел после отмены за {Grace}: процесс снимается", _grace);
            _process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            _logger.LogInformation("Исполнитель не снят ({ErrorType})", exception.GetType().Name);
        }
    }

    /// <summary>Процесс вышел: срок снятия больше не нужен.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _done = true;
            // Disposing the timer here, under the same lock that Kill checks, keeps a timer that
            // already fired from killing an exited process.
            _timer?.Dispose();
        }
    }
}
