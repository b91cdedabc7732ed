/*
 * Shows a popup that returns true or false and collects the options for a redo of speaker
 * diarization: which channel to use, whether overlaps are processed, which speaker scope applies
 * and how many speakers to expect. The constructor fills the controls from a RedoDialogView. When
 * the channel changes, UpdateChannelView can fetch new scopes from the view's ScopeProvider, and
 * ShowScope rebuilds the speaker-count radio buttons from the chosen scope. UpdateConfirmState
 * then enables Confirm only when the scope allows it and, for microphone channels, when mic audio
 * exists. Callers read the public properties after the popup closes with true.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Popups;

public partial class RedoDialogPopup : Popup<bool>
{
    /// <summary>
    /// Every speaker-count radio built in ShowScope shares this group, so checking one unchecks the
    /// others.
    /// </summary>
    private const string GroupName = "redo-speakers";
    private const double AutoChoiceHeight = 36;
    private readonly RedoDialogView _view;
    private readonly IFilePickers? _pickers;
    private RedoScopeView _currentScope;

    public RedoDialogPopup(RedoDialogView view, double? maxHeight = null, IFilePickers? pickers = null)
    {
        ArgumentNullException.ThrowIfNull(view);

        InitializeComponent();

        _view = view;
        _pickers = pickers;
        // Set so that _currentScope already holds a scope before ShowScope or UpdateConfirmState
        // run.
        _currentScope = view.Unnamed;
        DialogBody.Limit(BodyScroll, maxHeight);

        OverlapsProcessCheck.IsChecked = view.ProcessOverlaps;
        OverlapsProcessNoteLabel.Text = view.ProcessOverlapsNote ?? string.Empty;
        OverlapsProcessNoteLabel.IsVisible = view.ProcessOverlapsNote is not null;

        ScopeLabel.IsVisible = view.ScopeVisible;
        ScopeLayout.IsVisible = view.ScopeVisible;

        ShowScope(view.Unnamed);
        ScopeUnnamedRadio.CheckedChanged += OnScopeChecked;
        ScopeAllRadio.CheckedChanged += OnScopeChecked;
        // The channel radio is checked before any handler is attached, so this initial selection
        // does not trigger UpdateChannelView.
        switch (view.ChannelTarget)
        {
            case DiarizationChannelTarget.Microphone:
                ChannelMicRadio.IsChecked = true;
                break;
            case DiarizationChannelTarget.Both:
                ChannelBothRadio.IsChecked = true;
                break;
            default:
                ChannelRemoteRadio.IsChecked = true;
                break;
        }
        ChannelRemoteRadio.CheckedChanged += OnChannelChanged;
        ChannelMicRadio.CheckedChanged += OnChannelChanged;
        ChannelBothRadio.CheckedChanged += OnChannelChanged;
        // Called directly because no handler fired for the initial check; it sets
        // SelectedChannelTarget and may replace the scope through ScopeProvider.
        UpdateChannelView();
    }

    /// <summary>
    /// The remote radio maps to Loopback, and so does the case where neither the mic radio nor the
    /// both radio is checked.
    /// </summary>
    public DiarizationChannelTarget SelectedChannelTarget { get; private set; }
        = DiarizationChannelTarget.Loopback;

    public string? MicAudioFilePath { get; private set; }

    public bool CollapseMicRequested { get; private set; }

    /// <summary>
    /// Null when no count is chosen or when the chosen option has a null value.
    /// </summary>
    public int? SelectedSpeakers { get; private set; }

    public SpeakerNamePolicy SelectedSpeakerNames { get; private set; }

    public bool ProcessOverlaps => OverlapsProcessCheck.IsChecked;

    private void OnOverlapsProcessLabelTapped(object? sender, TappedEventArgs e)
    {
        OverlapsProcessCheck.IsChecked = !OverlapsProcessCheck.IsChecked;
    }

    private void ShowScope(RedoScopeView scope)
    {
        _currentScope = scope;
        SelectedSpeakerNames = scope.Names;
        TextLabel.Text = scope.Text;
        ResetWarningLabel.Text = scope.Warning ?? string.Empty;
        ResetWarningLabel.IsVisible = scope.Warning is not null;

        // Keeps the earlier count if the new scope still offers it. For example, 3 stays selected
        // when the new choices include 3; otherwise it becomes null, which checks the null-valued
        // choice if there is one.
        var selected = scope.Choices.Any(choice => choice.Value == SelectedSpeakers)
            ? SelectedSpeakers
            : null;
        SpeakersLayout.Clear();
        foreach (var choice in scope.Choices)
        {
            var radio = new RadioButton
            {
                Content = choice.Title,
                Value = choice.Value,
                GroupName = GroupName,
                IsChecked = choice.Value == selected
            };
            // The null-valued choice gets a full-width flex basis (1 as a relative basis) and a
            // fixed height, while numeric choices use the compact style.
            if (choice.Value is null)
            {
                FlexLayout.SetBasis(radio, new FlexBasis(1, true));
                radio.HeightRequest = AutoChoiceHeight;
            }
            else
            {
                radio.SetDynamicResource(StyleProperty, "CompactRadioButton");
            }

            // Attached after IsChecked is set in the initializer, so building the radios does not
            // change SelectedSpeakers.
            radio.CheckedChanged += OnChoiceChecked;
            SpeakersLayout.Add(radio);
        }

        SelectedSpeakers = selected;
        HintLabel.Text = scope.Hint ?? string.Empty;
        HintLabel.IsVisible = scope.Hint is not null;
        OverlapsWarningLabel.Text = scope.OverlapsWarning;
        UpdateConfirmState();
    }

    private void UpdateChannelView()
    {
        var remote = ChannelRemoteRadio.IsChecked;
        var mic = ChannelMicRadio.IsChecked;
        var both = ChannelBothRadio.IsChecked;
        // The mic radio takes precedence over the both radio, and anything else falls back to
        // Loopback.
        SelectedChannelTarget = mic
            ? DiarizationChannelTarget.Microphone
            : both
                ? DiarizationChannelTarget.Both
                : DiarizationChannelTarget.Loopback;

        if (_view.ScopeProvider is not null)
        {
            var (unnamed, all, scopeVisible) = _view.ScopeProvider(SelectedChannelTarget);
            ScopeLabel.IsVisible = scopeVisible;
            ScopeLayout.IsVisible = scopeVisible;
            // Reuses the current state of the scope radios to pick between the fresh unnamed and
            // all scopes for this channel.
            _currentScope = ScopeAllRadio.IsChecked ? all : unnamed;
            ShowScope(_currentScope);
        }

        var micSelected = mic || both;
        MicAudioSection.IsVisible = micSelected;
        CollapseMicToMeButton.IsVisible = micSelected;
        if (micSelected)
        {
            // A picked file counts as mic audio even when the view reports none, and once audio is
            // available the pick button is hidden.
            var hasMicAudio = _view.HasMicAudio || !string.IsNullOrWhiteSpace(MicAudioFilePath);
            MicAudioInfoLabel.Text = string.IsNullOrWhiteSpace(MicAudioFilePath)
                ? _view.MicAudioInfo ?? string.Empty
                : Path.GetFileName(MicAudioFilePath);
            PickMicAudioButton.IsVisible = !hasMicAudio;
        }

        UpdateConfirmState();
    }

    private void UpdateConfirmState()
    {
        // Targets without the microphone never need mic audio, so for them only CanConfirm
        // decides.
        var micAudioPresent = SelectedChannelTarget is DiarizationChannelTarget.Microphone or DiarizationChannelTarget.Both
            ? _view.HasMicAudio || !string.IsNullOrWhiteSpace(MicAudioFilePath)
            : true;
        ConfirmButton.IsEnabled = _currentScope.CanConfirm && micAudioPresent;
    }

    private void OnChannelChanged(object? sender, CheckedChangedEventArgs e)
    {
        // CheckedChanged fires on both the radio being unchecked and the one being checked, so
        // acting only on the checked one avoids running the update twice.
        if (e.Value)
        {
            UpdateChannelView();
        }
    }

    /// <summary>
    /// This is an async void handler, so any failure is swallowed here and does not escape.
    /// </summary>
    private async void OnPickMicAudioClicked(object? sender, EventArgs e)
    {
        if (_pickers is null)
        {
            return;
        }

        try
        {
            var paths = await _pickers.PickOpenFilesAsync(
                [".wav", ".opus", ".ogg", ".mp3", ".flac", ".m4a"]);
            if (paths.Count > 0)
            {
                // Only the first picked file is used.
                MicAudioFilePath = paths[0];
                UpdateChannelView();
            }
        }
        catch (Exception)
        {
            // Ignored; the user can retry or cancel the dialog.
        }
    }

    private async void OnCollapseMicToMeClicked(object? sender, EventArgs e)
    {
        // Closes with true just like Confirm, so callers must check CollapseMicRequested to tell
        // the two apart.
        CollapseMicRequested = true;
        await CloseAsync(true);
    }

    private void OnScopeChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (!e.Value || sender is not RadioButton radio)
        {
            return;
        }

        // When a ScopeProvider exists, its channel-specific scopes are used instead of the view's
        // fixed Unnamed and All.
        if (_view.ScopeProvider is not null)
        {
            var (unnamed, all, _) = _view.ScopeProvider(SelectedChannelTarget);
            ShowScope(ReferenceEquals(radio, ScopeAllRadio) ? all : unnamed);
            return;
        }

        ShowScope(ReferenceEquals(radio, ScopeAllRadio) ? _view.All : _view.Unnamed);
    }

    private void OnChoiceChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (e.Value && sender is RadioButton { Value: var value })
        {
            // The null-valued choice gives null through the as int? cast.
            SelectedSpeakers = value as int?;
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        await CloseAsync(true);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CloseAsync(false);
    }
}
