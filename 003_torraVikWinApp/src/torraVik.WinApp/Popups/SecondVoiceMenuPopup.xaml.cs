/*
 * Shows a menu popup whose buttons appear only for the actions listed in the given view, and
 * closes it with a whole-number code for the clicked button: 0 Edit, 1 Revert, 2 Speaker, 3
 * Listen, 4 Reject.
 */
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

public partial class SecondVoiceMenuPopup : Popup<int>
{
    public SecondVoiceMenuPopup(SecondVoiceMenuView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        InitializeComponent();

        EditButton.IsVisible = view.Actions.Contains(SecondVoiceAction.Edit);
        RevertButton.IsVisible = view.Actions.Contains(SecondVoiceAction.Revert);
        SpeakerButton.IsVisible = view.Actions.Contains(SecondVoiceAction.ChooseSpeaker);
        // A non-null reason keeps the speaker button visible but disabled, and the label below
        // shows why.
        SpeakerButton.IsEnabled = view.SpeakerReason == null;
        // The reason label appears only beside a shown speaker button, so a reason without the
        // ChooseSpeaker action stays hidden.
        SpeakerReasonLabel.IsVisible = SpeakerButton.IsVisible && view.SpeakerReason != null;
        // Falling back to an empty string means the label never gets null text.
        SpeakerReasonLabel.Text = view.SpeakerReason ?? string.Empty;
        ListenVoiceButton.IsVisible = view.Actions.Contains(SecondVoiceAction.ListenVoice);
        RejectButton.IsVisible = view.Actions.Contains(SecondVoiceAction.Reject);
    }

    private async void OnEditClicked(object? sender, EventArgs e)
    {
        await CloseAsync(0);
    }

    private async void OnRevertClicked(object? sender, EventArgs e)
    {
        await CloseAsync(1);
    }

    private async void OnSpeakerClicked(object? sender, EventArgs e)
    {
        await CloseAsync(2);
    }

    private async void OnListenVoiceClicked(object? sender, EventArgs e)
    {
        await CloseAsync(3);
    }

    private async void OnRejectClicked(object? sender, EventArgs e)
    {
        await CloseAsync(4);
    }
}
