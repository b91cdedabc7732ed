using torraVik.Core.Export;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Поток экспорта одного созвона в настольной оболочке: загрузить, оформить открытым текстом,
/// показать диалог сохранения и записать <em>атомарно</em>. Это и есть замена
/// macOS-связки (загрузка + оформление + NSSavePanel + запись, <c>SessionDetailViewModel.swift</c> стр. 221–266
/// и <c>ExportWriter</c>): ядро и там и тут говорит только «сохранить такие-то байты туда-то».
///
/// Экспорт открывает сессию только на чтение и не создаёт и не переводит ни одной статьи.
/// </summary>
/// <remarks>
/// Режим записи — «оставить копию»: файл собирается целиком, проверяется целиком, и лишь затем подменяет имя
/// назначения.
/// </remarks>
public sealed class CallExportFlow
{
    private readonly AppStoreHost _store;
    private readonly IFilePickers _pickers;
    private readonly System.TimeProvider _timeProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<CallExportFlow> _logger;

    /// <summary>Создаёт поток экспорта.</summary>
    public CallExportFlow(AppStoreHost store, IFilePickers pickers, System.TimeProvider timeProvider,
        Microsoft.Extensions.Logging.ILogger<CallExportFlow> logger)
    {
        _store = store;
        _pickers = pickers;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Выполняет экспорт одного созвона: загрузка, оформление, диалог, атомарная запись.</summary>
    public async System.Threading.Tasks.Task<ExportOutcome> RunAsync(
        long sessionId, ExportFormat format, System.Threading.CancellationToken cancellationToken)
    {
        SessionStore? store = _store.Store;
        if (store is null)
        {
            // A closed store is reported as an I/O failure, not as a deleted call.
            return Fail(sessionId, ExportFileError.IoError, "хранилище не открыто");
        }

        // Сначала оформляем, и только потом выбираем, куда писать: имя файла предлагается по документу.
        ExportDocument? document;
        try
        {
            // Загрузка и оформление уходят с потока интерфейса.
            document = await System.Threading.Tasks.Task.Run(async () =>
            {
                StoredSession? session = await store.GetSessionAsync(sessionId, includeEvents: false, cancellationToken)
                    .ConfigureAwait(false);
                return session is null ? null : TranscriptExport.CreateDocument(session, new ExportOptions());
            }, System.Threading.CancellationToken.None).ConfigureAwait(true);

            if (document is null)
            {
                return Gone(sessionId);
            }
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation during the load ends with Cancelled, before any dialog has opened.
            return new ExportOutcome(ExportStatus.Cancelled, null, null, 0);
        }
        catch (SessionStoreException error)
        {
            // A store that reports SessionNotFound is treated like a null session, so both ways of
            // losing the call give the same SessionGone result.
            return error.Code == StoreErrorCode.SessionNotFound
                ? Gone(sessionId)
                : Fail(sessionId, ExportFileError.IoError, error.Code.ToString());
        }

        string? path;
        try
        {
            // The suggested name comes from the finished document, which is why formatting runs
            // before the dialog.
            path = await _pickers.PickSaveFileAsync(TranscriptExport.SuggestFileName(document, format), format)
                .ConfigureAwait(true);
        }
        catch (System.OperationCanceledException)
        {
            _logger.LogInformation("Экспорт сессии #{SessionId}: диалог прерван отменой", sessionId);
            return new ExportOutcome(ExportStatus.Cancelled, null, null, 0);
        }
        catch (FilePickerException error)
        {
            _logger.LogWarning("Экспорт сессии #{SessionId}: диалог сохранения не открылся ({ErrorType})",
                sessionId, error.GetType().Name);
            return new ExportOutcome(ExportStatus.PickerFailed, null, null, 0);
        }

        // A null path means the user closed the dialog, and that counts as a cancel rather than an
        // error.
        if (path is null)
        {
            _logger.LogInformation("Экспорт сессии #{SessionId}: отменён в диалоге", sessionId);
            return new ExportOutcome(ExportStatus.Cancelled, null, null, 0);
        }

        try
        {
            // Диалог был модален: за его время созвон могли удалить. Проверка дешёвая, и сообщение придёт по делу.
            SessionCard? recheck = await store.GetSessionCardAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (recheck is null)
            {
                return Gone(sessionId);
            }

            long started = _timeProvider.GetTimestamp();
            // Mode UniqueName is used, and the saved path is reported from the result rather than
            // from the dialog, so a caller shows the name that was really written.
            ExportFileResult result = await ExportFile.WriteAsync(document, format, path,
                ExportFileMode.UniqueName, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Экспорт сессии #{SessionId}: {Format}, {Bytes} Б, {ElapsedMs} мс",
                sessionId, format, result.Bytes, (long)_timeProvider.GetElapsedTime(started).TotalMilliseconds);
            return new ExportOutcome(ExportStatus.Saved, result.Path, null, result.Bytes);
        }
        catch (System.OperationCanceledException)
        {
            return new ExportOutcome(ExportStatus.Cancelled, null, null, 0);
        }
        catch (SessionStoreException error)
        {
            return error.Code == StoreErrorCode.SessionNotFound
                ? Gone(sessionId)
                : Fail(sessionId, ExportFileError.IoError, error.Code.ToString());
        }
        catch (ExportFileException error)
        {
            return Fail(sessionId, error.Error, error.Error.ToString());
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException
            or System.NotSupportedException)
        {
            return Fail(sessionId, ExportFileError.IoError, error.GetType().Name);
        }
    }

    private ExportOutcome Gone(long sessionId)
    {
        _logger.LogInformation("Экспорт сессии #{SessionId}: созвон удалён", sessionId);
        return new ExportOutcome(ExportStatus.SessionGone, null, null, 0);
    }

    private ExportOutcome Fail(long sessionId, ExportFileError error, string code)
    {
        _logger.LogWarning("Экспорт сессии #{SessionId}: не выполнен: {Error}", sessionId, code);
        return new ExportOutcome(ExportStatus.Failed, null, error, 0);
    }
}
