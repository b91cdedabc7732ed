using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Подтверждение удаления созвона, для которого здесь идёт разметка говорящих: разметка будет остановлена.
/// Подтверждающая кнопка оформлена как разрушительное действие.
/// </summary>
public partial class StopAndDeletePopup : Popup<bool>
{
    /// <summary>
    /// The result is true only from the confirm button; cancel returns false.
    /// </summary>
    public StopAndDeletePopup() => InitializeComponent();

    /// <summary>Останавливает разметку и удаляет созвон.</summary>
    private async void OnConfirmClicked(object? sender, EventArgs e)
        => await CloseAsync(true);

    /// <summary>Оставляет созвон и разметку как есть.</summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
        => await CloseAsync(false);
}
