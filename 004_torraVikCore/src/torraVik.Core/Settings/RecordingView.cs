namespace torraVik.Core.Settings;

/// <summary>Вид окна записи.</summary>
public enum RecordingView
{
    /// <summary>Лента реплик.</summary>
    Feed,

    /// <summary>Узкая панель сбоку экрана.</summary>
    Dock,
}
