namespace torraVik.WinApp.Popups;

/// <summary>
/// Confirmation shown before leaving the Manage Diarized Files page.
/// Exiting says what exiting means, which is the only thing that might
/// move someone to stay.
/// </summary>
public partial class ExitDiarizationPopup : CommunityToolkit.Maui.Views.Popup<bool>
{
    /// <summary>
    /// Builds the confirmation.
    /// </summary>
    /// <param name="title">The heading, naming what is being discarded.</param>
    /// <param name="body">What exiting discards.</param>
    public ExitDiarizationPopup(string title, string body)
    {
        // The labels exist only after InitializeComponent, so it must come before the text is set.
        InitializeComponent();
        // Text set here replaces whatever the XAML assigned, so the caller's wording is the one
        // shown.
        this.TitleLabel.Text = title;
        this.BodyLabel.Text = body;
    }

    /// <summary>Confirms leaving the page.</summary>
    private async void OnConfirmClicked(object? sender, System.EventArgs e)
        => await this.CloseAsync(true);

    /// <summary>Cancels, staying on the page.</summary>
    private async void OnCancelClicked(object? sender, System.EventArgs e)
        => await this.CloseAsync(false);
}
