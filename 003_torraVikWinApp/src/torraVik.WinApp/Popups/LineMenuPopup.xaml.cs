/*
 * Line action menu: the constructor shows, hides and enables buttons from the caller's flags, and
 * each button click closes the popup with an integer code from 1 to 6 that the caller reads as the
 * chosen action.
 */
using CommunityToolkit.Maui.Views;

namespace torraVik.WinApp.Popups;

public partial class LineMenuPopup : Popup<int>
{
    public LineMenuPopup(bool canRevert, bool canMove, string? moveReason, bool? playFrom, bool canRevertAutoMove = false, bool canRevertRefinement = false)
    {
        InitializeComponent();

        RevertButton.IsVisible = canRevert;
        MoveButton.IsVisible = canMove;
        // A non-null moveReason leaves Move visible but disabled, and the label below shows the
        // reason.
        MoveButton.IsEnabled = moveReason is null;
        MoveReasonLabel.IsVisible = canMove && moveReason is not null;
        MoveReasonLabel.Text = moveReason ?? string.Empty;
        PlayFromButton.IsVisible = playFrom.HasValue;
        // A null playFrom hides the button, false shows it disabled, and true enables it.
        PlayFromButton.IsEnabled = playFrom == true;
        RevertAutoMoveButton.IsVisible = canRevertAutoMove;
        RevertAutoMoveButton.IsEnabled = moveReason is null; // mirror Move availability rule
        RevertRefinementButton.IsVisible = canRevertRefinement;

        // Show the disabled reason for RevertAutoMove independently
        // of the MoveButton availability gate.
        if (canRevertAutoMove && moveReason is not null)
        {
            // This overrides the earlier visibility rule, so the reason still appears when canMove
            // is false.
            MoveReasonLabel.IsVisible = true;
            MoveReasonLabel.Text = moveReason;
        }
    }

    /// <summary>
    /// Each handler's code must match what the caller expects for that action.
    /// </summary>
    private async void OnEditClicked(object? sender, EventArgs e) => await CloseAsync(1);

    private async void OnRevertClicked(object? sender, EventArgs e) => await CloseAsync(2);

    private async void OnMoveClicked(object? sender, EventArgs e) => await CloseAsync(3);

    private async void OnPlayFromClicked(object? sender, EventArgs e) => await CloseAsync(4);

    private async void OnRevertAutoMoveClicked(object? sender, EventArgs e) => await CloseAsync(5);

    private async void OnRevertRefinementClicked(object? sender, EventArgs e) => await CloseAsync(6);
}
