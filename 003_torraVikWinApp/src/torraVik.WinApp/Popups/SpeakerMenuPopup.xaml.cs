/*
 * Shows speaker actions and closes with an int code (1 rename, 2 reset, 3 merge); the constructor
 * flags decide which buttons appear.
 */
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

public partial class SpeakerMenuPopup : Popup<int>
{
    public SpeakerMenuPopup(bool named, bool hasMergeTargets, string? mergeReason)
    {
        InitializeComponent();
        ResetButton.IsVisible = named;
        MergeButton.IsVisible = hasMergeTargets;
        // When a reason is given, merge stays visible but disabled, and the label below shows that
        // reason instead.
        MergeButton.IsEnabled = mergeReason is null;
        MergeReasonLabel.IsVisible = hasMergeTargets && mergeReason is not null;
        MergeReasonLabel.Text = mergeReason ?? string.Empty;
    }

    async void OnRenameClicked(object? sender, EventArgs e) => await CloseAsync(1);

    async void OnResetClicked(object? sender, EventArgs e) => await CloseAsync(2);

    async void OnMergeClicked(object? sender, EventArgs e) => await CloseAsync(3);
}
