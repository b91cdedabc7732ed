/*
 * A popup that asks how a session should be retranscribed, closing with true on confirm and false
 * on cancel. The constructor takes a view description, or builds one from RetranscribeDialogLogic,
 * and shows either the channel-selection section or the external-audio section, seeding the
 * radios, checkbox and labels. Checking a channel radio or picking a file asks the logic again
 * whether Confirm may be enabled. After the popup closes, the caller reads Options, which the
 * logic builds from the same availability, channel, diarize flag and file path.
 */
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.Resources.Strings;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;

namespace torraVik.WinApp.Popups;

public partial class RetranscribeDialogPopup : Popup<bool>
{
    private readonly RetranscribeDialogView _view;
    private readonly SessionAudioAvailability _availability;
    private readonly IFilePickers? _pickers;

    /// <summary>
    /// Derives the view from the availability itself. Without pickers, the pick button does
    /// nothing.
    /// </summary>
    public RetranscribeDialogPopup(SessionAudioAvailability availability, IFilePickers? pickers = null)
        : this(RetranscribeDialogLogic.CreateView(availability), availability, pickers)
    {
    }

    public RetranscribeDialogPopup(RetranscribeDialogView view, SessionAudioAvailability availability, IFilePickers? pickers = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(availability);
        InitializeComponent();
        _view = view;
        _availability = availability;
        _pickers = pickers;

        WarningLabel.Text = view.WarningText;
        AutoDiarizeCheck.IsChecked = view.AutoDiarizeDefault;

        if (view.IsExternalAudioMode)
        {
            ChannelsSection.IsVisible = false;
            ExternalAudioSection.IsVisible = true;
            // A null notice leaves the label with whatever text it already has.
            if (view.MissingAudioNoticeText != null)
            {
                MissingAudioNoticeLabel.Text = view.MissingAudioNoticeText;
            }
        }
        else
        {
            ChannelsSection.IsVisible = true;
            ExternalAudioSection.IsVisible = false;

            ChannelBothRadio.IsEnabled = view.CanSelectBoth;
            ChannelLoopbackRadio.IsEnabled = view.CanSelectLoopback;
            ChannelMicRadio.IsEnabled = view.CanSelectMicrophone;

            // Any channel other than Microphone or Loopback falls back to the Both radio.
            switch (view.DefaultTargetChannel)
            {
                case RetranscriptionTargetChannel.Microphone:
                    ChannelMicRadio.IsChecked = true;
                    break;
                case RetranscriptionTargetChannel.Loopback:
                    ChannelLoopbackRadio.IsChecked = true;
                    break;
                default:
                    ChannelBothRadio.IsChecked = true;
                    break;
            }

            // Handlers are attached only after the defaults are set, so seeding the radios does
            // not trigger them. The call at the end of the constructor sets the initial Confirm
            // state instead.
            ChannelBothRadio.CheckedChanged += OnChannelCheckedChanged;
            ChannelLoopbackRadio.CheckedChanged += OnChannelCheckedChanged;
            ChannelMicRadio.CheckedChanged += OnChannelCheckedChanged;
        }

        UpdateConfirmState();
    }

    /// <summary>
    /// If no radio is checked, for example in external-audio mode, this yields Both.
    /// </summary>
    public RetranscriptionTargetChannel SelectedTargetChannel =>
        ChannelMicRadio.IsChecked ? RetranscriptionTargetChannel.Microphone :
        ChannelLoopbackRadio.IsChecked ? RetranscriptionTargetChannel.Loopback :
        RetranscriptionTargetChannel.Both;

    public bool AutoDiarize => AutoDiarizeCheck.IsChecked;

    public string? ExternalAudioFilePath { get; private set; }

    public RetranscriptionOptions Options =>
        RetranscribeDialogLogic.BuildOptions(_availability, SelectedTargetChannel, AutoDiarize, ExternalAudioFilePath);

    private void UpdateConfirmState()
    {
        ConfirmButton.IsEnabled = RetranscribeDialogLogic.CanConfirm(_availability, SelectedTargetChannel, ExternalAudioFilePath);
    }

    private void OnChannelCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Only the newly checked radio triggers a recheck, so events with a false value are
        // ignored.
        if (e.Value)
        {
            UpdateConfirmState();
        }
    }

    private void OnAutoDiarizeLabelTapped(object? sender, TappedEventArgs e)
    {
        AutoDiarizeCheck.IsChecked = !AutoDiarizeCheck.IsChecked;
    }

    private async void OnPickExternalAudioClicked(object? sender, EventArgs e)
    {
        // Without a picker service, the dialog cannot acquire an external file.
        if (_pickers is null)
        {
            return;
        }

        try
        {
            var files = await _pickers.PickOpenFilesAsync([".wav", ".opus", ".ogg", ".mp3", ".flac", ".m4a"]);
            // Only the first chosen file is used. An empty result keeps any previously picked
            // path.
            if (files.Count > 0)
            {
                ExternalAudioFilePath = files[0];
                ExternalAudioFileLabel.Text = Path.GetFileName(ExternalAudioFilePath);
                ExternalAudioFileLabel.IsVisible = true;
                UpdateConfirmState();
            }
        }
        catch (Exception)
        {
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
