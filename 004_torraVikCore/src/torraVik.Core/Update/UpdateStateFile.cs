using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace torraVik.Core.Update;

/// <summary>
/// Итог чтения состояния.
/// </summary>
/// <param name="State">Прочитанное состояние; при повреждении или недоступности файла это состояние без
/// ожидающего обновления.</param>
/// <param name="Status"><see cref="UpdateStateLoadStatus.Missing"/> с пустым состоянием, когда файла нет;
/// <see cref="UpdateStateLoadStatus.Loaded"/> с допустимым состоянием; <see cref="UpdateStateLoadStatus.Reset"/>
/// после переименования повреждённого файла в резерв; <see cref="UpdateStateLoadStatus.Newer"/>, когда формат
/// новее допустимого.</param>
/// <param name="Problem">Причина сброса или формат файла; при недоступности — тип исключения.</param>
public sealed record UpdateStateLoadResult(UpdateState State, UpdateStateLoadStatus Status, string? Problem);

/// <summary>
/// Единственный файл состояния обновления: два процесса (оболочка и служба-посредник) читают и пишут его
/// по отдельности, то есть общее состояние — файл. Запись атомарна через
/// <see cref="UpdateJson.WriteAtomicAsync"/>, а повреждённый файл переименовывается в резерв, и состояние
/// начинается пустым (это кэш, а не настройка: сбросить его безопасно).
/// </summary>
/// <remarks>
/// Неподдержанный <c>format</c> (файл записан более новой версией программы) загружается как
/// <see cref="UpdateStateLoadStatus.Newer"/> и НЕ перезаписывается, чтобы не потерять его поля.
/// Запись разделяется одним SemaphoreSlim(1,1).
/// </remarks>
public sealed class UpdateStateFile
{
    /// <summary>Имя файла состояния.</summary>
    public const string FileName = "update-state.json";

    private readonly string _directory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<UpdateStateFile> _logger;

    // Файл более новой версии не затирается записью пустого или урезанного состояния. Устанавливается в Load().
    private volatile bool _newerFormat;

    // SemaphoreSlim(1,1) вместо lock: SaveAsync ждёт его асинхронно (WaitAsync).
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="directory">Каталог файла состояния.</param>
    /// <param name="timeProvider">Время для резервного имени.</param>
    /// <param name="logger">Журнал чтения и сброса состояния.</param>
    public UpdateStateFile(string directory, TimeProvider timeProvider, ILogger<UpdateStateFile> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _directory = System.IO.Path.GetFullPath(directory);
        _timeProvider = timeProvider;
        _logger = logger;
        Path = System.IO.Path.Combine(_directory, FileName);
    }

    /// <summary>Полный путь файла состояния.</summary>
    public string Path { get; }

    /// <summary>
    /// Читает состояние. Повреждённый файл даёт пустое состояние <see cref="UpdateStateLoadStatus.Reset"/> и
    /// сохраняется рядом под именем с временной меткой; сбой ввода-вывода даёт пустое состояние
    /// <see cref="UpdateStateLoadStatus.Unreadable"/>. Файл более новой версии остаётся на диске.
    /// </summary>
    /// <returns>Результат чтения состояния.</returns>
    public UpdateStateLoadResult Load()
    {
        UpdateStateLoadResult result;
        try
        {
            result = Interpret(ReadBytes());
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            result = new UpdateStateLoadResult(new(), UpdateStateLoadStatus.Missing, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
        {
            result = new UpdateStateLoadResult(new(), UpdateStateLoadStatus.Unreadable, ex.GetType().Name);
        }

        _newerFormat = result.Status == UpdateStateLoadStatus.Newer;
        LogResult(result);
        return result;
    }

    /// <summary>
    /// Сохраняет состояние атомарно. Файл более новой версии не затирается записью пустого или урезанного
    /// состояния.
    /// </summary>
    /// <param name="state">Сохраняемое состояние.</param>
    /// <exception cref="ArgumentNullException"><paramref name="state"/> равен null.</exception>
    /// <exception cref="InvalidOperationException">Файл более новой версии не трогается.</exception>
    public void Save(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _gate.Wait();
        try
        {
            ThrowIfNewer();
            UpdateJson.WriteAtomic(Path, UpdateStateJson.Serialize(state));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Сохраняет состояние атомарно асинхронно.
    /// </summary>
    /// <param name="state">Сохраняемое состояние.</param>
    /// <param name="cancellationToken">Сигнал отмены.</param>
    /// <returns>Задача операции.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="state"/> равен null.</exception>
    /// <exception cref="OperationCanceledException">Операция отменена.</exception>
    /// <exception cref="InvalidOperationException">Файл более новой версии не трогается.</exception>
    public async Task SaveAsync(UpdateState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfNewer();
            await UpdateJson.WriteAtomicAsync(Path, UpdateStateJson.Serialize(state), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Запись в файл более новой версии уничтожила бы его поля, которые этой версии неизвестны.
    /// </summary>
    private void ThrowIfNewer()
    {
        if (_newerFormat)
        {
            throw new InvalidOperationException(
                "Файл состояния обновления создан более новой версией приложения: запись запрещена, " +
                "чтобы не потерять его поля.");
        }
    }

    /// <summary>
    /// Файл открывается только для чтения и допускает удаление и переименование другим процессом, чтобы
    /// не мешать атомарной записи.
    /// </summary>
    private byte[] ReadBytes()
    {
        using FileStream stream = new(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            4096, FileOptions.None);
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Повреждённый файл переименовывается в резерв. Если это не удаётся, состояние всё равно сбрасывается,
    /// а повреждённое содержимое переписывается первой записью.
    /// </summary>
    private UpdateStateLoadResult Interpret(byte[] bytes)
    {
        UpdateStateLoadResult result = UpdateStateJson.Parse(bytes, _logger);
        if (result.Status == UpdateStateLoadStatus.Reset)
        {
            MoveToBackup();
        }

        return result;
    }

    private void MoveToBackup()
    {
        string stamp = _timeProvider.GetLocalNow().ToString(
            "yyyyMMdd-HHmmss",
            System.Globalization.CultureInfo.InvariantCulture);
        string target = Path + ".bad-" + stamp;
        for (int attempt = 1; File.Exists(target); attempt++)
        {
            target = $"{Path}.bad-{stamp}-{attempt}";
        }

        try
        {
            File.Move(Path, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Состояние обновления: повреждённый файл не удалось переименовать ({ErrorType})",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Пишет в журнал итог чтения; пути файлов в журнал не попадают.
    /// </summary>
    private void LogResult(UpdateStateLoadResult result)
    {
        switch (result.Status)
        {
            case UpdateStateLoadStatus.Missing:
                _logger.LogInformation("Состояние обновления: файла нет, состояние пустое");
                break;
            case UpdateStateLoadStatus.Reset:
                _logger.LogWarning(
                    "Состояние обновления сброшено: {Problem}; повреждённый файл сохранён рядом",
                    result.Problem);
                break;
            case UpdateStateLoadStatus.Newer:
                _logger.LogWarning("Состояние обновления: {Problem}", result.Problem);
                break;
            case UpdateStateLoadStatus.Unreadable:
                _logger.LogWarning(
                    "Состояние обновления не прочитано ({ErrorType}), состояние пустое",
                    result.Problem);
                break;
            default:
                _logger.LogInformation("Состояние обновления прочитано");
                break;
        }
    }
}
