namespace torraVik.WinApp.Popups;

/// <summary>
/// Sizing for the popup bodies that hold their content inside a
/// scroller. The scroller is what stops a long form from overflowing
/// its dialog; without a ceiling that scroller is unbounded and the
/// content below it can sit outside the visible area.
/// </summary>
internal static class DialogBody
{
    /// <summary>
    /// Height of the fixed parts of a popup stacked above and below its
    /// scroller. A ceiling has to leave room for these or the scroller
    /// is still the last thing drawn.
    /// </summary>
    public const double ChromeHeight = 112d;

    /// <summary>
    /// Space reserved for a validation error below the fields.
    /// </summary>
    public const double ErrorAllowance = 32d;

    /// <summary>
    /// The smallest scroller the ceiling will leave. Below this a form
    /// with many fields would be reduced to a window inside the window.
    /// </summary>
    private const double MinBodyHeight = 120d;

    /// <summary>
    /// The tallest a popup should be for the window it is showing in.
    /// The ceiling never drops below a fixed floor, so on a very short
    /// window the result can be taller than what remains.
    /// </summary>
    /// <param name="pageHeight">Height of the window hosting the popup.</param>
    /// <returns>A height between 240 and 640.</returns>
    public static double MaxHeightFor(double pageHeight)
        => System.Math.Clamp(pageHeight - 120, 240, 640);

    /// <summary>
    /// Bounds a list or form inside a popup so the popup cannot grow
    /// past the ceiling.
    /// </summary>
    /// <param name="body">The scroller to bound.</param>
    /// <param name="maxHeight">The popup's own ceiling, or none.</param>
    /// <param name="extraHeight">
    /// Height another element takes, such as an inline error row; it is
    /// set aside before the scroller is given its share, otherwise that
    /// element is what ends up cut off.
    /// </param>
    public static void Limit(
        Microsoft.Maui.Controls.ScrollView body,
        double? maxHeight,
        double extraHeight = 0)
    {
        // With no ceiling the scroller keeps whatever height it already had. Worked example:
        // ceiling 640 with a 32 error row gives 640 − 112 − 32 = 496. Ceiling 240 with the same
        // row gives 96, which is raised to 120, so the popup can then exceed its ceiling.
        if (maxHeight is { } height)
            body.MaximumHeightRequest = System.Math.Max(height - ChromeHeight - extraHeight, MinBodyHeight);
    }
}
