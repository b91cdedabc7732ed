using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

/// <summary>Запрос на остановку записи: запись останавливается и разговор сохраняется.</summary>
public partial class StopRecordingPopup : Popup<bool>
{
    public StopRecordingPopup() => InitializeComponent();

    /// <summary>Останавливает запись.</summary>
    private async void OnConfirmClicked(object? sender, EventArgs e)
        => await CloseAsync(true);

    /// <summary>Запись продолжается.</summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
        => await CloseAsync(false);
}
