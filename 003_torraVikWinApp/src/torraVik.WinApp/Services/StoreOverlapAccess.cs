/*
 * Adapts the app's session store to the overlap scheduler and runs overlap jobs through one shared
 * worker client. Each StoreOverlapAccess method reads the store that is current at call time. When
 * no store is open, or the store throws SessionStoreException or InvalidOperationException, the
 * method returns a neutral result (null, an empty list, false or nothing) instead of passing the
 * failure on. ReadSessionAsync flattens a stored session into snapshot records that hold only ids,
 * states, attempt counts and durations. SystemOverlapWorkerRunner creates its OverlapWorkerClient
 * on the first request and reuses it afterwards.
 */
using torraVik.Core.Overlaps;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Снимок момента, достаточный для планирования без чтения аудиопотоком.</summary>
internal sealed record OverlapMomentSnapshot(
    long Id,
    OverlapMomentState State,
    int AutoAttempts,
    bool Orphan,
    TimeSpan MainDuration);

/// <summary>Снимок накладок сессии для планировщика.</summary>
internal sealed record OverlapSessionSnapshot(
    bool AudioUsable,
    IReadOnlyList<OverlapMomentSnapshot> Moments,
    DateTimeOffset? DetectedAt = null);

/// <summary>Чтение и запись данных накладок без сохранения хранилища «наверху».</summary>
internal sealed class StoreOverlapAccess : IOverlapStoreAccess
{
    /// <summary>
    /// The host is kept rather than a store, so a store that is opened or closed after construction
    /// is picked up on the next call.
    /// </summary>
    private AppStoreHost _store;

    public StoreOverlapAccess(AppStoreHost store)
    {
        _store = store;
    }

    /// <inheritdoc />
    public async Task<OverlapSessionSnapshot> ReadSessionAsync(long sessionId, CancellationToken cancellationToken)
    {
        SessionStore? store = _store.Store;
        if (store is null)
        {
            // No open store and an unknown session both give the caller null.
            return null!;
        }

        try
        {
            StoredSession session = await store.GetSessionAsync(sessionId, false, cancellationToken).ConfigureAwait(false);
            if (session is null)
            {
                return null!;
            }

            // Audio counts as listenable only if it was stored and not deleted, and at least one
            // loopback file exists and is complete. Microphone files alone do not qualify.
            bool listenable = session.AudioMode != SessionAudioMode.NotStored
                && session.AudioDeletedAt is null
                && session.Audio.Any(static file =>
                    file.Channel == torraVik.Core.Audio.AudioChannelKind.Loopback
                    && file.Exists
                    && file.State == StoredAudioState.Complete);

            // Maps each utterance sequence number to its length; for example, a start of 2 s and
            // an end of 5.5 s gives 3.5 s. Sequence numbers must be unique, because a duplicate
            // makes ToDictionary throw.
            var duration = session.Utterances.ToDictionary(item => item.Sequence, item => item.End - item.Start);
            // A session without overlap data gives an empty list and a null DetectedAt. A moment
            // whose sequence has no utterance gets TimeSpan.Zero as its duration.
            IReadOnlyList<OverlapMomentSnapshot> moments = session.Overlaps is null
                ? []
                : [.. session.Overlaps.Moments.Select(moment => new OverlapMomentSnapshot(
                    moment.Id,
                    moment.State,
                    moment.AutoAttempts,
                    moment.Orphan,
                    duration.GetValueOrDefault(moment.Sequence)))];

            return new OverlapSessionSnapshot(listenable, moments, session.Overlaps?.DetectedAt);
        }
        catch (Exception exception) when (exception is SessionStoreException or InvalidOperationException)
        {
            return null!;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OverlapAutoWork>> ListAutoWorkAsync(CancellationToken cancellationToken)
    {
        SessionStore? store = _store.Store;
        if (store is null)
        {
            return Array.Empty<OverlapAutoWork>();
        }

        try
        {
            return await store.ListOverlapAutoWorkAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SessionStoreException or InvalidOperationException)
        {
            return Array.Empty<OverlapAutoWork>();
        }
    }

    /// <inheritdoc />
    public async Task SetAutoPendingAsync(long sessionId, bool pending, CancellationToken cancellationToken)
    {
        SessionStore? store = _store.Store;
        if (store is null)
        {
            return;
        }

        try
        {
            // Failures are swallowed, so the caller cannot tell whether the pending flag was
            // stored.
            await store.SetOverlapAutoPendingAsync(sessionId, pending, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SessionStoreException or InvalidOperationException)
        {
        }
    }

    /// <inheritdoc />
    public async Task<bool> RecordAutoAttemptAsync(long sessionId, long momentId, CancellationToken cancellationToken)
    {
        SessionStore? store = _store.Store;
        if (store is null)
        {
            return false;
        }

        try
        {
            await store.RecordOverlapAutoAttemptAsync(sessionId, momentId, cancellationToken).ConfigureAwait(false);
            // True only once the store call has completed without throwing.
            return true;
        }
        catch (Exception exception) when (exception is SessionStoreException or InvalidOperationException)
        {
            // Сбой записи хода не обрывает авто-распознавание.
            return false;
        }
    }
}

/// <summary>Отдельный процесс обработки накладки на Windows.</summary>
public sealed class SystemOverlapWorkerRunner : IOverlapWorkerRunner
{
    private WorkerJobHost _host;
    private ILoggerFactory _loggerFactory;
    private TimeProvider _timeProvider;
    private readonly object _gate = new();
    private OverlapWorkerClient? _client;

    public SystemOverlapWorkerRunner(WorkerJobHost host, ILoggerFactory loggerFactory, TimeProvider timeProvider)
    {
        _host = host;
        _loggerFactory = loggerFactory;
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public Task<OverlapWorkerOutcome> RunAsync(
        OverlapWorkerRequest request,
        IProgress<OverlapWorkerMessage> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        OverlapWorkerClient worker;
        lock (_gate)
        {
            // The lock makes concurrent first calls share a single client. It covers creation
            // only, so RunAsync calls for different requests can run on the client at the same
            // time.
            worker = _client ??= new OverlapWorkerClient(_host.Launcher, _loggerFactory, _timeProvider);
        }

        return worker.RunAsync(request, progress, cancellationToken);
    }
}
