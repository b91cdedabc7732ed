using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Modal picker that lets the user pick an existing speaker to re-assign to —
/// used when what they thought was a new voice turns out to be someone already
/// known.
///
/// Closes with <c>true</c> when the supplied apply delegate succeeds,
/// or <c>false</c> on Cancel. A returned error string is shown inline and the
/// popup stays open.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MergeDialogPopup : Popup<bool>
{
    private readonly Func<long, Task<string?>> _apply;
    private long? _selected;

    public MergeDialogPopup(
        string hint,
        IReadOnlyList<SpeakerView> targets,
        Func<long, Task<string?>> apply,
        double? maxHeight = null)
    {
        InitializeComponent();
        _apply = apply;

        DialogBody.Limit(BodyScroll, maxHeight, 32);

        HintLabel.Text = hint;

        foreach (var speaker in targets)
        {
            var radio = new RadioButton
            {
                Content = speaker.Name,
                Value = speaker.SpeakerId,
            };
            // The style is a dynamic resource, so the radio follows later changes to that
            // resource.
            radio.SetDynamicResource(Microsoft.Maui.Controls.NavigableElement.StyleProperty, "ListRadioButton");
            radio.CheckedChanged += OnTargetChecked;
            TargetsLayout.Add(radio);
        }
    }

    private void OnTargetChecked(object? sender, CheckedChangedEventArgs e)
    {
        // CheckedChanged also fires for the radio that gets unchecked, so only the newly checked
        // one counts. A Value that isn't a long is ignored.
        if (e.Value && sender is RadioButton { Value: long id })
        {
            _selected = id;
            ConfirmButton.IsEnabled = true;
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        if (_selected is not { } target) return;
        // Disabling the button while the delegate runs stops a second click from starting another
        // apply. The finally block enables it again on every path, so a failed attempt can be
        // retried.
        ConfirmButton.IsEnabled = false;
        try
        {
            var error = await _apply(target);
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
            ConfirmButton.IsEnabled = true;
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
        => await CloseAsync(false);
}
