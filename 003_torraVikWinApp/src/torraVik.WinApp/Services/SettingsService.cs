using torraVik.Core.Settings;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Сервис настроек с оверлеев А1: метод <see cref="UpdateAsync"/> без блокировки UI-потока,
/// лениво — только при первом чтении. Файл настроек — в SQLite;
/// при неудачном сохранении настройки остаются в памяти, пользователь получает сообщение.
/// </summary>
public sealed class SettingsService
{
    private readonly AppSettingsFile _file;
    private readonly IThemeApplier _theme;
    private readonly UiPoster _post;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// The gate serializes loading, updating and flushing, so saves never interleave and an update
    /// never starts from a half-loaded state. SemaphoreSlim is not reentrant, so nothing run under
    /// it may call back into this service.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private AppSettings _current = new();
    private bool _resetNoticePending;
    private bool _lastSaveFailed;
    private AppSettingsLoadResult? _preloaded;

    /// <summary>
    /// Создаёт сервис. <paramref name="preloaded"/> — уже прочитанный на старте результат
    /// (авторизация читает лицензию в том же окне запуска): тогда первый же вызов
    /// <see cref="LoadAsync"/> берёт его, без второго открытия файла.
    /// </summary>
    public SettingsService(
        AppSettingsFile file,
        IThemeApplier theme,
        UiPoster post,
        ILogger<SettingsService> logger,
        AppSettingsLoadResult? preloaded = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);

