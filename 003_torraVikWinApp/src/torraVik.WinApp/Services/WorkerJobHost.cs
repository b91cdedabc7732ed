/*
 * Gives the desktop app one shared kill-on-close Job Object and a worker launcher bound to it,
 * created lazily on first use. WorkerJobHost builds the job and launcher under a lock and disposes
 * the job on Dispose. SystemWorkerRunner then builds and caches a DiarizationWorkerClient from the
 * host's launcher on its first run. A runner disposes the host only when it built that host
 * itself.
 */
using torraVik.Core.Diarization.Worker;
using torraVik.Windows.Processes;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Owns the desktop app's one kill-on-close Job Object and launcher.</summary>
public sealed class WorkerJobHost : IDisposable
{
    /// <summary>
    /// Factories are injected so the internal constructor can replace job and launcher creation,
    /// while production uses KillOnCloseJob.Create.
    /// </summary>
    private readonly Func<KillOnCloseJob> _createJob;
    private readonly Func<KillOnCloseJob, IWorkerProcessLauncher> _createLauncher;
    private readonly object _gate = new object();
    /// <summary>
    /// _job and _launcher are only assigned together under _gate, so a non-null _job means a
    /// launcher exists as well.
    /// </summary>
    private KillOnCloseJob? _job;
    private IWorkerProcessLauncher? _launcher;
    /// <summary>
    /// Never reset once set, so every Launcher access after Dispose throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>Initializes the production Windows Job Object host.</summary>
    public WorkerJobHost(ILoggerFactory loggerFactory, string? executablePath = null)
        : this(
            KillOnCloseJob.Create,
            job => new JobObjectWorkerLauncher(
                job,
                loggerFactory.CreateLogger<JobObjectWorkerLauncher>(),
                executablePath))
    {
    }

    internal WorkerJobHost(
        Func<KillOnCloseJob> createJob,
        Func<KillOnCloseJob, IWorkerProcessLauncher> createLauncher)
    {
        ArgumentNullException.ThrowIfNull(createJob);
        ArgumentNullException.ThrowIfNull(createLauncher);
        _createJob = createJob;
        _createLauncher = createLauncher;
    }

    /// <summary>Whether the shared job has been created.</summary>
    public bool JobCreated
    {
        get
        {
            lock (_gate)
            {
                return _job is not null;
            }
        }
    }

    /// <summary>The lazily created launcher that starts workers inside the shared job.</summary>
    public IWorkerProcessLauncher Launcher
    {
        get
        {
            // The lock makes concurrent first callers create a single job, and later callers get
            // the cached launcher.
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_launcher is null)
                {
                    // The job is stored only after the launcher factory succeeds, so a throwing
                    // factory leaves both fields null and the next access tries again.
                    KillOnCloseJob job = _createJob();
                    try
                    {
                        _launcher = _createLauncher(job);
                        _job = job;
                    }
                    catch
                    {
                        // Disposing here closes the job that would otherwise be left open with no
                        // field referencing it.
                        job.Dispose();
                        throw;
                    }
                }

                return _launcher;
            }
        }
    }

    /// <summary>Disposes the shared job. Already-running worker trees are killed by handle close.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Set even when no job was ever created, so Launcher throws from now on; a second
            // Dispose finds _job null and does nothing more.
            _disposed = true;
            _job?.Dispose();
            _job = null;
            _launcher = null;
        }
    }
}

/// <summary>Runner that executes diarization workers through a shared job host.</summary>
public sealed class SystemWorkerRunner : IDiarizationWorkerRunner, IDisposable
{
    private readonly WorkerJobHost _host;
    /// <summary>
    /// True only for constructors that create their own host; a caller-owned host is left for the
    /// caller to dispose.
    /// </summary>
    private readonly bool _ownsHost;
    private readonly ILoggerFactory _loggerFactory;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new object();
    private DiarizationWorkerClient? _client;

    /// <summary>Initializes the runner with a caller-owned job host.</summary>
    public SystemWorkerRunner(WorkerJobHost host, ILoggerFactory loggerFactory, TimeProvider timeProvider)
        : this(host, ownsHost: false, loggerFactory, timeProvider)
    {
    }

    /// <summary>Initializes the production runner and its own job host.</summary>
    public SystemWorkerRunner(ILoggerFactory loggerFactory, TimeProvider timeProvider, string? executablePath = null)
        : this(new WorkerJobHost(loggerFactory, executablePath), ownsHost: true, loggerFactory, timeProvider)
    {
    }

    internal SystemWorkerRunner(
        ILoggerFactory loggerFactory,
        TimeProvider timeProvider,
        Func<KillOnCloseJob> createJob,
        Func<KillOnCloseJob, IWorkerProcessLauncher> createLauncher)
        : this(new WorkerJobHost(createJob, createLauncher), ownsHost: true, loggerFactory, timeProvider)
    {
    }

    private SystemWorkerRunner(
        WorkerJobHost host,
        bool ownsHost,
        ILoggerFactory loggerFactory,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _host = host;
        _ownsHost = ownsHost;
        _loggerFactory = loggerFactory;
        _timeProvider = timeProvider;
    }

    /// <summary>Whether this runner's job has been created.</summary>
    public bool JobCreated => _host.JobCreated;

    /// <inheritdoc />
    public Task<DiarizationWorkerOutcome> RunAsync(
        DiarizationWorkerRequest request,
        IProgress<DiarizationWorkerMessage>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The job and client are created on the first run rather than at construction, so
        // JobCreated stays false until then.
        return Client().RunAsync(request, progress, cancellationToken);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_ownsHost)
        {
            _host.Dispose();
        }

        // After the client is cleared, a later RunAsync builds a new one: with an owned host, the
        // host's Launcher then throws ObjectDisposedException, but with a caller-owned host the
        // run proceeds as long as that host is alive.
        lock (_gate)
        {
            _client = null;
        }
    }

    private DiarizationWorkerClient Client()
    {
        lock (_gate)
        {
            // ??= under the lock keeps one client per runner until Dispose clears it.
            _client ??= new DiarizationWorkerClient(_host.Launcher, _loggerFactory, _timeProvider);
            return _client;
        }
    }
}
