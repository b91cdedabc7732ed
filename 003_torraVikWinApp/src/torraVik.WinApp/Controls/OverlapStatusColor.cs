/*
 * Attached property that colors a Label by an overlap status. Each change maps the status to a
 * theme resource key and binds the label's text color to it dynamically, so a theme switch
 * repaints it.
 */
using Microsoft.Maui.Controls;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Controls;

public static class OverlapStatusColor
{
    public static readonly BindableProperty TextProperty =
        BindableProperty.CreateAttached(
            "Text",
            typeof(OverlapMomentDisplay?),
            typeof(OverlapStatusColor),
            null,
            propertyChanged: OnTextChanged);

    public static OverlapMomentDisplay? GetText(BindableObject view)
        => (OverlapMomentDisplay?)view.GetValue(TextProperty);

    public static void SetText(BindableObject view, OverlapMomentDisplay? value)
        => view.SetValue(TextProperty, value);

    /// <summary>
    /// Done, Processing and Failed have their own keys; any other value falls back to MutedColor.
    /// </summary>
    public static string ColorKeyOf(OverlapMomentDisplay display) => display switch
    {
        OverlapMomentDisplay.Done => "OkColor",
        OverlapMomentDisplay.Processing => "AccentTextColor",
        OverlapMomentDisplay.Failed => "DangerColor",
        _ => "MutedColor"
    };

    private static void OnTextChanged(BindableObject bindable, object? _, object? newValue)
    {
        if (bindable is not Label label)
            return;

        // A null value or a target that is not a Label changes nothing, so the previous color
        // stays.
        if (newValue is OverlapMomentDisplay display)
        {
            var key = ColorKeyOf(display);
            label.SetDynamicResource(Label.TextColorProperty, key);
        }
    }
}
