/*
 * Builds the settings page's whole visual tree in code: a header with a back button, a notice bar,
 * a hidden read-only banner, and a scrolling column of four cards for recording, appearance,
 * storage and about. Controls the page later reads or updates are kept in fields.
 * InitializeComponent creates them, hooks their events to the page's handlers and places them in
 * the tree. Small helpers make styled labels, two-column rows and spaced buttons. Many status
 * labels and buttons start hidden or disabled.
 */
using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Settings;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Pages;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Every one of these fields is assigned in InitializeComponent, which the constructor calls,
    /// so none is null once construction returns.
    /// </summary>
    private AppNoticeBar NoticeBar;
    private Border ReadOnlyBorder;
    private Label ReadOnlyNoteLabel;
    private Entry MeNameBox;
    private Label MeNameErrorLabel;
    private Label MeNameNoteLabel;
    private Picker MicrophonePicker;
    private Picker SpeakerPicker;
    private Label DevicesNoteLabel;
    private Switch ConsentReminderSwitch;
    private Switch MultipleMicSpeakersSwitch;
    private Switch OverlapsAutoSwitch;
    private Label OverlapsAutoNoteLabel;
    private Picker ThemePicker;
    private Picker LanguagePicker;
    private Switch SaveAudioSwitch;
    private Label SaveAudioNoteLabel;
    private Label SaveAudioErrorLabel;
    private Label EditionLabel;
    private Label VersionLabel;
    private Button CheckUpdatesButton;
    private Label UpdateAutoLabel;
    private Label UpdateStatusLabel;
    private ProgressBar UpdateProgressBar;
    private Label UpdateLastCheckLabel;
    private Label UpdateNotesLabel;
    private Label UpdateEulaLabel;
    private Button UpdateInstallButton;
    private Button UpdateRetryButton;
    private Button UpdateCancelButton;
    private Label UpdateInstallNoteLabel;
    private Label UpdatePageLabel;
    private FlexLayout UpdatePageButtons;
    private Button UpdateCopyPageButton;
    private Label UpdateSourcesLabel;
    private Picker UsageTypePicker;
    private Button RunFirstRunButton;
    private Label RunFirstRunNoteLabel;
    private Button SupportButton;
    private Label SupportAddressLabel;
    private Label SupportFailedLabel;
    private Button SupportCopyButton;

    public SettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The style key must exist in the application resources and hold a Style; otherwise the lookup
    /// or the cast throws while the page is being built.
    /// </summary>
    private static Style StyleFor(string key) => (Style)Application.Current!.Resources[key];

    private static Label StyledLabel(string styleKey, string? text = null, string? automationId = null, bool isVisible = true)
    {
        var label = new Label { Style = StyleFor(styleKey), IsVisible = isVisible };
        // Text is set only when given, so labels filled in later keep their default empty text.
        if (text != null)
            label.Text = text;
        if (automationId != null)
            label.AutomationId = automationId;
        return label;
    }

    private static Grid TwoColumnRow(View left, View right)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
        };
        grid.Add(left);
        // The right view sits in the Auto column and takes its natural width, while the left view
        // fills the remaining Star width.
        grid.Add(right, 1);
        return grid;
    }

    private static Label RowLabel(string text)
    {
        var label = StyledLabel("SecondaryLabel", text);
        label.VerticalOptions = LayoutOptions.Center;
        return label;
    }

    private static Button FlexButton(string automationId, string text, EventHandler clicked)
    {
        // A right and bottom margin of 8 keeps buttons apart when a wrapping FlexLayout moves them
        // onto new lines.
        var button = new Button
        {
            AutomationId = automationId,
            Margin = new Thickness(0, 0, 8, 8),
            Text = text,
        };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Only the last root row is Star, so the header, notice bar and banner stay fixed while the
    /// settings scroll, capped at 860 wide and left-aligned.
    /// </summary>
    private void InitializeComponent()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        // Header
        var backButton = new Button
        {
            AutomationId = "Settings.Back",
            Style = StyleFor("FlatButton"),
            Text = AppResources.Common_Back,
        };
        backButton.Clicked += OnBackClicked;

        var titleLabel = new Label
        {
            Style = StyleFor("TitleLabel"),
            VerticalOptions = LayoutOptions.Center,
            Text = AppResources.Settings_Title,
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        headerGrid.Add(backButton);
        headerGrid.Add(titleLabel, 1);

        var headerBorder = new Border
        {
            Style = StyleFor("PanelBorder"),
            Padding = new Thickness(24, 12),
            Content = headerGrid,
        };

        NoticeBar = new AppNoticeBar { Margin = new Thickness(24, 8, 24, 0) };

        ReadOnlyNoteLabel = StyledLabel("DangerLabel", AppResources.Settings_ReadOnlyNote, "Settings.ReadOnlyNote");
        ReadOnlyBorder = new Border
        {
            Style = StyleFor("DangerBorder"),
            Margin = new Thickness(24, 8, 24, 0),
            IsVisible = false,
            Content = ReadOnlyNoteLabel,
        };

        // Recording
        MeNameBox = new Entry
        {
            AutomationId = "Settings.MeName",
            ReturnType = ReturnType.Done,
        };
        SemanticProperties.SetDescription(MeNameBox, AppResources.Settings_MeName);
        MeNameBox.Completed += OnMeNameCommitted;
        MeNameBox.Unfocused += OnMeNameCommitted;
        MeNameErrorLabel = StyledLabel("DangerLabel", automationId: "Settings.MeNameError", isVisible: false);
        MeNameNoteLabel = StyledLabel("MutedLabel");

        MicrophonePicker = new Picker { AutomationId = "Settings.Microphone" };
        SemanticProperties.SetDescription(MicrophonePicker, AppResources.Settings_Microphone);
        MicrophonePicker.SelectedIndexChanged += OnMicrophoneChanged;

        SpeakerPicker = new Picker { AutomationId = "Settings.Speaker" };
        SemanticProperties.SetDescription(SpeakerPicker, AppResources.Settings_Speaker);
        SpeakerPicker.SelectedIndexChanged += OnSpeakerChanged;
        DevicesNoteLabel = StyledLabel("MutedLabel", AppResources.Settings_DevicesNote, "Settings.DevicesNote", isVisible: false);

        ConsentReminderSwitch = new Switch { AutomationId = "Settings.ConsentReminder" };
        SemanticProperties.SetDescription(ConsentReminderSwitch, AppResources.Settings_ConsentReminder);
        ConsentReminderSwitch.Toggled += OnConsentReminderToggled;

        MultipleMicSpeakersSwitch = new Switch { AutomationId = "Settings_MultipleMicSpeakersSwitch" };
        SemanticProperties.SetDescription(MultipleMicSpeakersSwitch, AppResources.Settings_MultipleMicSpeakersTitle);
        ToolTipProperties.SetText(MultipleMicSpeakersSwitch, AppResources.Settings_MultipleMicSpeakersHint);
        MultipleMicSpeakersSwitch.Toggled += OnMultipleMicSpeakersToggled;

        OverlapsAutoSwitch = new Switch { AutomationId = "Settings.OverlapsAuto", IsEnabled = false };
        SemanticProperties.SetDescription(OverlapsAutoSwitch, AppResources.Settings_OverlapsAuto);
        OverlapsAutoSwitch.Toggled += OnOverlapsAutoToggled;
        OverlapsAutoNoteLabel = StyledLabel("MutedLabel", automationId: "Settings.OverlapsAutoNote");

        var recordingSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                StyledLabel("HeadingLabel", AppResources.Settings_Section_Recording),
                new Border
                {
                    Style = StyleFor("CardBorder"),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 16,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Settings_MeName),
                                    MeNameBox,
                                    MeNameErrorLabel,
                                    MeNameNoteLabel,
                                },
                            },
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Settings_Microphone),
                                    MicrophonePicker,
                                },
                            },
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Settings_Speaker),
                                    SpeakerPicker,
                                    DevicesNoteLabel,
                                },
                            },
                            TwoColumnRow(RowLabel(AppResources.Settings_ConsentReminder), ConsentReminderSwitch),
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    TwoColumnRow(RowLabel(AppResources.Settings_MultipleMicSpeakersTitle), MultipleMicSpeakersSwitch),
                                    StyledLabel("MutedLabel", AppResources.Settings_MultipleMicSpeakersHint),
                                },
                            },
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    TwoColumnRow(RowLabel(AppResources.Settings_OverlapsAuto), OverlapsAutoSwitch),
                                    OverlapsAutoNoteLabel,
                                },
                            },
                        },
                    },
                },
            },
        };

        // Appearance
        ThemePicker = new Picker { AutomationId = "Settings.Theme" };
        SemanticProperties.SetDescription(ThemePicker, AppResources.Settings_Theme);
        ThemePicker.SelectedIndexChanged += OnThemeChanged;

        LanguagePicker = new Picker { AutomationId = "Settings.Language" };
        SemanticProperties.SetDescription(LanguagePicker, AppResources.Settings_Language);
        LanguagePicker.SelectedIndexChanged += OnLanguageChanged;

        var appearanceSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                StyledLabel("HeadingLabel", AppResources.Settings_Section_Appearance),
                new Border
                {
                    Style = StyleFor("CardBorder"),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 16,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Settings_Theme),
                                    ThemePicker,
                                },
                            },
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Settings_Language),
                                    LanguagePicker,
                                    StyledLabel("MutedLabel", AppResources.Settings_LanguageRestart, "Settings.LanguageNote"),
                                },
                            },
                        },
                    },
                },
            },
        };

        // Storage
        SaveAudioSwitch = new Switch { AutomationId = "Settings.SaveAudio", IsEnabled = false };
        SemanticProperties.SetDescription(SaveAudioSwitch, AppResources.Settings_SaveAudio);
        SaveAudioSwitch.Toggled += OnSaveAudioToggled;
        SaveAudioNoteLabel = StyledLabel("MutedLabel", automationId: "Settings.SaveAudioNote");
        SaveAudioErrorLabel = StyledLabel("DangerLabel", automationId: "Settings.SaveAudioError", isVisible: false);

        var storageSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                StyledLabel("HeadingLabel", AppResources.Settings_Section_Storage),
                new Border
                {
                    Style = StyleFor("CardBorder"),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            TwoColumnRow(RowLabel(AppResources.Settings_SaveAudio), SaveAudioSwitch),
                            SaveAudioNoteLabel,
                            SaveAudioErrorLabel,
                        },
                    },
                },
            },
        };

        // About
        EditionLabel = new Label { AutomationId = "Settings.Edition" };

        VersionLabel = StyledLabel("SecondaryLabel", automationId: "Settings.Version");
        VersionLabel.VerticalOptions = LayoutOptions.Center;
        CheckUpdatesButton = new Button
        {
            AutomationId = "Settings.CheckUpdates",
            Text = AppResources.Settings_CheckUpdates,
        };
        CheckUpdatesButton.Clicked += OnCheckUpdatesClicked;

        UpdateAutoLabel = StyledLabel("MutedLabel", AppResources.Settings_UpdateAuto, "Settings.UpdateAuto");
        UpdateStatusLabel = new Label { AutomationId = "Settings.UpdateStatus", IsVisible = false };
        UpdateProgressBar = new ProgressBar { AutomationId = "Settings.UpdateProgress", IsVisible = false };
        UpdateLastCheckLabel = StyledLabel("MutedLabel", automationId: "Settings.UpdateLastCheck", isVisible: false);
        UpdateNotesLabel = StyledLabel("SecondaryLabel", automationId: "Settings.UpdateNotes", isVisible: false);
        UpdateEulaLabel = new Label
        {
            AutomationId = "Settings.UpdateEula",
            IsVisible = false,
            Text = AppResources.Update_NewEula,
        };

        UpdateInstallButton = FlexButton("Settings.UpdateInstall", AppResources.Update_InstallNow, OnUpdateInstallClicked);
        UpdateInstallButton.Style = StyleFor("AccentButton");
        UpdateInstallButton.IsVisible = false;
        UpdateRetryButton = FlexButton("Settings.UpdateRetry", AppResources.Update_Retry, OnUpdateInstallClicked);
        UpdateRetryButton.Style = StyleFor("AccentButton");
        UpdateRetryButton.IsVisible = false;
        UpdateCancelButton = FlexButton("Settings.UpdateCancel", AppResources.Update_Cancel, OnUpdateCancelClicked);
        UpdateCancelButton.IsVisible = false;

        UpdateInstallNoteLabel = StyledLabel("MutedLabel", automationId: "Settings.UpdateInstallNote", isVisible: false);
        UpdatePageLabel = StyledLabel("SecondaryLabel", automationId: "Settings.UpdatePage", isVisible: false);

        UpdateCopyPageButton = FlexButton("Settings.UpdateCopyPage", AppResources.Update_CopyPage, OnUpdateCopyPageClicked);
        UpdatePageButtons = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            IsVisible = false,
            Children =
            {
                UpdateCopyPageButton,
                FlexButton("Settings.UpdateOpenPage", AppResources.Update_OpenPage, OnUpdateOpenPageClicked),
            },
        };

        UpdateSourcesLabel = StyledLabel("MutedLabel", automationId: "Settings.UpdateSources", isVisible: false);

        UsageTypePicker = new Picker { AutomationId = "Settings.UsageType" };
        SemanticProperties.SetDescription(UsageTypePicker, AppResources.FirstRun_Usage_Type);
        UsageTypePicker.SelectedIndexChanged += OnUsageTypeChanged;

        RunFirstRunButton = FlexButton("Settings.RunFirstRun", AppResources.Settings_RunFirstRun, OnRunFirstRunClicked);
        RunFirstRunNoteLabel = StyledLabel("MutedLabel", automationId: "Settings.RunFirstRunNote", isVisible: false);

        SupportButton = new Button
        {
            AutomationId = "Settings.Support",
            HorizontalOptions = LayoutOptions.Start,
            Text = AppResources.Support_Button,
        };
        ToolTipProperties.SetText(SupportButton, AppResources.Support_ButtonHint);
        SemanticProperties.SetHint(SupportButton, AppResources.Support_ButtonHint);
        SupportButton.Clicked += OnSupportClicked;

        SupportAddressLabel = StyledLabel("MutedLabel", automationId: "Settings.SupportAddress");
        SupportFailedLabel = StyledLabel("DangerLabel", automationId: "Settings.SupportFailed", isVisible: false);

        SupportCopyButton = new Button
        {
            AutomationId = "Settings.SupportCopyAddress",
            HorizontalOptions = LayoutOptions.Start,
            IsVisible = false,
            Text = AppResources.Support_CopyAddress,
        };
        SupportCopyButton.Clicked += OnSupportCopyClicked;

        var aboutSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                StyledLabel("HeadingLabel", AppResources.Settings_Section_About),
                new Border
                {
                    Style = StyleFor("CardBorder"),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            EditionLabel,
                            TwoColumnRow(VersionLabel, CheckUpdatesButton),
                            UpdateAutoLabel,
                            UpdateStatusLabel,
                            UpdateProgressBar,
                            UpdateLastCheckLabel,
                            UpdateNotesLabel,
                            UpdateEulaLabel,
                            new FlexLayout
                            {
                                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                                Children = { UpdateInstallButton, UpdateRetryButton, UpdateCancelButton },
                            },
                            UpdateInstallNoteLabel,
                            UpdatePageLabel,
                            UpdatePageButtons,
                            UpdateSourcesLabel,
                            StyledLabel("SecondaryLabel", AppResources.Settings_Copyright, "Settings.Copyright"),
                            StyledLabel("SecondaryLabel", AppResources.Settings_Offline, "Settings.Offline"),
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.FirstRun_Usage_Type),
                                    UsageTypePicker,
                                    StyledLabel("MutedLabel", AppResources.Settings_UsageTypeNote, "Settings.UsageTypeNote"),
                                },
                            },
                            new FlexLayout
                            {
                                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                                Children =
                                {
                                    FlexButton("Settings.OpenEula", AppResources.Settings_OpenEula, OnOpenEulaClicked),
                                    FlexButton("Settings.OpenPrivacy", AppResources.Settings_OpenPrivacy, OnOpenPrivacyClicked),
                                    RunFirstRunButton,
                                },
                            },
                            RunFirstRunNoteLabel,
                            new BoxView { HeightRequest = 1, Margin = new Thickness(0, 8, 0, 0) },
                            new VerticalStackLayout
                            {
                                Spacing = 8,
                                Children =
                                {
                                    StyledLabel("SecondaryLabel", AppResources.Support_Text, "Settings.SupportText"),
                                    SupportButton,
                                    StyledLabel("MutedLabel", AppResources.Support_Note, "Settings.SupportNote"),
                                    SupportAddressLabel,
                                    SupportFailedLabel,
                                    SupportCopyButton,
                                },
                            },
                        },
                    },
                },
            },
        };

        var scrollView = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24),
                Spacing = 24,
                MaximumWidthRequest = 860,
                HorizontalOptions = LayoutOptions.Start,
                Children = { recordingSection, appearanceSection, storageSection, aboutSection },
            },
        };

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
        root.Add(headerBorder, 0, 0);
        root.Add(NoticeBar, 0, 1);
        root.Add(ReadOnlyBorder, 0, 2);
        root.Add(scrollView, 0, 3);

        Content = root;
    }
}
