/*
 * Shows a menu popup whose integer result tells the caller the chosen action: 1 for open, 2 for
 * delete.
 */
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

public partial class CardMenuPopup : Popup<int>
{
    public CardMenuPopup(bool canDelete)
    {
        InitializeComponent();
        // When canDelete is false, delete stays visible but cannot be clicked.
        DeleteButton.IsEnabled = canDelete;
    }

    private async void OnOpenClicked(object? sender, System.EventArgs e)
        => await CloseAsync(1);

    private async void OnDeleteClicked(object? sender, System.EventArgs e)
        => await CloseAsync(2);
}
