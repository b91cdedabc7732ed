using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Незавершённая правка реплики: сохранить, не сохранять или вернуться к правке.
/// Результат — <see cref="UnsavedEditChoice"/> как <see cref="int"/>; «Отмена» — <see cref="UnsavedEditChoice.None"/>.
/// </summary>
public partial class UnsavedEditPopup : Popup<int>
{
    public UnsavedEditPopup() => InitializeComponent();

    private async void OnSaveClicked(object? sender, EventArgs e)
        => await CloseAsync((int)UnsavedEditChoice.Save);

    private async void OnDiscardClicked(object? sender, EventArgs e)
        => await CloseAsync((int)UnsavedEditChoice.Discard);

    /// <summary>Правка остаётся открытой.</summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
        => await CloseAsync((int)UnsavedEditChoice.None);
}
