using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Controls;

/// <summary>
/// The app's own title bar, shared by every page.
/// </summary>
internal static class AppTitleBar
{
    /// <summary>
    /// Colours come from dynamic resources: the header sits on the active theme's panel surface
    /// and follows the theme switch like every themed surface does.
    /// </summary>
    public static TitleBar Create(string title)
    {
        var titleBar = new TitleBar
        {
            Title = title,
        };
        titleBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "PanelColor");
        titleBar.SetDynamicResource(TitleBar.ForegroundColorProperty, "TextColor");
        return titleBar;
    }
}
