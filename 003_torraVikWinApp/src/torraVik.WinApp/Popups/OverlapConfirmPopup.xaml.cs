/*
 * Shows a confirmation popup that returns a bool, so code awaiting it learns whether the user
 * chose confirm (true) or cancel (false).
 */
namespace torraVik.WinApp.Popups;

using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Resources.Strings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class OverlapConfirmPopup : Popup<bool>
{
public OverlapConfirmPopup()
{
InitializeComponent();
}

/// <summary>
/// The value passed to CloseAsync becomes the popup's result.
/// </summary>
private async void OnConfirmClicked ( object sender, EventArgs e ) => await this.CloseAsync ( true );
private async void OnCancelClicked ( object sender, EventArgs e ) => await this.CloseAsync ( false );
}
