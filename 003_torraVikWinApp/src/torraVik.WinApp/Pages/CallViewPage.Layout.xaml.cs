/*
 * Builds the call page's whole control tree in code, wiring each control's events to handlers and
 * resolving styles from page resources, then application resources.
 */
namespace torraVik.WinApp.Pages {
    using global::System.Collections.Generic;
    using global::Microsoft.Maui;
    using global::Microsoft.Maui.Controls;
    using global::Microsoft.Maui.Layouts;
    using global::torraVik.WinApp.Controls;
    using global::torraVik.WinApp.Resources.Strings;

    public partial class CallViewPage : global::Microsoft.Maui.Controls.ContentPage {

        private void InitializeComponent() {
            NavigationPage.SetHasNavigationBar(this, false);

            var normalRow = new DataTemplate(() => this.CreateNormalRow());
            this.Resources["NormalRow"] = normalRow;
            var editingRow = new DataTemplate(() => this.CreateEditRow());
            this.Resources["EditingRow"] = editingRow;
            var secondVoiceRow = new DataTemplate(() => this.CreateSecondVoiceRow());
            this.Resources["SecondVoiceRow"] = secondVoiceRow;
            var overlapRow = new DataTemplate(() => this.CreateOverlapRowView());
            this.Resources["OverlapRow"] = overlapRow;
            var rowSelector = new ProtocolRowTemplateSelector {
                Normal = normalRow,
                Editing = editingRow,
                SecondVoice = secondVoiceRow,
            };
            this.Resources["RowSelector"] = rowSelector;

            var rootGrid = new Grid {
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
            };

            // Header
            var headerBorder = new Border {
                Style = LookupStyle("PanelBorder"),
                Padding = new Thickness(24, 12),
            };
            Grid.SetRow(headerBorder, 0);
            var headerGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 12,
            };
            var backButton = new Button {
                AutomationId = "CallView.Back",
                Style = LookupStyle("FlatButton"),
                Text = AppResources.Common_Back,
            };
            backButton.Clicked += OnBackClicked;
            headerGrid.Children.Add(backButton);

            var titleStack = new VerticalStackLayout {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 4,
            };
            Grid.SetColumn(titleStack, 1);

            TitleRow = new FlexLayout {
                Wrap = FlexWrap.NoWrap,
                AlignItems = FlexAlignItems.Start,
            };
            TitleLabel = new Label {
                AutomationId = "CallView.Title",
                Style = LookupStyle("TitleLabel"),
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            };
            FlexLayout.SetShrink(TitleLabel, 1f);
            var titleTap = new TapGestureRecognizer();
            titleTap.Tapped += OnTitleTapped;
            TitleLabel.GestureRecognizers.Add(titleTap);
            TitleRow.Children.Add(TitleLabel);

            RenameButton = new Button {
                AutomationId = "CallView.Rename",
                Style = LookupStyle("FlatButton"),
                Margin = new Thickness(4, 0, 0, 0),
                Text = "✎",
            };
            FlexLayout.SetShrink(RenameButton, 0f);
            SemanticProperties.SetDescription(RenameButton, AppResources.A11y_RenameCall);
            ToolTipProperties.SetText(RenameButton, AppResources.A11y_RenameCall);
            RenameButton.Clicked += OnRenameClicked;
            TitleRow.Children.Add(RenameButton);
            titleStack.Children.Add(TitleRow);

            RenameEditor = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
                IsVisible = false,
            };
            RenameBox = new Entry {
                AutomationId = "CallView.RenameBox",
                Placeholder = AppResources.CallView_RenamePlaceholder,
                ReturnType = ReturnType.Done,
            };
            RenameBox.Completed += OnRenameSaveClicked;
            RenameEditor.Children.Add(RenameBox);
            var renameSaveButton = new Button {
                AutomationId = "CallView.RenameSave",
                Style = LookupStyle("AccentButton"),
                Text = AppResources.Common_Save,
            };
            Grid.SetColumn(renameSaveButton, 1);
            renameSaveButton.Clicked += OnRenameSaveClicked;
            RenameEditor.Children.Add(renameSaveButton);
            var renameCancelButton = new Button {
                AutomationId = "CallView.RenameCancel",
                Text = AppResources.Common_Cancel,
            };
            Grid.SetColumn(renameCancelButton, 2);
            renameCancelButton.Clicked += OnRenameCancelClicked;
            RenameEditor.Children.Add(renameCancelButton);
            titleStack.Children.Add(RenameEditor);

