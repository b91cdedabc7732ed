using Microsoft.Extensions.Logging;
using torraVik.Core.Settings;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>Что сообщает мастер после записи последнего шага: предупреждение о сохранении, если было.</summary>
public sealed record FirstRunCompletion(string? SaveWarning);

/// <summary>Один запуск мастера: фиксация шагов в settings.json и завершение; навигацией владеет вызывающий код.</summary>
public sealed class FirstRunSession(
    SettingsService settings,
    TimeProvider timeProvider,
    ILogger<FirstRunSession> logger)
{
    /// <summary>
    /// Captured at construction, so the completion log measures time from session creation through
    /// every step.
    /// </summary>
    private readonly long _startedAt = timeProvider.GetTimestamp();

    /// <summary>Какой экран открывается и при каком состоянии настроек и моделей принято это решение.</summary>
    public void LogGate(StartupScreen decision, AppSettings current, ModelsStatus models, string eulaVersion) =>
        logger.LogInformation(
            "Первый запуск: {Decision} (мастер завершён: {Completed}, модели: {Models}, EULA: {Eula})",
            decision, current.FirstRun.Completed, models,
            string.Equals(current.License.AcceptedEula, eulaVersion, StringComparison.Ordinal) ? "принята" : "не принята");

    public void LogStep(FirstRunStep step, FirstRunMode mode) =>
        logger.LogInformation("Мастер: шаг {Step}, режим {Mode}", step, mode);

    public Task SaveDevicesAsync(string microphoneSelector, string speakerSelector, CancellationToken cancellationToken = default)
    {
        // Пустой выбор означал бы отказ от устройства; это делается только явным «Без записи» и в мастере не доступно.
        ArgumentException.ThrowIfNullOrWhiteSpace(microphoneSelector);
        ArgumentException.ThrowIfNullOrWhiteSpace(speakerSelector);
        return settings.UpdateAsync(
            current => current with
            {
                Recording = current.Recording with { Microphone = microphoneSelector, Speaker = speakerSelector },
            },
            cancellationToken);
    }

    public async Task AcceptLicenseAsync(UsageType usage, CancellationToken cancellationToken = default)
    {
        // Written as AcceptedEula; LogGate reports acceptance only on an exact match with the
        // version it is given.
        var version = "2026.10-beta1";
        await settings.UpdateAsync(
            current => current with { License = current.License with { Usage = usage, AcceptedEula = version } },
            cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Лицензия: EULA {Version} принята", version);
    }

    /// <summary>Готово: состояние мастера, рекомендация напоминаний и подстановка имени «Я» записываются одной фиксацией.</summary>
    public async Task<FirstRunCompletion> CompleteAsync(
        bool reminder, string meName, System.Globalization.CultureInfo? culture = null, CancellationToken cancellationToken = default)
    {
        // Validated once against the current snapshot; the update then reapplies Complete to the
        // settings current at commit time, so concurrent changes are not overwritten by this
        // snapshot.
        var validated = ReadyStepContent.Complete(settings.Current, reminder, meName);
        await settings.UpdateAsync(
            current => ReadyStepContent.Complete(current, reminder, validated.Recording.MeName),
            cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Мастер завершён за {ElapsedS} с", (long)timeProvider.GetElapsedTime(_startedAt).TotalSeconds);
        // Built after the update, so the warning reflects the outcome of this save.
        return new FirstRunCompletion(ReadyStepContent.SaveWarning(settings.LoadStatus, settings.LastSaveFailed, culture));
    }
}
