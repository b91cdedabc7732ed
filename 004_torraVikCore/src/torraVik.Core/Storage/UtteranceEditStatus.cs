namespace torraVik.Core.Storage;

/// <summary>Итог изменения реплики.</summary>
public enum UtteranceEditStatus
{
    Reverted,

    /// <summary>Сохранён текст, отличный от распознанного.</summary>
    Saved,
}
