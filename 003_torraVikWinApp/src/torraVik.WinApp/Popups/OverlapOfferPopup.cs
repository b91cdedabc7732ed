/*
 * Shows an overlap offer and returns the user's choice as an OverlapOfferAnswer when the popup
 * closes. The constructor fills the labels from the view, hides optional lines, and reveals one
 * primary button, whose handler closes with that button's answer.
 */
using System.Diagnostics.CodeAnalysis;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Popups;

public partial class OverlapOfferPopup : CommunityToolkit.Maui.Views.Popup<OverlapOfferAnswer>
{
    public OverlapOfferPopup(OverlapOfferView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        InitializeComponent();

        TitleLabel.Text = view.Title;
        TextLabel.Text = view.Found;
        Show(EtaLabel, view.Eta);
        Show(ModelNoteLabel, view.ModelNote);
        PrivacyLabel.Text = view.Privacy;
        Show(AutoHintLabel, view.AutoHint);

        NotNowButton.Text = view.NotNowText;
        // Any Primary value other than GetModel falls back to ProcessButton.
        var primary = view.Primary == OverlapOfferAnswer.GetModel ? GetModelButton : ProcessButton;
        primary.Text = view.PrimaryText;
        primary.IsVisible = true;
    }

    private static void Show(Microsoft.Maui.Controls.Label label, string? text)
    {
        label.Text = text ?? string.Empty;
        // Only null hides the label; an empty string still shows it.
        label.IsVisible = text != null;
    }

    private async void OnNotNowClicked(object? sender, EventArgs e)
        => await CloseAsync(OverlapOfferAnswer.NotNow);

    private async void OnProcessClicked(object? sender, EventArgs e)
        => await CloseAsync(OverlapOfferAnswer.Process);

    private async void OnGetModelClicked(object? sender, EventArgs e)
        => await CloseAsync(OverlapOfferAnswer.GetModel);
}