        _file = file;
        _theme = theme;
        _post = post;
        _logger = logger;
        _preloaded = preloaded;
    }

    /// <summary>Текущие настройки (последнее применённое состояние).</summary>
    public AppSettings Current => Volatile.Read(ref _current);

    /// <summary>Состояние последней попытки чтения настроек.</summary>
    public AppSettingsLoadStatus LoadStatus { get; private set; } = AppSettingsLoadStatus.Loaded;

    /// <summary>Текст проблемы чтения для журнала; <c>null</c> — проблемы не было.</summary>
    public string? LoadProblem { get; private set; }

    /// <summary>Не удалось ли записать последнее изменение на диск (<c>true</c> — действует до выхода).</summary>
    public bool LastSaveFailed => Volatile.Read(ref _lastSaveFailed);

    /// <summary>Событие об изменении настроек (в UI-потоке).</summary>
    public event Action<AppSettings>? Changed;

    /// <summary>
    /// Чтение настроек: вызывается при первом открытии главного окна и окна настроек, не до
    /// отображения окна.
    /// </summary>
    /// <param name="cancellationToken">Отмена.</param>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A preloaded result is used once. Clearing it makes any later LoadAsync read the file
            // again.
            var result = _preloaded ?? await _file.LoadAsync(cancellationToken).ConfigureAwait(false);
            _preloaded = null;
            Volatile.Write(ref _current, result.Settings);
            LoadStatus = result.Status;
            LoadProblem = result.Problem;
            // Only an incompatible format sets the notice. Any other status clears a notice that
            // has not been taken yet.
            _resetNoticePending = result.Status == AppSettingsLoadStatus.IncompatibleFormat;

            _logger.LogInformation("Настройки: файл прочитан, состояние {Status}", result.Status);
        }
        finally
        {
            _gate.Release();
        }

        // Publish runs after the gate is released and reads Current. An UpdateAsync that took the
        // gate in between may already have replaced the loaded value.
        Publish(Current);
    }

    /// <summary>
    /// Если была сброшена несовместимая схема — возвращает <c>true</c> один раз.
    /// </summary>
    public bool TakeResetNotice() => Interlocked.Exchange(ref _resetNoticePending, false);

    /// <summary>
    /// Обновляет настройки: немедленное применение и фоновое сохранение.
    /// Ошибка записи не меняет настройку в памяти и не блокирует UI.
    /// </summary>
    /// <param name="update">Чистая функция перехода от текущих настроек к новым.</param>
    /// <param name="cancellationToken">Отмена.</param>
    public async Task UpdateAsync(Func<AppSettings, AppSettings> update, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        AppSettings updated;

        try
        {
            var before = Current;
            // If update throws, _current stays unchanged, the exception reaches the caller and the
            // finally block still releases the gate.
            updated = update(before);
            // Memory is written before saving, so a failed save still leaves the new value in
            // force.
            Volatile.Write(ref _current, updated);

            foreach (var field in ChangedFields(before, updated))
            {
                _logger.LogInformation("Настройки: изменено поле {Field}", field);
            }

            // Publishing before the save lets the UI apply the change without waiting for the
            // disk. The returned task still completes only after the save.
            Publish(updated);

            try
            {
                // Cancellation is not caught. It propagates with the new value kept in memory and
                // _lastSaveFailed unchanged.
                await _file.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
                // A success clears the flag, so it reflects only the most recent attempt.
                Volatile.Write(ref _lastSaveFailed, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Volatile.Write(ref _lastSaveFailed, true);
                _logger.LogWarning(
                    "Настройки не сохранены ({ErrorType}): новое значение действует до выхода",
                    ex.GetType().Name);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Дожимает текущие настройки в файл (выход из приложения): ошибка записи не
    /// сбрасывает значения в памяти, обычный путь успешного сохранения настроек не меняется.
    /// </summary>
    /// <param name="cancellationToken">Отмена.</param>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // FlushAsync never touches _lastSaveFailed.
            await _file.SaveAsync(Current, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogWarning(
                "Настройки при выходе не сохранены ({ErrorType})", ex.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Пути изменённых полей настроек между двумя состояниями (в журнал только путь поля,
    /// не значение — значения могут содержать пути и домены). Должна обновляться при добавлении
    /// поля в <see cref="AppSettings"/>: набор полей сверяется проверочным средством.
    /// </summary>
    /// <param name="before">Состояние до изменения.</param>
    /// <param name="after">Состояние после изменения.</param>
    /// <returns>Пути изменённых полей; пустой при идентичных состояниях.</returns>
    internal static IEnumerable<string> ChangedFields(AppSettings before, AppSettings after)
    {
        // The iterator is lazy and runs inside the caller's foreach. Changing only the theme
        // yields the single path "appearance.theme".
        if (before.Recording.Microphone != after.Recording.Microphone)
        {
            yield return "recording.microphone";
        }

        if (before.Recording.Speaker != after.Recording.Speaker)
        {
            yield return "recording.speaker";
        }

        if (before.Recording.MeName != after.Recording.MeName)
        {
            yield return "recording.meName";
        }

        if (before.Recording.ConsentConfirmed != after.Recording.ConsentConfirmed)
        {
            yield return "recording.consentConfirmed";
        }

        if (before.Recording.ConsentReminder != after.Recording.ConsentReminder)
        {
            yield return "recording.consentReminder";
        }

        if (before.Recording.MultipleMicSpeakers != after.Recording.MultipleMicSpeakers)
        {
            yield return "recording.multipleMicSpeakers";
        }

        if (before.Appearance.Theme != after.Appearance.Theme)
        {
            yield return "appearance.theme";
        }

        if (before.Appearance.Language != after.Appearance.Language)
        {
            yield return "appearance.language";
        }

        if (before.Windows.RecordingView != after.Windows.RecordingView)
        {
            yield return "windows.recordingView";
        }

        if (before.FirstRun.Completed != after.FirstRun.Completed)
        {
            yield return "firstRun.completed";
        }

        if (before.License.Usage != after.License.Usage)
        {
            yield return "license.usage";
        }

        if (before.License.AcceptedEula != after.License.AcceptedEula)
        {
            yield return "license.acceptedEula";
        }

        if (before.Overlaps.AutoProcess != after.Overlaps.AutoProcess)
        {
            yield return "overlaps.autoProcess";
        }
    }

    private void Publish(AppSettings settings)
    {
        try
        {
            // The constructor does not check _theme for null. When it is null, no theme is
            // applied.
            _theme?.Apply(settings.Appearance.Theme);
        }
        catch (InvalidOperationException)
        {
            // вне UI-потока ресурсы недоступны — тема применится при следующем Apply из UI
        }

        // Handlers receive the captured value, even if Current has changed by the time the posted
        // action runs.
        _post(() => Changed?.Invoke(settings));
    }
}
