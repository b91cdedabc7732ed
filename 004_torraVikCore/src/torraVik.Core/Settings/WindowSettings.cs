namespace torraVik.Core.Settings;

/// <summary>
/// Настройки окон.
/// </summary>
public sealed record WindowSettings
{
    /// <summary>Вид окна записи, выбранный последним.</summary>
    public RecordingView RecordingView { get; init; } = RecordingView.Feed;
}
