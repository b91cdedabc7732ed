using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Move the selected discussion line(s) to another existing speaker or to a new one.
/// Picking a target just arms Confirm — nothing is written until Confirm is pressed,
/// and Cancel discards without saving.
/// </summary>
public partial class MoveDialogPopup : CommunityToolkit.Maui.Views.Popup<bool>
{
    private readonly Func<MoveRequest, Task<string?>> _apply;
    private bool _chosen;
    private long? _target;

    public MoveDialogPopup(IReadOnlyList<SpeakerView> targets, int blockSize, Func<MoveRequest, Task<string?>> apply, double? maxHeight = null)
    {
        InitializeComponent();
        _apply = apply;
        DialogBody.Limit(BodyScroll, maxHeight, 32);

        var insertAt = 0;
        foreach (var speaker in targets)
        {
            var radio = new RadioButton
            {
                Content = speaker.Name,
                Value = speaker.SpeakerId,
            };
            radio.SetDynamicResource(VisualElement.StyleProperty, "ListRadioButton");
            radio.CheckedChanged += OnTargetChecked;
            TargetsLayout.Insert(insertAt++, radio);
        }

        // The template's {0} placeholder is the block size.
        ScopeBlockRadio.Content = string.Format(
            System.Globalization.CultureInfo.CurrentUICulture,
            AppResources.Move_ScopeBlock,
            blockSize);
        // A block of a single line is no different from the line itself.
        ScopeBlockRadio.IsEnabled = blockSize > 1;
    }

    private void OnTargetChecked(object? sender, CheckedChangedEventArgs e)
    {
        // Two radios change as a pair (old off, new on) and each arrives separately.
        if (!e.Value || sender is not RadioButton radio)
            return;
        _target = radio.Value is long id ? id : null;
        _chosen = true;
        ConfirmButton.IsEnabled = true;
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        if (!_chosen) return;
        ConfirmButton.IsEnabled = false;
        try
        {
            var error = await _apply(new MoveRequest(_target, ScopeBlockRadio.IsChecked));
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

    private async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(false);
}
