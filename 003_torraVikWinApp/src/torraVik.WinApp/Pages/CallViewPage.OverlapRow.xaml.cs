/*
 * Builds, in code, the card shown for one overlap row of the call view: a bordered grid whose
 * labels and buttons bind by property name to whatever row object becomes the card's binding
 * context. Taps on the card and clicks on its buttons go to the page's handlers. Every style and
 * size comes from FindTemplateResource, which looks in page resources first, then application
 * resources, and throws if neither has the key. The two ▶ buttons come from CreateListenButton,
 * and each caller wires its own click handler.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Layouts;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Pages;

// Visual tree for one overlap row: select button, status chip and ⋯ menu on
// the first line, main speaker with a listen button, interrupters with a
// listen button, an optional note, then the optional refinement panel.
public partial class CallViewPage
{
    /// <summary>
    /// Each call builds a new, separate tree, so no two rows share controls. Every binding path
    /// here resolves against the row's binding context, not against the page.
    /// </summary>
    private object CreateOverlapRowView()
    {
        var card = new Border();
        // The style is applied at build time. A missing key throws here, while the row is being
        // built, instead of leaving the row without a style.
        card.SetValue(VisualElement.StyleProperty, FindTemplateResource("CardBorder"));
        card.Padding = new Thickness(10d, 4d);
        card.Margin = new Thickness(12d, 3d, 16d, 3d);
        // The selection hint sits on the whole card, so the narrator reads it for the row as a
        // unit.
        card.SetBinding(SemanticProperties.HintProperty, new Binding("SelectedHint"));

        // The setter applies only while the bound IsSelected matches the trigger value. When it
        // stops matching, the background goes back to whatever the CardBorder style gives.
        var selectedTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsSelected"),
            Value = "True",
        };
        // Soft-fill only — keep BorderColor untouched so the row's normal
        // border from the CardBorder style stays visible against the tint,
        // and the selection accent is communicated by the row's hint
        // semantics (read by narrator) rather than by overriding the border.
        selectedTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = new DynamicResource("AccentSoft2Color"),
        });
        card.Triggers.Add(selectedTrigger);

        // Tapping anywhere on the card runs OnOverlapRowTapped. The child buttons handle their own
        // clicks separately.
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnOverlapRowTapped;
        card.GestureRecognizers.Add(tap);

        // The columns are Auto, Star and Auto, so the select and menu buttons keep their natural
        // width and the status label takes whatever width is left. There are five Auto rows: the
        // header line, the main speaker, the interrupters, the note and the refinement panel.
        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6d,
        };

        // No row or column is set, so the button sits in row 0, column 0 by the Grid defaults.
        var selectButton = new Button { AutomationId = "CallView.OverlapRowSelect" };
        selectButton.SetValue(VisualElement.StyleProperty, FindTemplateResource("TimecodeButton"));
        selectButton.SetBinding(Button.TextProperty, new Binding("SelectText"));
        selectButton.MinimumHeightRequest = 32d;
        selectButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Description"));
        selectButton.Clicked += OnOverlapRowSelectClicked;
        layout.Children.Add(selectButton);

        // The status label is limited to one line and truncates at the tail. Its full StateText
        // stays available in the tooltip.
        var statusLabel = new Label();
        Grid.SetColumn(statusLabel, 1);
        statusLabel.SetBinding(Label.TextProperty, new Binding("StateTextWithGlyph"));
        statusLabel.SetBinding(OverlapStatusColor.TextProperty, new Binding("Display"));
        statusLabel.SetValue(VisualElement.StyleProperty, FindTemplateResource("BaseLabel"));
        statusLabel.SetValue(Label.FontSizeProperty, FindTemplateResource("FontSizeCaption"));
        statusLabel.FontFamily = "GolosMedium";
        statusLabel.VerticalOptions = LayoutOptions.Center;
        statusLabel.HorizontalOptions = LayoutOptions.Start;
        statusLabel.LineBreakMode = LineBreakMode.TailTruncation;
        statusLabel.MaxLines = 1;
        // Taps on the status text fall through to the card's tap recognizer, so clicking the chip
        // acts like clicking the row.
        statusLabel.InputTransparent = true;
        statusLabel.SetBinding(ToolTipProperties.TextProperty, new Binding("StateText"));
        layout.Children.Add(statusLabel);

        var menuButton = new Button { AutomationId = "CallView.OverlapRowMenu" };
        Grid.SetColumn(menuButton, 2);
        menuButton.SetValue(VisualElement.StyleProperty, FindTemplateResource("FlatButton"));
        menuButton.Text = "⋯";
        menuButton.MinimumHeightRequest = 32d;
        // The menu stays visible but greys out when the row reports no actions, so the header
        // layout does not shift.
        menuButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("HasActions"));
        menuButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("MenuDescription"));
        menuButton.Clicked += OnOverlapRowMenuClicked;
        layout.Children.Add(menuButton);

        // NoWrap keeps the name and its ▶ button on a single line.
        var mainRow = new FlexLayout
        {
            Wrap = FlexWrap.NoWrap,
            AlignItems = FlexAlignItems.Start,
        };
        Grid.SetRow(mainRow, 1);
        Grid.SetColumnSpan(mainRow, 3);

        var mainSpeakerLabel = new Label();
        mainSpeakerLabel.SetBinding(Label.TextProperty, new Binding("MainSpeaker"));
        mainSpeakerLabel.SetValue(VisualElement.StyleProperty, FindTemplateResource("ParticipantNameLabel"));
        mainSpeakerLabel.LineBreakMode = LineBreakMode.TailTruncation;
        mainSpeakerLabel.MaxLines = 1;
        // The label may shrink while the listen button has shrink 0. In a narrow row, the name
        // truncates and the 32-unit button keeps its width.
        FlexLayout.SetShrink(mainSpeakerLabel, 1f);
        mainSpeakerLabel.SetBinding(SpeakerColor.TextProperty, new Binding("MainColorSlot"));
        mainRow.Children.Add(mainSpeakerLabel);

        // The button is visible only while CanListenFirstVoice is true. Its click is wired here,
        // not inside the helper.
        var listenMainButton = CreateListenButton(
            "CallView.OverlapRowListenMain",
            "CanListenFirstVoice",
            AppResources.OverlapMenu_Listen);
        listenMainButton.Clicked += OnOverlapRowListenFirstClicked;
        mainRow.Children.Add(listenMainButton);
        layout.Children.Add(mainRow);

        // Same single-line layout as the main speaker line, gated on the second voice.
        var interruptersRow = new FlexLayout
        {
            Wrap = FlexWrap.NoWrap,
            AlignItems = FlexAlignItems.Start,
        };
        Grid.SetRow(interruptersRow, 2);
        Grid.SetColumnSpan(interruptersRow, 3);

        var interruptersLabel = new Label();
        interruptersLabel.SetBinding(Label.TextProperty, new Binding("Interrupters"));
        interruptersLabel.SetValue(VisualElement.StyleProperty, FindTemplateResource("SecondaryLabel"));
        interruptersLabel.LineBreakMode = LineBreakMode.TailTruncation;
        interruptersLabel.MaxLines = 1;
        // Shrink 1 here pairs with the listen button's shrink 0, so long interrupter lists
        // truncate instead of pushing the button out of the row.
        FlexLayout.SetShrink(interruptersLabel, 1f);
        interruptersRow.Children.Add(interruptersLabel);

        var listenVoiceButton = CreateListenButton(
            "CallView.OverlapRowListenVoice",
            "CanListenSecondVoice",
            AppResources.OverlapMenu_ListenVoice);
        listenVoiceButton.Clicked += OnOverlapRowListenVoiceClicked;
        interruptersRow.Children.Add(listenVoiceButton);
        layout.Children.Add(interruptersRow);

        // The note row collapses whenever HasNote is false, because an invisible child takes no
        // height in an Auto row.
        var noteLabel = new Label();
        Grid.SetRow(noteLabel, 3);
        Grid.SetColumnSpan(noteLabel, 3);
        noteLabel.SetBinding(Label.TextProperty, new Binding("Note"));
        noteLabel.SetValue(VisualElement.StyleProperty, FindTemplateResource("MutedLabel"));
        noteLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNote"));
        layout.Children.Add(noteLabel);

        var refinementPanel = new VerticalStackLayout
        {
            Spacing = 4d,
            Margin = new Thickness(0d, 4d, 0d, 0d),
        };
        Grid.SetRow(refinementPanel, 4);
        Grid.SetColumnSpan(refinementPanel, 3);
        // The whole panel is gated on HasRefinedText. The controls inside carry their own
        // conditions, so the panel can be visible while showing only some of its children.
        refinementPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasRefinedText"));

        var refinedTextLabel = new Label { AutomationId = "OverlapCard_RefinedTextLabel" };
        refinedTextLabel.SetBinding(Label.TextProperty, new Binding("RefinedPrompt"));
        refinedTextLabel.SetValue(VisualElement.StyleProperty, FindTemplateResource("MutedLabel"));
        // The prompt and the apply/dismiss buttons share the CanApplyRefinement condition, so they
        // appear and disappear together.
        refinedTextLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanApplyRefinement"));
        refinementPanel.Children.Add(refinedTextLabel);

        var refinementActions = new HorizontalStackLayout { Spacing = 8d };
        refinementActions.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanApplyRefinement"));

        var applyButton = new Button { AutomationId = "OverlapCard_ApplyRefinementButton" };
        applyButton.SetValue(VisualElement.StyleProperty, FindTemplateResource("AccentButton"));
        applyButton.MinimumHeightRequest = 32d;
        applyButton.Padding = new Thickness(8d, 2d);
        applyButton.Text = AppResources.OverlapRefinement_ApplyAction;
        applyButton.Clicked += OnOverlapApplyRefinementClicked;
        refinementActions.Children.Add(applyButton);

        var dismissButton = new Button { AutomationId = "OverlapCard_DismissRefinementButton" };
        dismissButton.SetValue(VisualElement.StyleProperty, FindTemplateResource("FlatButton"));
        dismissButton.MinimumHeightRequest = 32d;
        dismissButton.Padding = new Thickness(8d, 2d);
        dismissButton.Text = AppResources.OverlapRefinement_DismissAction;
        dismissButton.Clicked += OnOverlapDismissRefinementClicked;
        refinementActions.Children.Add(dismissButton);
        refinementPanel.Children.Add(refinementActions);

        // The badge text is fixed. Only its visibility is bound, to IsRefinementApplied,
        // independently of CanApplyRefinement.
        var appliedBadge = new Label { Text = AppResources.OverlapRefinement_Badge };
        appliedBadge.SetValue(VisualElement.StyleProperty, FindTemplateResource("MutedLabel"));
        appliedBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRefinementApplied"));
        refinementPanel.Children.Add(appliedBadge);
        layout.Children.Add(refinementPanel);

        // The card is returned as a plain object; the grid is its only content.
        card.Content = layout;
        return card;
    }

    /// <summary>
    /// The automation id, the binding path that controls visibility and the accessible description
    /// are supplied by the caller. The click handler is left for the caller to attach.
    /// </summary>
    private Button CreateListenButton(string automationId, string visibilityPath, string description)
    {
        var button = new Button { AutomationId = automationId };
        button.SetValue(VisualElement.StyleProperty, FindTemplateResource("FlatButton"));
        button.Text = "▶";
        button.MinimumHeightRequest = 32d;
        // The minimum width and height of 32 together with zero padding keep the ▶ glyph on a
        // square target of at least 32 units.
        button.MinimumWidthRequest = 32d;
        button.Padding = new Thickness(0d);
        button.Margin = new Thickness(4d, 0d, 0d, 0d);
        // A shrink of 0 stops the FlexLayout from squeezing the button. The neighbouring label
        // gives up space instead.
        FlexLayout.SetShrink(button, 0f);
        button.SetBinding(VisualElement.IsVisibleProperty, new Binding(visibilityPath));
        // The same text serves as both the screen reader description and the hover tooltip,
        // because the visible glyph carries no words.
        SemanticProperties.SetDescription(button, description);
        ToolTipProperties.SetText(button, description);
        return button;
    }

    /// <summary>
    /// Lookup order is the page's own ResourceDictionary first, then the application's, so a page
    /// entry overrides an app-wide one with the same key.
    /// </summary>
    private object FindTemplateResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // If there is no current Application, the null-conditional comparison is false and the
        // code falls through to the throw.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        // A missing key is an error at build time. No fallback value is returned.
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
} // CallViewPage
