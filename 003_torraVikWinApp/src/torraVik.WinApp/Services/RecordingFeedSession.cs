using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Recording;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>
/// Одна запись, показанная в окне. Код не трогает UI и не открывает сам запись:
/// он подключается к готовым объектам — каналу уведомлений и состоянию окна. Так
/// потоки уведомлений можно проверить без окна и без микрофона, а ошибка ленты
/// не останавливает саму запись.
/// </summary>
public sealed class RecordingFeedSession
{
    // чтение из хранилища — делегат, чтобы код жил без класса измерений, на котором его не собрать
    private readonly Func<CancellationToken, Task<StoredSession>> _reread;
    private readonly global::Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>
    /// Continuations run asynchronously so code awaiting Drained does not run inline inside the
    /// loop's finally block, before the last Updated is raised.
    /// </summary>
    private readonly TaskCompletionSource _drained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _started;
    /// <summary>
    /// An int rather than a bool because Interlocked.Exchange needs one; 0 means unclaimed and 1
    /// means claimed.
    /// </summary>
    private int _latencyLogged;

    public RecordingFeedSession(
        RecordingScreenState state,
        Func<CancellationToken, Task<StoredSession>> reread,
        global::Microsoft.Extensions.Logging.ILogger logger)
    {
        _reread = reread;
        _logger = logger;
        State = state;
    }

    public RecordingScreenState State { get; }

    /// <summary>Изменения ленты. Порядок вызова — порядок получения уведомлений.</summary>
    public event Action<IReadOnlyList<FeedChange>>? FeedChanged;

    /// <summary>Лента или состояние записи изменились.</summary>
    public event Action? Updated;

    public bool IsStarted => _started;

    /// <summary>Завершается, когда закрыт канал уведомлений и все уже разобраны.</summary>
    public Task Drained => _drained.Task;

    /// <summary>Цикл закончился: канал закрыт или сеанс отменён.</summary>
    public bool Completed { get; private set; }

    /// <summary>Право записать задержку первой реплики в журнал: true только при первом вызове.</summary>
    public bool TryClaimLatencyLog()
    {
        // The swap is atomic, so exactly one caller sees the old 0, even across threads.
        return Interlocked.Exchange(ref _latencyLogged, 1) == 0;
    }

    /// <summary>
    /// Подключается к каналу уведомлений и разбирает их в фоне; повторный
    /// вызов ничего не делает.
    /// </summary>
    public void Start(RecordingEventChannel events, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(events);
        // A second call returns here, so only one loop reads the channel.
        if (_started) return;
        _started = true;
        // Not awaited. RunAsync handles its own errors, and callers learn it has ended through
        // Drained and Completed.
        _ = RunAsync(events, cancellationToken);
    }

    /// <summary>
    /// Снимает последние уровни каналов записи и добавляет их в график
    /// на текущей отметке времени.
    /// </summary>
    public void PollLevels(CallRecording? recording)
    {
        // Points are plotted only once elapsed time is positive.
        if (recording == null || State.Elapsed <= TimeSpan.Zero)
        {
            return;
        }

        var metrics = recording.GetMetrics();
        // A channel missing from the metrics is plotted at -120.
        var loopback = -120.0;
        var microphone = -120.0;
        foreach (var channel in metrics.Channels)
        {
            if (channel.Channel == AudioChannelKind.Loopback)
            {
                loopback = channel.LastRmsDbfs;
            }
            else
            {
                // Any channel other than loopback counts as the microphone; with several, the last
                // one in the list wins.
                microphone = channel.LastRmsDbfs;
            }
        }

        State.Levels.Add(State.Elapsed, loopback, microphone);
    }

    // internal — чтобы цикл можно было проверить без окна.
    internal async Task RunAsync(RecordingEventChannel events, CancellationToken cancellationToken)
    {
        // Dropped count already handled. Only the difference from events.Dropped triggers a
        // resync.
        var seenDropped = 0L;
        var reader = events.Reader;
        try
        {
            while (await reader.WaitToReadAsync(cancellationToken))
            {
                var changed = false;
                // Everything already buffered is applied first, so a batch raises one Updated, not
                // one per notice.
                while (reader.TryRead(out var notice))
                {
                    ApplyNotice(notice);
                    changed = true;
                }

                // Example: seen 3, now 7. The resync reports 4 lost and seen becomes 7; if the
                // resync fails, seen goes back to 3.
                var dropped = events.Dropped;
                if (dropped != seenDropped)
                {
                    var previous = seenDropped;
                    seenDropped = dropped;
                    if (!await TryResyncAsync(dropped - previous, cancellationToken))
                    {
                        // Не вышло перечитать — считаем беду не закрытой и
                        // попробуем на следующем уведомлении.
                        seenDropped = previous;
                    }

                    // Updated is raised even after a failed resync.
                    changed = true;
                }

                if (changed) Raise(Updated);
            }
        }
        catch (OperationCanceledException)
        {
            // завершение записи — штатное.
        }
        catch (Exception error)
        {
            _logger.LogError("Окно записи: чтение уведомлений прервано ({ErrorType})",
                error.GetType().Name);
        }
        finally
        {
            // Completed is set before Drained and the final Updated, so both see it as true.
            Completed = true;
            _drained.TrySetResult();
            Raise(Updated);
        }
    }

    // Одно неприменимое уведомление не роняет весь цикл.
    private void ApplyNotice(RecordingNotice notice)
    {
        try
        {
            var changes = State.Apply(notice);
            // Empty change lists are not forwarded to FeedChanged.
            if (changes.Count > 0) FeedChanged?.Invoke(changes);
        }
        catch (Exception error)
        {
            _logger.LogError("Окно записи: уведомление не применено ({ErrorType})", error.GetType().Name);
        }
    }

    private async Task<bool> TryResyncAsync(long lost, CancellationToken cancellationToken)
    {
        try
        {
            await ResyncAsync(lost, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation ends the loop quietly through RunAsync instead of being
            // logged as a failed reread.
            throw;
        }
        catch (Exception error)
        {
            _logger.LogError("Окно записи: лента не перечитана ({ErrorType})", error.GetType().Name);
            return false;
        }
    }

    // Обработчик события — чужой код; его исключение не должно останавливать цикл.
    private void Raise(Action? handler)
    {
        try
        {
            handler?.Invoke();
        }
        catch (Exception error)
        {
            _logger.LogError("Окно записи: обработчик обновления завершился с ошибкой ({ErrorType})",
                error.GetType().Name);
        }
    }

    private async Task ResyncAsync(long lost, CancellationToken cancellationToken)
    {
        var stored = await _reread(cancellationToken);
        // Null counts as success: the feed is left as it is and the lost notices are treated as
        // handled.
        if (stored == null) return;

        var changes = State.Reset(stored.Utterances, stored.Speakers);
        _logger.LogInformation(
            "Лента перечитана из хранилища: потеряно уведомлений {Lost}, реплик {Utterances}",
            lost, stored.Utterances.Count);
        // Reset yields one change, passed on as a one-item list.
        FeedChanged?.Invoke([changes]);
    }
}
