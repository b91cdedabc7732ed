/*
 * Builds one participant row for the call view in code rather than XAML: an avatar with initials,
 * the name with a listen button, an assign-me button and a menu button. Every changing value comes
 * from bindings by path, so the row shows whichever participant object becomes its binding
 * context. Clicks and a binding-context change go to handlers elsewhere on CallViewPage. Styles
 * are looked up by key in the page resources and then in the application resources, and a missing
 * key throws.
 */
using System.Collections.Generic;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Resources.Strings;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage : ContentPage
{
    /// <summary>
    /// Each call returns a new row with no binding context set. The avatar and the two trailing
    /// buttons size to their content, and the name group takes the remaining width.
    /// </summary>
    private Grid CreateParticipantRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        var avatar = new Border
        {
            Style = FindStyleResource("AvatarBorder"),
            VerticalOptions = LayoutOptions.Center
        };
        // ColorSlot feeds the SpeakerColor attached properties on the avatar fill, the initials
        // ink and the name text, so the three share one participant colour.
        avatar.SetBinding(SpeakerColor.FillProperty, new Binding("ColorSlot"));

        var initials = new Label();
        initials.SetBinding(Label.TextProperty, new Binding("Initials"));
        initials.Style = FindStyleResource("AvatarInitialsLabel");
        initials.SetBinding(SpeakerColor.InkProperty, new Binding("ColorSlot"));

        avatar.Content = initials;
        row.Children.Add(avatar);

        var nameGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 4,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(nameGrid, 1);

        var name = new Label();
        name.SetBinding(Label.TextProperty, new Binding("Name"));
        name.Style = FindStyleResource("ParticipantNameLabel");
        name.VerticalOptions = LayoutOptions.Center;
        name.LineBreakMode = LineBreakMode.TailTruncation;
        name.MaxLines = 1;
        name.SetBinding(SpeakerColor.TextProperty, new Binding("ColorSlot"));
        nameGrid.Children.Add(name);

        var listenButton = new Button();
        // The listen button sits in column 1 of the inner grid, beside the name in column 0.
        Grid.SetColumn(listenButton, 1);
        listenButton.Style = FindStyleResource("FlatButton");
        listenButton.Text = "▶";
        listenButton.MinimumHeightRequest = 32;
        listenButton.MinimumWidthRequest = 32;
        listenButton.Padding = new Thickness(0);
        // The button is hidden whenever CanListen is false.
        listenButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanListen"));
        SemanticProperties.SetDescription(listenButton, AppResources.Speakers_Listen);
        ToolTipProperties.SetText(listenButton, AppResources.Speakers_Listen);
        listenButton.Clicked += OnSpeakerListenClicked;
        nameGrid.Children.Add(listenButton);

        row.Children.Add(nameGrid);

        var assignMeButton = new Button();
        Grid.SetColumn(assignMeButton, 2);
        assignMeButton.Style = FindStyleResource("FlatButton");
        assignMeButton.Text = AppResources.Protocol_AssignMeAction;
        ToolTipProperties.SetText(assignMeButton, AppResources.Protocol_AssignMeTooltip);
        SemanticProperties.SetDescription(assignMeButton, AppResources.Protocol_AssignMeTooltip);
        assignMeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanAssignMe"));
        // This handler lets the page react when the row is rebound to another participant.
        assignMeButton.BindingContextChanged += OnSpeakerAssignMeBindingContextChanged;
        assignMeButton.Clicked += OnSpeakerAssignMeClicked;
        row.Children.Add(assignMeButton);

        var menuButton = new Button();
        Grid.SetColumn(menuButton, 3);
        menuButton.Style = FindStyleResource("FlatButton");
        menuButton.Text = "⋯";
        // The description is bound rather than fixed, so each row's menu is announced with its own
        // text.
        menuButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("MenuDescription"));
        menuButton.Clicked += OnSpeakerMenuClicked;
        row.Children.Add(menuButton);

        return row;
    }

    /// <summary>
    /// Page-level keys win over application-level keys of the same name. A value found under the
    /// key that is not a Style makes the cast throw.
    /// </summary>
    private Style FindStyleResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return (Style)value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return (Style)value;
        // A missing key therefore stops row creation instead of leaving a control unstyled.
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
