using Microsoft.Maui.Accessibility;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Pages;

public partial class ExitingPage : ContentPage
{
    public ExitingPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs each time the page is shown, so the saving message is announced on every
        // appearance.
        SemanticScreenReader.Announce(AppResources.Exiting_Saving);

        // Defer focus until after the announcement so the announcement
        // is not dropped in favour of the focused label's text.
        Dispatcher.Dispatch(() =>
        {
            StatusLabel.Focus();
        });
    }
}
