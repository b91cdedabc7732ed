namespace torraVik.Core.Recording;

/// <summary>Наблюдатель записи: уведомления по ходу записи и её завершение.</summary>
public interface IRecordingObserver
{
    /// <summary>Очередное уведомление записи.</summary>
    void OnNotice(RecordingNotice notice);

    /// <summary>Запись завершена: уведомлений больше не будет.</summary>
    void OnCompleted();
}