            RenameErrorLabel = new Label {
                AutomationId = "CallView.RenameError",
                Style = LookupStyle("DangerLabel"),
                IsVisible = false,
            };
            titleStack.Children.Add(RenameErrorLabel);

            var metaRow = new HorizontalStackLayout { Spacing = 4 };
            MetaLabel = new Label {
                AutomationId = "CallView.Meta",
                Style = LookupStyle("MutedLabel"),
            };
            metaRow.Children.Add(MetaLabel);
            AudioInfoSeparator = new Label {
                Text = "·",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            metaRow.Children.Add(AudioInfoSeparator);
            AudioInfoLabel = new Label {
                AutomationId = "CallView.AudioInfo",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            metaRow.Children.Add(AudioInfoLabel);
            titleStack.Children.Add(metaRow);
            headerGrid.Children.Add(titleStack);

            var actionButtons = new HorizontalStackLayout {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(actionButtons, 2);
            RetranscribeButton = new Button {
                AutomationId = "CallView_RetranscribeButton",
                Text = AppResources.Retranscribe_ButtonText,
            };
            RetranscribeButton.Clicked += OnRetranscribeClicked;
            actionButtons.Children.Add(RetranscribeButton);
            ExportMarkdownButton = new Button {
                AutomationId = "CallView.ExportMarkdown",
                Text = AppResources.Export_Markdown,
            };
            ExportMarkdownButton.Clicked += OnExportMarkdownClicked;
            actionButtons.Children.Add(ExportMarkdownButton);
            ExportDocxButton = new Button {
                AutomationId = "CallView.ExportDocx",
                Text = AppResources.Export_Docx,
            };
            ExportDocxButton.Clicked += OnExportDocxClicked;
            actionButtons.Children.Add(ExportDocxButton);
            DeleteButton = new Button {
                AutomationId = "CallView.Delete",
                Style = LookupStyle("DangerButton"),
                Text = AppResources.Common_Delete,
            };
            DeleteButton.Clicked += OnDeleteClicked;
            actionButtons.Children.Add(DeleteButton);
            headerGrid.Children.Add(actionButtons);

            headerBorder.Content = headerGrid;
            rootGrid.Children.Add(headerBorder);

            // Body
            BodyGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(global::torraVik.WinApp.Logic.SpeakersPanelLayout.PanelWidth, GridUnitType.Absolute)),
                },
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
            };
            Grid.SetRow(BodyGrid, 1);

            SpeakersToggleBar = new Grid {
                Padding = new Thickness(24, 4, 24, 0),
                IsVisible = false,
            };
            Grid.SetRow(SpeakersToggleBar, 0);
            Grid.SetColumnSpan(SpeakersToggleBar, 2);
            SpeakersToggle = new Button {
                AutomationId = "CallView.SpeakersToggle",
                HorizontalOptions = LayoutOptions.Start,
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
            };
            SpeakersToggle.Clicked += OnSpeakersToggleClicked;
            SpeakersToggleBar.Children.Add(SpeakersToggle);
            BodyGrid.Children.Add(SpeakersToggleBar);

            MainColumn = new Grid {
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
            };
            Grid.SetRow(MainColumn, 1);

