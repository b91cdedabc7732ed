using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

/// <summary>Запрос на остановку захвата и выход из приложения.</summary>
public partial class ExitRecordingPopup : Popup<bool>
{
    /// <summary>
    /// The bool result is true only from confirm and false only from cancel; true means stop and
    /// exit.
    /// </summary>
    public ExitRecordingPopup() => InitializeComponent();

    /// <summary>Подтверждает остановку захвата и закрытие приложения.</summary>
    private async void OnConfirmClicked(object? sender, EventArgs e)
        => await CloseAsync(true);

    /// <summary>Оставляет приложение открытым и захват запущенным.</summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
        => await CloseAsync(false);
}
