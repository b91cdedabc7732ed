using torraVik.WinApp.Logic;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Controls;

/// <summary>
/// Consecutive lines of one speaker (<see cref="FeedGroup"/>): a name row, then every line with
/// a fixed time column (<see cref="FeedLine.Timecode"/>) and its text beside it, so all lines of
/// the group share one text column.
/// </summary>
public partial class FeedGroupView : ContentView
{
    public FeedGroupView()
    {
        // Builds the layout declared in the XAML; named elements stay null until this runs.
        InitializeComponent();
    }
}