            var noticeStack = new VerticalStackLayout {
                Spacing = 4,
                Padding = new Thickness(24, 8, 24, 0),
            };
            Grid.SetRow(noticeStack, 0);
            UpdateBarControl = new UpdateBar();
            noticeStack.Children.Add(UpdateBarControl);
            NoticeBar = new AppNoticeBar();
            noticeStack.Children.Add(NoticeBar);
            AudioNotesLabel = new Label {
                AutomationId = "CallView.AudioNotes",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            noticeStack.Children.Add(AudioNotesLabel);
            AudioUnavailableLabel = new Label {
                AutomationId = "CallView.AudioUnavailable",
                Style = LookupStyle("SecondaryLabel"),
                IsVisible = false,
            };
            noticeStack.Children.Add(AudioUnavailableLabel);

            LossyBorder = new Border {
                Style = LookupStyle("DangerBorder"),
                IsVisible = false,
            };
            LossyLabel = new Label {
                Style = LookupStyle("DangerLabel"),
            };
            LossyBorder.Content = LossyLabel;
            noticeStack.Children.Add(LossyBorder);

            NoticeBorder = new Border {
                Style = LookupStyle("SoftAccentBorder"),
                Padding = new Thickness(12, 6),
                IsVisible = false,
            };
            var noticeGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            NoticeLabel = new Label {
                AutomationId = "CallView.Notice",
                VerticalOptions = LayoutOptions.Center,
            };
            noticeGrid.Children.Add(NoticeLabel);
            NoticeActionButton = new Button {
                AutomationId = "CallView.NoticeAction",
                Style = LookupStyle("FlatButton"),
                Text = AppResources.Export_ShowInFolder,
                IsVisible = false,
            };
            Grid.SetColumn(NoticeActionButton, 1);
            NoticeActionButton.Clicked += OnNoticeActionClicked;
            noticeGrid.Children.Add(NoticeActionButton);
            NoticeBorder.Content = noticeGrid;
            noticeStack.Children.Add(NoticeBorder);

            RetranscribeProgressCard = new Border {
                Style = LookupStyle("CardBorder"),
                Padding = new Thickness(12, 8),
                IsVisible = false,
            };
            var progressGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                RowSpacing = 6,
                ColumnSpacing = 12,
            };
            var stageRow = new HorizontalStackLayout {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetRow(stageRow, 0);
            Grid.SetColumn(stageRow, 0);
            RetranscribeStageLabel = new Label {
                AutomationId = "CallView_RetranscribeStageLabel",
                Style = LookupStyle("SectionLabel"),
            };
            stageRow.Children.Add(RetranscribeStageLabel);
            RetranscribeEtaLabel = new Label {
                AutomationId = "CallView_RetranscribeEtaLabel",
                Style = LookupStyle("MutedLabel"),
            };
            stageRow.Children.Add(RetranscribeEtaLabel);
            progressGrid.Children.Add(stageRow);
            RetranscribeCancelButton = new Button {
                AutomationId = "CallView_RetranscribeCancelButton",
                Style = LookupStyle("FlatButton"),
                Text = AppResources.Common_Cancel,
            };
            Grid.SetRow(RetranscribeCancelButton, 0);
            Grid.SetColumn(RetranscribeCancelButton, 1);
            RetranscribeCancelButton.Clicked += OnRetranscribeCancelClicked;
            progressGrid.Children.Add(RetranscribeCancelButton);
            RetranscribeProgressBar = new ProgressBar {
                AutomationId = "CallView_RetranscribeProgressBar",
                Progress = 0,
            };
            Grid.SetRow(RetranscribeProgressBar, 1);
            Grid.SetColumn(RetranscribeProgressBar, 0);
            Grid.SetColumnSpan(RetranscribeProgressBar, 2);
            progressGrid.Children.Add(RetranscribeProgressBar);
            RetranscribeProgressCard.Content = progressGrid;
            noticeStack.Children.Add(RetranscribeProgressCard);
            MainColumn.Children.Add(noticeStack);

            // Player
            PlayerPanel = new Border {
                Style = LookupStyle("CardBorder"),
                Margin = new Thickness(24, 8, 24, 0),
                Padding = new Thickness(12, 8),
                IsVisible = false,
            };
            Grid.SetRow(PlayerPanel, 1);
            var playerStack = new VerticalStackLayout {
                AutomationId = "CallView.Player",
                Spacing = 8,
            };
            var controlsGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
            };
            Back10Button = new Button {
                AutomationId = "CallView.Back10",
                Text = AppResources.Player_Back10,
            };
            Back10Button.Clicked += OnBack10Clicked;
            controlsGrid.Children.Add(Back10Button);
            PlayPauseButton = new Button {
                AutomationId = "CallView.PlayPause",
                Style = LookupStyle("AccentButton"),
                MinimumWidthRequest = 150,
                Text = AppResources.Player_Play,
            };
            Grid.SetColumn(PlayPauseButton, 1);
            PlayPauseButton.Clicked += OnPlayPauseClicked;
            controlsGrid.Children.Add(PlayPauseButton);
            Forward10Button = new Button {
                AutomationId = "CallView.Forward10",
                Text = AppResources.Player_Forward10,
            };
            Grid.SetColumn(Forward10Button, 2);
            Forward10Button.Clicked += OnForward10Clicked;
            controlsGrid.Children.Add(Forward10Button);
            var positionStack = new VerticalStackLayout {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(positionStack, 3);
            PositionLabel = new Label {
                AutomationId = "CallView.Position",
                Style = LookupStyle("TimecodeLabel"),
            };
            positionStack.Children.Add(PositionLabel);
            PlayerStatusLabel = new Label {
                AutomationId = "CallView.PlayerStatus",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            positionStack.Children.Add(PlayerStatusLabel);
            controlsGrid.Children.Add(positionStack);
            playerStack.Children.Add(controlsGrid);

            var waveformGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                RowDefinitions = {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
                HeightRequest = 72,
            };
            var laneMeLabel = new Label {
                Text = AppResources.Player_LaneMe,
                Style = LookupStyle("TimecodeLabel"),
                VerticalOptions = LayoutOptions.Center,
            };
            waveformGrid.Children.Add(laneMeLabel);
            var laneThemLabel = new Label {
                Text = AppResources.Player_LaneThem,
                Style = LookupStyle("TimecodeLabel"),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetRow(laneThemLabel, 1);
            waveformGrid.Children.Add(laneThemLabel);
            WaveformView = new GraphicsView {
                AutomationId = "CallView.Waveform",
            };
            Grid.SetColumn(WaveformView, 1);
            Grid.SetRowSpan(WaveformView, 2);
            SemanticProperties.SetDescription(WaveformView, AppResources.A11y_Waveform);
            var waveformTap = new TapGestureRecognizer();
            waveformTap.Tapped += OnWaveformTapped;
            WaveformView.GestureRecognizers.Add(waveformTap);
            waveformGrid.Children.Add(WaveformView);
            playerStack.Children.Add(waveformGrid);
            PlayerPanel.Content = playerStack;
            MainColumn.Children.Add(PlayerPanel);

            // Transcript
            var transcriptGrid = new Grid();
            Grid.SetRow(transcriptGrid, 2);
            TranscriptList = new AotCollectionView {
                AutomationId = "CallView.Transcript",
                SelectionMode = SelectionMode.None,
                ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepScrollOffset,
                ItemTemplate = rowSelector,
            };
            transcriptGrid.Children.Add(TranscriptList);
            EmptyLabel = new Label {
                Style = LookupStyle("SecondaryLabel"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(24, 32),
                IsVisible = false,
            };
            transcriptGrid.Children.Add(EmptyLabel);

            VoicePlayerPanel = new Border {
                Style = LookupStyle("SoftAccentBorder"),
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(24, 8, 24, 0),
                Padding = new Thickness(12, 6),
                IsVisible = false,
            };
            var voicePlayerGrid = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            VoicePlayerStatusLabel = new Label {
                AutomationId = "CallView.VoicePlayerStatus",
                VerticalOptions = LayoutOptions.Center,
            };
            voicePlayerGrid.Children.Add(VoicePlayerStatusLabel);
            VoiceStopButton = new Button {
                AutomationId = "CallView.VoiceStop",
                Style = LookupStyle("FlatButton"),
                Text = AppResources.Overlaps_VoiceStop,
            };
            Grid.SetColumn(VoiceStopButton, 1);
            VoiceStopButton.Clicked += OnVoiceStopClicked;
            voicePlayerGrid.Children.Add(VoiceStopButton);
            VoicePlayerPanel.Content = voicePlayerGrid;
            transcriptGrid.Children.Add(VoicePlayerPanel);

            ScrollToCurrentButton = new Button {
                AutomationId = "CallView.ScrollToCurrent",
                Style = LookupStyle("AccentButton"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 0, 16),
                IsVisible = false,
                Text = AppResources.CallView_ScrollToCurrent,
            };
            ScrollToCurrentButton.Clicked += OnScrollToCurrentClicked;
            transcriptGrid.Children.Add(ScrollToCurrentButton);
            MainColumn.Children.Add(transcriptGrid);
            BodyGrid.Children.Add(MainColumn);

            // Speakers panel
            SpeakersPanel = new Border {
                AutomationId = "CallView.SpeakersPanel",
                Style = LookupStyle("PanelBorder"),
                Padding = new Thickness(0),
                IsVisible = false,
            };
            Grid.SetRow(SpeakersPanel, 1);
            Grid.SetColumn(SpeakersPanel, 1);
            var speakersGrid = new Grid {
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
            };

            var tabStrip = new Grid {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                ColumnSpacing = 4,
                Padding = new Thickness(12, 8, 12, 4),
            };
            var tabStripLine = new BoxView {
                Style = LookupStyle("TabStripLine"),
            };
            Grid.SetRow(tabStripLine, 1);
            Grid.SetColumnSpan(tabStripLine, 4);
            tabStrip.Children.Add(tabStripLine);
            TabParticipantsButton = new Button {
                AutomationId = "CallView.TabParticipants",
                Style = LookupStyle("TabSelectedButton"),
                MinimumHeightRequest = 36,
                Padding = new Thickness(10, 4),
            };
            TabParticipantsButton.Clicked += OnTabParticipantsClicked;
            tabStrip.Children.Add(TabParticipantsButton);
            TabParticipantsIndicator = new BoxView {
                Style = LookupStyle("TabIndicator"),
            };
            Grid.SetRow(TabParticipantsIndicator, 1);
            tabStrip.Children.Add(TabParticipantsIndicator);
            TabOverlapsButton = new Button {
                AutomationId = "CallView.TabOverlaps",
                Style = LookupStyle("TabButton"),
                MinimumHeightRequest = 36,
                Padding = new Thickness(10, 4),
            };
            Grid.SetColumn(TabOverlapsButton, 1);
            TabOverlapsButton.Clicked += OnTabOverlapsClicked;
            tabStrip.Children.Add(TabOverlapsButton);
            TabOverlapsIndicator = new BoxView {
                Style = LookupStyle("TabIndicator"),
                IsVisible = false,
            };
            Grid.SetRow(TabOverlapsIndicator, 1);
            Grid.SetColumn(TabOverlapsIndicator, 1);
            tabStrip.Children.Add(TabOverlapsIndicator);
            SpeakersCloseButton = new Button {
                AutomationId = "CallView.SpeakersClose",
                Style = LookupStyle("FlatButton"),
                VerticalOptions = LayoutOptions.Center,
                Text = "✕",
                IsVisible = false,
            };
            Grid.SetColumn(SpeakersCloseButton, 3);
            SemanticProperties.SetDescription(SpeakersCloseButton, AppResources.A11y_CloseSpeakers);
            SpeakersCloseButton.Clicked += OnSpeakersCloseClicked;
            tabStrip.Children.Add(SpeakersCloseButton);
            speakersGrid.Children.Add(tabStrip);

            SpeakersScroll = new ScrollView();
            Grid.SetRow(SpeakersScroll, 1);
            var speakersStack = new VerticalStackLayout();
            DiarizationRedoButton = new Button {
                AutomationId = "CallView.DiarizationRedo",
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(16, 4, 16, 0),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Diarization_Redo,
            };
            DiarizationRedoButton.Clicked += OnDiarizationRedoClicked;
            speakersStack.Children.Add(DiarizationRedoButton);
            OnlyMeAtMicButton = new Button {
                AutomationId = "Protocol_OnlyMeAtMicButton",
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(16, 4, 16, 0),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Protocol_OnlyMeAtMicAction,
            };
            OnlyMeAtMicButton.Clicked += OnOnlyMeAtMicClicked;
            speakersStack.Children.Add(OnlyMeAtMicButton);

            var diarizationStack = new VerticalStackLayout {
                Spacing = 4,
                Padding = new Thickness(16, 0),
            };
            DiarizationLabel = new Label {
                AutomationId = "CallView.DiarizationStatus",
                Style = LookupStyle("SecondaryLabel"),
                IsVisible = false,
            };
            diarizationStack.Children.Add(DiarizationLabel);
            DiarizationNoteLabel = new Label {
                AutomationId = "CallView.DiarizationNote",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            diarizationStack.Children.Add(DiarizationNoteLabel);
            DiarizationButtons = new HorizontalStackLayout {
                Spacing = 8,
                IsVisible = false,
            };
            DiarizationRetryButton = new Button {
                AutomationId = "CallView.DiarizationRetry",
                Text = AppResources.Common_Retry,
            };
            DiarizationRetryButton.Clicked += OnDiarizationRetryClicked;
            DiarizationButtons.Children.Add(DiarizationRetryButton);
            DiarizationSkipButton = new Button {
                AutomationId = "CallView.DiarizationSkip",
                Text = AppResources.Diarization_Skip,
            };
            DiarizationSkipButton.Clicked += OnDiarizationSkipClicked;
            DiarizationButtons.Children.Add(DiarizationSkipButton);
            diarizationStack.Children.Add(DiarizationButtons);
            speakersStack.Children.Add(diarizationStack);

            var participantsStack = new VerticalStackLayout {
                Spacing = 4,
                Padding = new Thickness(16, 4, 16, 16),
            };
            ParticipantsLayout = new VerticalStackLayout {
                AutomationId = "CallView.Participants",
            };
            BindableLayout.SetItemTemplate(ParticipantsLayout, new DataTemplate(() => this.CreateParticipantRow()));
            participantsStack.Children.Add(ParticipantsLayout);
            NewVoicesHeader = new Label {
                Style = LookupStyle("SectionLabel"),
                Margin = new Thickness(0, 8, 0, 0),
                IsVisible = false,
            };
            participantsStack.Children.Add(NewVoicesHeader);
            NewVoicesLayout = new VerticalStackLayout {
                AutomationId = "CallView.NewVoices",
                IsVisible = false,
            };
            BindableLayout.SetItemTemplate(NewVoicesLayout, new DataTemplate(() => this.CreateNewVoiceRow()));
            participantsStack.Children.Add(NewVoicesLayout);
            speakersStack.Children.Add(participantsStack);
            SpeakersScroll.Content = speakersStack;
            speakersGrid.Children.Add(SpeakersScroll);

            OverlapsTab = new Grid {
                AutomationId = "CallView.OverlapsPanel",
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
                IsVisible = false,
            };
            Grid.SetRow(OverlapsTab, 1);
            var overlapsHeader = new VerticalStackLayout {
                Spacing = 4,
                Padding = new Thickness(16, 4, 16, 8),
            };
            var overlapsPrivacyLabel = new Label {
                AutomationId = "CallView.OverlapsPrivacy",
                Style = LookupStyle("MutedLabel"),
                Text = AppResources.Overlaps_Privacy,
            };
            overlapsHeader.Children.Add(overlapsPrivacyLabel);
            OverlapsStatusLabel = new Label {
                AutomationId = "CallView.OverlapsStatus",
                Style = LookupStyle("SecondaryLabel"),
                IsVisible = false,
            };
            overlapsHeader.Children.Add(OverlapsStatusLabel);
            OverlapsSummaryLabel = new Label {
                AutomationId = "CallView.OverlapsSummary",
                Style = LookupStyle("SecondaryLabel"),
                IsVisible = false,
            };
            overlapsHeader.Children.Add(OverlapsSummaryLabel);
            OverlapsEmptyLabel = new Label {
                AutomationId = "CallView.OverlapsEmpty",
                Style = LookupStyle("SecondaryLabel"),
                IsVisible = false,
            };
            overlapsHeader.Children.Add(OverlapsEmptyLabel);
            OverlapsModelNoteLabel = new Label {
                AutomationId = "CallView.OverlapsModelNote",
                Style = LookupStyle("MutedLabel"),
                IsVisible = false,
            };
            overlapsHeader.Children.Add(OverlapsModelNoteLabel);

            var overlapsButtons = new FlexLayout {
                Wrap = FlexWrap.Wrap,
                AlignItems = FlexAlignItems.Start,
            };
            OverlapsFindButton = new Button {
                AutomationId = "CallView.OverlapsFind",
                Margin = new Thickness(0, 0, 8, 4),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Overlaps_Find,
            };
            OverlapsFindButton.Clicked += OnOverlapsFindClicked;
            overlapsButtons.Children.Add(OverlapsFindButton);
            OverlapsProcessAllButton = new Button {
                AutomationId = "CallView.OverlapsProcessAll",
                Style = LookupStyle("AccentButton"),
                Margin = new Thickness(0, 0, 8, 4),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Overlaps_ProcessAll,
            };
            OverlapsProcessAllButton.Clicked += OnOverlapsProcessAllClicked;
            overlapsButtons.Children.Add(OverlapsProcessAllButton);
            OverlapsStopButton = new Button {
                AutomationId = "CallView.OverlapsStop",
                Margin = new Thickness(0, 0, 8, 4),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Overlaps_Stop,
            };
            OverlapsStopButton.Clicked += OnOverlapsStopClicked;
            overlapsButtons.Children.Add(OverlapsStopButton);
            OverlapsGetModelButton = new Button {
                AutomationId = "CallView.OverlapsGetModel",
                Margin = new Thickness(0, 0, 8, 4),
                MinimumHeightRequest = 36,
                Padding = new Thickness(12, 4),
                IsVisible = false,
                Text = AppResources.Overlaps_GetModel,
            };
            OverlapsGetModelButton.Clicked += OnOverlapsGetModelClicked;
            overlapsButtons.Children.Add(OverlapsGetModelButton);
            overlapsHeader.Children.Add(overlapsButtons);
            OverlapsTab.Children.Add(overlapsHeader);

            OverlapsList = new AotCollectionView {
                AutomationId = "CallView.Overlaps",
                SelectionMode = SelectionMode.None,
                ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepScrollOffset,
                ItemTemplate = overlapRow,
            };
            Grid.SetRow(OverlapsList, 1);
            OverlapsTab.Children.Add(OverlapsList);
            speakersGrid.Children.Add(OverlapsTab);

            SpeakersPanel.Content = speakersGrid;
            BodyGrid.Children.Add(SpeakersPanel);
            rootGrid.Children.Add(BodyGrid);

            this.Content = rootGrid;
        }

        private Style LookupStyle(string key) {
            // Page resources take priority over application resources. A missing key throws
            // instead of returning null, so a mistyped style name fails when the page is built.
            if (this.Resources.TryGetValue(key, out var value))
                return (Style)value;
            var application = global::Microsoft.Maui.Controls.Application.Current;
            if (application != null && application.Resources.TryGetValue(key, out value))
                return (Style)value;
            throw new KeyNotFoundException($"Style resource '{key}' was not found.");
        }
    }
}
