using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Confirmation shown before deleting a call. The confirming button is
/// styled as the destructive action so this destructive choice is never
/// presented at equal weight to the safe one.
/// </summary>
public partial class DeleteCallPopup : CommunityToolkit.Maui.Views.Popup<bool>
{
    /// <summary>
    /// Builds the confirmation for the named call.
    /// </summary>
    /// <param name="callTitle">The title of the call that would be removed.</param>
    public DeleteCallPopup(string callTitle)
    {
        // InitializeComponent has to run first, because BodyLabel is created by the XAML and is
        // null until then.
        InitializeComponent();
        // The call title fills the resource's first placeholder, formatted for the UI language the
        // resource was chosen for.
        this.BodyLabel.Text = string.Format(
            System.Globalization.CultureInfo.CurrentUICulture,
            AppResources.Calls_DeleteBody,
            callTitle);
    }

    /// <summary>
    /// Confirms the deletion.
    /// </summary>
    private async void OnConfirmClicked(object sender, System.EventArgs e)
        => await this.CloseAsync(true);

    /// <summary>
    /// Cancels, leaving the call intact.
    /// </summary>
    private async void OnCancelClicked(object sender, System.EventArgs e)
        => await this.CloseAsync(false);
}
