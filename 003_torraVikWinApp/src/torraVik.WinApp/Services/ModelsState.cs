using torraVik.Core.Models;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Состояние готовности моделей распознавания АКТИВНОГО корня <see cref="Root"/>.
/// Пишет только проверка <see cref="ModelVerifier"/>, читает вкладка «Запись»; единственная точка
/// <see cref="StatusChanged"/>.
/// </summary>
public sealed class ModelsState
{
    /// <param name="modelsRoot">Полный путь корня моделей активного профиля.</param>
    public delegate Task<ModelVerificationReport> Verify(string modelsRoot, CancellationToken cancellationToken);

    private readonly Verify _verify;
    private readonly UiPoster _post;
    private readonly ILogger<ModelsState> _logger;
    private volatile ModelsStatus _status = ModelsStatus.Unknown;
    private ModelVerificationReport? _report;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ModelsState(
        ModelsRootResolution root, UiPoster post, ILogger<ModelsState> logger, Verify? verify = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        Root = root;
        _post = post;
        _logger = logger;
        _verify = verify ?? DefaultVerify;
    }

    public ModelsStatus Status => _status;

    public ModelsRootResolution Root { get; }

    /// <summary>Отчёт последней проверки; до первой проверки — <c>null</c>.</summary>
    public ModelVerificationReport? Report => Volatile.Read(ref _report);

    /// <summary>Возникает на переходах <see cref="ModelsStatus"/> с диспетчера.</summary>
    public event Action<ModelsStatus>? StatusChanged;

    public Task CheckAsync(CancellationToken cancellationToken = default) => RunAsync(cancellationToken);

    public Task RecheckAsync(CancellationToken cancellationToken = default) => RunAsync(cancellationToken);

    /// <summary>
    /// Проверка «сейчас» без захвата очереди проверок; результат публикуется в состояние.
    /// Тот же <see cref="_verify"/>, что у состояния.
    /// </summary>
    internal async Task<ModelVerificationReport> VerifyNowAsync(CancellationToken cancellationToken)
    {
        // This does not take the gate, so it can overlap a running RunAsync. Whichever Publish
        // runs last sets the final status and report.
        var report = await _verify(Root.Path, cancellationToken).ConfigureAwait(false);
        Publish(report);
        return report;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // WaitAsync sits outside the try, so a wait cancelled before the gate is acquired throws
        // without calling Release. The gate makes CheckAsync and RecheckAsync run one at a time.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The first check moves Unknown straight to Ready or Missing, with no Checking step.
            // Later checks show Checking while they run.
            if (Status != ModelsStatus.Unknown)
            {
                _status = ModelsStatus.Checking;
                _post(() => StatusChanged?.Invoke(ModelsStatus.Checking));
            }
            var report = await _verify(Root.Path, cancellationToken).ConfigureAwait(false);
            Publish(report);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Publish(ModelVerificationReport report)
    {
        var status = report.IsOk ? ModelsStatus.Ready : ModelsStatus.Missing;
        // The report is written before the status, so a reader that sees the new status also finds
        // this report.
        Volatile.Write(ref _report, report);
        _status = status;
        _logger.LogInformation(
            "Модели: {Status}, проверка {DurationMs} мс", status, (long)report.Duration.TotalMilliseconds);
        // The handler gets the local status of this publication, even if _status changes before
        // the dispatcher runs it.
        _post(() => StatusChanged?.Invoke(status));
    }

    /// <summary>Продуктивный <see cref="Verify"/>: <see cref="ModelVerifier"/> по моделям, нужным для распознавания.</summary>
    private static Task<ModelVerificationReport> DefaultVerify(string root, CancellationToken cancellationToken) =>
        new ModelVerifier().VerifyAsync(root, ModelCatalog.RequiredForTranscription, cancellationToken);
}
