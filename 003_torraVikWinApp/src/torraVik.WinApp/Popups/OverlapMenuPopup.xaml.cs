/*
 * Builds the overlap-row menu at runtime with one flat button per distinct action. Each button
 * closes the popup with that action's integer value and takes its label from localized resources,
 * falling back to the enum name.
 */
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

/// <summary>
/// Меню строки спорного момента: по кнопке на каждое доступное действие, в порядке
/// <see cref="OverlapRowView.Actions"/>. Результат — выбранное <see cref="OverlapAction"/> как <see cref="int"/>.
/// </summary>
public partial class OverlapMenuPopup : Popup<int>
{
    public OverlapMenuPopup(IReadOnlyList<OverlapAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        InitializeComponent();

        // Duplicate actions produce a single button.
        foreach (var action in actions.Distinct())
        {
            // The AutomationId is "OverlapMenu." plus the enum name, e.g. OverlapMenu.Skip;
            // Restore and RestoreVoice share one label.
            var button = new Button
            {
                Text = TextOf(action),
                HorizontalOptions = LayoutOptions.Fill,
                AutomationId = "OverlapMenu." + action,
            };
            // Set as a dynamic resource, so the button follows later changes to the FlatButton
            // style.
            button.SetDynamicResource(VisualElement.StyleProperty, "FlatButton");
            // Closing with the cast value lets the awaiting caller cast the result back to
            // OverlapAction.
            button.Clicked += async (_, _) => await CloseAsync((int)action);
            ActionsLayout.Children.Add(button);
        }
    }

    /// <summary>Подпись пункта меню.</summary>
    private static string TextOf(OverlapAction action) => action switch
    {
        OverlapAction.Listen => AppResources.OverlapMenu_Listen,
        OverlapAction.Process => AppResources.OverlapMenu_Process,
        OverlapAction.Reprocess => AppResources.OverlapMenu_Reprocess,
        OverlapAction.Skip => AppResources.OverlapMenu_Skip,
        OverlapAction.Restore or OverlapAction.RestoreVoice => AppResources.OverlapMenu_Restore,
        OverlapAction.ListenVoice => AppResources.OverlapMenu_ListenVoice,
        OverlapAction.Reject => AppResources.OverlapMenu_Reject,
        OverlapAction.Retry => AppResources.OverlapMenu_Retry,
        _ => action.ToString(),
    };
}
