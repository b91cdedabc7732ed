/*
 * Edits a speaker name and closes with true only after the supplied apply callback accepts it; a
 * returned message or thrown exception keeps the popup open with an error shown, and Cancel closes
 * with false.
 */
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

public partial class SpeakerRenamePopup : Popup<bool>
{
    readonly Func<string, Task<string?>> _apply;

    public SpeakerRenamePopup(string current, Func<string, Task<string?>> apply)
    {
        InitializeComponent();
        _apply = apply;
        NameBox.Text = current;
    }

    async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Disabled during the await so repeated clicks can't run apply concurrently.
        SaveButton.IsEnabled = false;
        try
        {
            // Null from apply means success; any string is the error to display.
            var error = await _apply(NameBox.Text ?? string.Empty);
            if (error is null)
            {
                await CloseAsync(true);
                return;
            }
            ErrorLabel.Text = error;
            ErrorLabel.IsVisible = true;
        }
        catch (Exception)
        {
            ErrorLabel.Text = AppResources.Edit_Failed;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(false);
}
