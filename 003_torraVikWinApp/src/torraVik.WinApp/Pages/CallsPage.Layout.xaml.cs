/*
 * Builds the calls page's whole visual tree in code: a four-row root grid with a header of
 * recording controls, a stack of banners, a search-and-filter row, and a content area whose views
 * all share one cell. InitializeComponent creates each control, keeps the ones later code must
 * show, hide or fill in fields, and wires their events to the page's handlers. The factory methods
 * below are wrapped in DataTemplate objects, so they run once per realized row or group header and
 * rely on binding by property name to whatever item they are given. Styles are resolved through
 * FindStyle when each control is created.
 */
using torraVik.WinApp.Controls;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using CommunityToolkit.Maui.Markup;
using Grid = Microsoft.Maui.Controls.Grid;
using Border = Microsoft.Maui.Controls.Border;
using Picker = Microsoft.Maui.Controls.Picker;
using Switch = Microsoft.Maui.Controls.Switch;
using AotCollectionView = torraVik.WinApp.Controls.AotCollectionView;
using CommunityToolkit.Maui.Layouts;
using AotButton = torraVik.WinApp.Controls.AotButton;
using Button = Microsoft.Maui.Controls.Button;
using Style = Microsoft.Maui.Controls.Style;
using DataTemplate = Microsoft.Maui.Controls.DataTemplate;
using Application = Microsoft.Maui.Controls.Application;
using Thickness = Microsoft.Maui.Thickness;
using GridLength = Microsoft.Maui.GridLength;
using RowDefinition = Microsoft.Maui.Controls.RowDefinition;
using ColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;

namespace torraVik.WinApp.Pages;

public partial class CallsPage : ContentPage, IRecordingStartUi
{
    /// <summary>
    /// Assigned only in InitializeComponent and null before it runs, so any code that shows, hides
    /// or fills these controls depends on it having been called first.
    /// </summary>
    private Switch MultipleMicSpeakersSwitch;
    private Button StartRecordingButton;
    private UpdateBar UpdateBarControl;
    private Border SettingsResetBorder;
    private Border ModelsBorder;
    private Border StoreErrorBorder;
    private Label StoreErrorLabel;
    private Border NoticeBorder;
    private Label NoticeLabel;
    private AppNoticeBar NoticeBar;
    private ContentView SupportBanner;
    private Button SupportBannerButton;
    private ContentView SupportFailed;
    private Label SupportFailedLabel;
    private Button SupportCopyButton;
    private Grid SearchRow;
    private Entry SearchBox;
    private Picker PeriodPicker;
    private Picker ParticipantPicker;
    private Label LoadingLabel;
    private Label MigratingLabel;
    private Label EmptyHintLabel;
    private AotCollectionView CallList;
    private Grid SearchPanel;
    private Label SearchSummaryLabel;
    private Label SearchTruncatedLabel;
    private AotCollectionView SearchResultList;
    private Label NothingFoundLabel;

    /// <summary>
    /// Looks in the page's own resources first, then the application's, so a page-level style wins
    /// over a shared one with the same key; returns null when neither has the key or the value is
    /// not a Style, leaving the control with its default look instead of throwing.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local))
            return local as Style;
        if (Application.Current is { } app && app.Resources.TryGetValue(key, out var shared))
            return shared as Style;
        return null;
    }

    /// <summary>
    /// Root rows are Auto, Auto, Auto, Star, so the content area takes whatever height the header,
    /// banners and search row leave. Every child of contentGrid sits in the same cell and overlaps
    /// the others, so visibility alone decides what shows. LoadingLabel is the only one visible at
    /// first. Most banners also start hidden.
    /// </summary>
    private void InitializeComponent()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };

        // Header
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        headerGrid.Add(new Label
        {
            Text = "torraVik",
            Style = FindStyle("LogoLabel"),
            VerticalOptions = LayoutOptions.Center,
        });

        var micStack = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        micStack.Add(new Label
        {
            Style = FindStyle("SecondaryLabel"),
            VerticalOptions = LayoutOptions.Center,
            Text = AppResources.Recording_MultipleMicSpeakersToggle,
        });
        MultipleMicSpeakersSwitch = new Switch
        {
            AutomationId = "Main_MultipleMicSpeakersSwitch",
            VerticalOptions = LayoutOptions.Center,
        };
        ToolTipProperties.SetText(MultipleMicSpeakersSwitch, AppResources.Recording_MultipleMicSpeakersHint);
        SemanticProperties.SetDescription(MultipleMicSpeakersSwitch, AppResources.Recording_MultipleMicSpeakersToggle);
        SemanticProperties.SetHint(MultipleMicSpeakersSwitch, AppResources.Recording_MultipleMicSpeakersHint);
        MultipleMicSpeakersSwitch.Toggled += OnMultipleMicSpeakersToggled;
        micStack.Add(MultipleMicSpeakersSwitch);
        headerGrid.Add(micStack, 1);

        var settingsButton = new Button
        {
            AutomationId = "Calls.Settings",
            Text = AppResources.Calls_Settings,
        };
        settingsButton.Clicked += OnSettingsClicked;
        headerGrid.Add(settingsButton, 2);

        StartRecordingButton = new Button
        {
            AutomationId = "Calls.StartRecording",
            Style = FindStyle("AccentButton"),
            Text = AppResources.Calls_StartRecording,
        };
        StartRecordingButton.Clicked += OnStartRecordingClicked;
        headerGrid.Add(StartRecordingButton, 3);

        var headerBorder = new Border
        {
            Style = FindStyle("PanelBorder"),
            Padding = new Thickness(24, 12),
            Content = headerGrid,
        };
        root.Add(headerBorder, 0, 0);

        // Banners
        var bannerStack = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(24, 12, 24, 0),
        };

        UpdateBarControl = new UpdateBar();
        bannerStack.Add(UpdateBarControl);

        var settingsResetGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        settingsResetGrid.Add(new Label
        {
            AutomationId = "Calls.SettingsResetBanner",
            VerticalOptions = LayoutOptions.Center,
            Text = AppResources.Calls_SettingsResetBanner,
        });
        var settingsResetDismiss = new Button
        {
            AutomationId = "Calls.SettingsResetDismiss",
            Style = FindStyle("FlatButton"),
            Text = AppResources.Common_Close,
        };
        settingsResetDismiss.Clicked += OnSettingsResetDismissClicked;
        settingsResetGrid.Add(settingsResetDismiss, 1);
        SettingsResetBorder = new Border
        {
            Style = FindStyle("SoftAccentBorder"),
            IsVisible = false,
            Content = settingsResetGrid,
        };
        bannerStack.Add(SettingsResetBorder);

        var modelsButton = new Button
        {
            AutomationId = "Calls.ModelsBanner",
            Style = FindStyle("FlatButton"),
            HorizontalOptions = LayoutOptions.Fill,
            Text = AppResources.Calls_ModelsBanner,
        };
        modelsButton.Clicked += OnModelsBannerClicked;
        ModelsBorder = new Border
        {
            Style = FindStyle("SoftAccentBorder"),
            IsVisible = false,
            Padding = new Thickness(4),
            Content = modelsButton,
        };
        bannerStack.Add(ModelsBorder);

        var storeErrorGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        StoreErrorLabel = new Label
        {
            AutomationId = "Calls.StoreError",
            Style = FindStyle("DangerLabel"),
            VerticalOptions = LayoutOptions.Center,
        };
        storeErrorGrid.Add(StoreErrorLabel);
        var storeRetryButton = new Button
        {
            AutomationId = "Calls.StoreRetry",
            Text = AppResources.Common_Retry,
        };
        storeRetryButton.Clicked += OnStoreRetryClicked;
        storeErrorGrid.Add(storeRetryButton, 1);
        StoreErrorBorder = new Border
        {
            Style = FindStyle("DangerBorder"),
            IsVisible = false,
            Content = storeErrorGrid,
        };
        bannerStack.Add(StoreErrorBorder);

        NoticeLabel = new Label { AutomationId = "Calls.Notice" };
        NoticeBorder = new Border
        {
            Style = FindStyle("SoftAccentBorder"),
            IsVisible = false,
            Content = NoticeLabel,
        };
        bannerStack.Add(NoticeBorder);

        NoticeBar = new AppNoticeBar();
        bannerStack.Add(NoticeBar);

        var supportBannerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        supportBannerGrid.Add(new Label
        {
            AutomationId = "Calls.SupportBannerText",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            Text = AppResources.Support_BannerText,
        });
        var supportBannerButtons = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        SupportBannerButton = new Button
        {
            AutomationId = "Calls.SupportBannerSupport",
            Text = AppResources.Support_Button,
        };
        ToolTipProperties.SetText(SupportBannerButton, AppResources.Support_ButtonHint);
        SemanticProperties.SetHint(SupportBannerButton, AppResources.Support_ButtonHint);
        SupportBannerButton.Clicked += OnSupportBannerSupportClicked;
        supportBannerButtons.Add(SupportBannerButton);
        var supportBannerClose = new Button
        {
            AutomationId = "Calls.SupportBannerClose",
            Style = FindStyle("FlatButton"),
            Text = AppResources.Common_Close,
        };
        ToolTipProperties.SetText(supportBannerClose, AppResources.Support_CloseHint);
        SemanticProperties.SetHint(supportBannerClose, AppResources.Support_CloseHint);
        supportBannerClose.Clicked += OnSupportBannerCloseClicked;
        supportBannerButtons.Add(supportBannerClose);
        supportBannerGrid.Add(supportBannerButtons, 1);
        SupportBanner = new ContentView
        {
            AutomationId = "Calls.SupportBanner",
            IsVisible = false,
            Content = new Border
            {
                Style = FindStyle("SoftAccentBorder"),
                Padding = new Thickness(16, 8),
                Content = supportBannerGrid,
            },
        };
        bannerStack.Add(SupportBanner);

        var supportFailedGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        SupportFailedLabel = new Label
        {
            AutomationId = "Calls.SupportFailedText",
            Style = FindStyle("DangerLabel"),
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        supportFailedGrid.Add(SupportFailedLabel);
        var supportFailedButtons = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        SupportCopyButton = new Button
        {
            AutomationId = "Calls.SupportCopyAddress",
            Text = AppResources.Support_CopyAddress,
        };
        SupportCopyButton.Clicked += OnSupportCopyClicked;
        supportFailedButtons.Add(SupportCopyButton);
        var supportFailedClose = new Button
        {
            AutomationId = "Calls.SupportFailedClose",
            Style = FindStyle("FlatButton"),
            Text = AppResources.Common_Close,
        };
        supportFailedClose.Clicked += OnSupportFailedCloseClicked;
        supportFailedButtons.Add(supportFailedClose);
        supportFailedGrid.Add(supportFailedButtons, 1);
        SupportFailed = new ContentView
        {
            AutomationId = "Calls.SupportFailed",
            IsVisible = false,
            Content = new Border
            {
                Style = FindStyle("DangerBorder"),
                Padding = new Thickness(16, 8),
                Content = supportFailedGrid,
            },
        };
        bannerStack.Add(SupportFailed);

        root.Add(bannerStack, 0, 1);

        // Search and filters
        SearchRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(new GridLength(200)),
            },
            ColumnSpacing = 8,
            Padding = new Thickness(24, 12, 24, 8),
        };
        SearchBox = new Entry
        {
            AutomationId = "Calls.SearchBox",
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
            Placeholder = AppResources.Calls_SearchPlaceholder,
        };
        SearchBox.TextChanged += OnSearchTextChanged;
        SearchRow.Add(SearchBox);
        PeriodPicker = new Picker
        {
            AutomationId = "Calls.Period",
            Title = AppResources.Calls_PeriodTitle,
        };
        PeriodPicker.SelectedIndexChanged += OnPeriodChanged;
        SearchRow.Add(PeriodPicker, 1);
        ParticipantPicker = new Picker
        {
            AutomationId = "Calls.Participant",
            Title = AppResources.Calls_ParticipantTitle,
        };
        SemanticProperties.SetDescription(ParticipantPicker, AppResources.Calls_ParticipantTitle);
        ParticipantPicker.SelectedIndexChanged += OnParticipantChanged;
        SearchRow.Add(ParticipantPicker, 2);
        root.Add(SearchRow, 0, 2);

        // Content
        var contentGrid = new Grid();

        LoadingLabel = new Label
        {
            Style = FindStyle("MutedLabel"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Text = AppResources.Calls_Loading,
        };
        contentGrid.Add(LoadingLabel);

        MigratingLabel = new Label
        {
            AutomationId = "Calls.StoreMigrating",
            Style = FindStyle("MutedLabel"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
            Text = AppResources.Store_Migrating,
        };
        contentGrid.Add(MigratingLabel);

        EmptyHintLabel = new Label
        {
            AutomationId = "Calls.EmptyHint",
            Style = FindStyle("SecondaryLabel"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
            Text = AppResources.Calls_EmptyHint,
        };
        contentGrid.Add(EmptyHintLabel);

        CallList = new AotCollectionView
        {
            AutomationId = "Calls.List",
            IsGrouped = true,
            SelectionMode = SelectionMode.None,
            IsVisible = false,
        };
        CallList.GroupHeaderTemplate = new DataTemplate(() =>
        {
            var header = new Label
            {
                Style = FindStyle("GroupHeaderLabel"),
                Padding = new Thickness(24, 16, 24, 4),
            };
            header.SetBinding(Label.TextProperty, "Title");
            return header;
        });
        CallList.ItemTemplate = new DataTemplate(CreateCallCard);
        contentGrid.Add(CallList);

        SearchPanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            IsVisible = false,
        };
        SearchSummaryLabel = new Label
        {
            AutomationId = "Calls.SearchSummary",
            Style = FindStyle("SecondaryLabel"),
            Padding = new Thickness(24, 4),
        };
        SearchPanel.Add(SearchSummaryLabel);
        SearchTruncatedLabel = new Label
        {
            Style = FindStyle("MutedLabel"),
            Padding = new Thickness(24, 0, 24, 4),
            IsVisible = false,
        };
        SearchPanel.Add(SearchTruncatedLabel, 0, 1);
        SearchResultList = new AotCollectionView
        {
            AutomationId = "Calls.SearchResults",
            IsGrouped = true,
            SelectionMode = SelectionMode.None,
        };
        SearchResultList.GroupHeaderTemplate = new DataTemplate(CreateSearchGroupHeader);
        SearchResultList.ItemTemplate = new DataTemplate(CreateSearchHit);
        SearchPanel.Add(SearchResultList, 0, 2);
        contentGrid.Add(SearchPanel);

        NothingFoundLabel = new Label
        {
            AutomationId = "Calls.NothingFound",
            Style = FindStyle("SecondaryLabel"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(24, 48),
            IsVisible = false,
        };
        contentGrid.Add(NothingFoundLabel);

        root.Add(contentGrid, 0, 3);

        Content = root;
    }

    private object CreateCallCard()
    {
        var card = new Border
        {
            Style = FindStyle("CardBorder"),
            Margin = new Thickness(24, 4),
        };
        // Raised each time the card receives an item; the factory itself runs before any item is
        // bound, so per-item setup has to happen in this handler.
        card.BindingContextChanged += OnCardBindingContextChanged;
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnCardTapped;
        card.GestureRecognizers.Add(tap);

        // Rows hold the title line, meta, participant chips and first utterance. The title column
        // is Star while badge and menu are Auto, so a long title gives way before they do.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            RowSpacing = 4,
        };

        // One line with tail truncation keeps every card's title row the same height.
        var title = new Label
        {
            Style = FindStyle("HeadingLabel"),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        title.SetBinding(Label.TextProperty, "Title");
        grid.Add(title);

        var badgeLabel = new Label { Style = FindStyle("BadgeLabel") };
        badgeLabel.SetBinding(Label.TextProperty, "BadgeText");
        var badge = new Border
        {
            Style = FindStyle("BadgeBorder"),
            Content = badgeLabel,
        };
        // Bound to HasBadge, so cards without a badge show nothing in the badge column.
        badge.SetBinding(VisualElement.IsVisibleProperty, "HasBadge");
        grid.Add(badge, 1);

        var menuButton = new Button
        {
            AutomationId = "Calls.CardMenu",
            Style = FindStyle("FlatButton"),
            Text = "⋯",
        };
        SemanticProperties.SetDescription(menuButton, AppResources.A11y_CallMenu);
        menuButton.Clicked += OnCardMenuClicked;
        grid.Add(menuButton, 2);

        var meta = new Label { Style = FindStyle("MutedLabel") };
        meta.SetBinding(Label.TextProperty, "Meta");
        grid.Add(meta, 0, 1);
        // Spans all three columns so the meta text is not squeezed into the title column.
        Grid.SetColumnSpan(meta, 3);

        // Wrap lets chips flow onto extra lines. ItemsSource is the item's Participants, and each
        // chip is built by CreateParticipantChip.
        var participants = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        participants.SetBinding(BindableLayout.ItemsSourceProperty, "Participants");
        BindableLayout.SetItemTemplate(participants, new DataTemplate(CreateParticipantChip));
        grid.Add(participants, 0, 2);
        Grid.SetColumnSpan(participants, 3);

        var firstUtterance = new Label
        {
            Style = FindStyle("SecondaryLabel"),
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        firstUtterance.SetBinding(Label.TextProperty, "FirstUtterance");
        // Cards without a first utterance hide this label, so the Auto row takes up no height.
        firstUtterance.SetBinding(VisualElement.IsVisibleProperty, "HasFirstUtterance");
        grid.Add(firstUtterance, 0, 3);
        Grid.SetColumnSpan(firstUtterance, 3);

        card.Content = grid;
        return card;
    }

    /// <summary>
    /// A single ColorSlot value drives three attached properties: ink for the initials, fill for
    /// the avatar and text color for the name. This keeps each participant's parts in one matching
    /// color.
    /// </summary>
    private object CreateParticipantChip()
    {
        var chip = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(0, 2, 12, 2),
        };

        var initials = new Label { Style = FindStyle("AvatarInitialsLabel") };
        initials.SetBinding(Label.TextProperty, "Initials");
        initials.SetBinding(SpeakerColor.InkProperty, "ColorSlot");

        var avatar = new Border
        {
            Style = FindStyle("AvatarBorder"),
            Content = initials,
        };
        avatar.SetBinding(SpeakerColor.FillProperty, "ColorSlot");
        chip.Add(avatar);

        var name = new Label
        {
            Style = FindStyle("ParticipantNameLabel"),
            VerticalOptions = LayoutOptions.Center,
        };
        name.SetBinding(Label.TextProperty, "Name");
        name.SetBinding(SpeakerColor.TextProperty, "ColorSlot");
        chip.Add(name);

        return chip;
    }

    /// <summary>
    /// Tapping anywhere in the header, title or meta, raises OnSearchGroupTapped with the header's
    /// bound group as context.
    /// </summary>
    private object CreateSearchGroupHeader()
    {
        var header = new VerticalStackLayout
        {
            Padding = new Thickness(24, 16, 24, 4),
            Spacing = 2,
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnSearchGroupTapped;
        header.GestureRecognizers.Add(tap);

        var title = new Label { Style = FindStyle("HeadingLabel") };
        title.SetBinding(Label.TextProperty, "Title");
        header.Add(title);

        var meta = new Label { Style = FindStyle("MutedLabel") };
        meta.SetBinding(Label.TextProperty, "Meta");
        header.Add(meta);

        return header;
    }

    private object CreateSearchHit()
    {
        // Columns are Auto for the timecode, a fixed 140 for the speaker and Star for the text.
        // The fixed width lines up speaker names across hits, and names longer than it are
        // truncated to one line.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(140)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
            Padding = new Thickness(24, 6),
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnSearchHitTapped;
        row.GestureRecognizers.Add(tap);

        var timecode = new Label
        {
            Style = FindStyle("TimecodeLabel"),
            VerticalOptions = LayoutOptions.Start,
        };
        timecode.SetBinding(Label.TextProperty, "Timecode");
        row.Add(timecode);

        var speaker = new Label
        {
            Style = FindStyle("ParticipantNameLabel"),
            VerticalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        speaker.SetBinding(Label.TextProperty, "Speaker");
        speaker.SetBinding(SpeakerColor.TextProperty, "ColorSlot");
        row.Add(speaker, 1);

        // Text and Highlights are bound separately, so the label receives the plain text together
        // with its highlight data.
        var text = new HighlightedLabel();
        text.SetBinding(HighlightedLabel.SourceProperty, "Text");
        text.SetBinding(HighlightedLabel.HighlightsProperty, "Highlights");
        row.Add(text, 2);

        return row;
    }
}
