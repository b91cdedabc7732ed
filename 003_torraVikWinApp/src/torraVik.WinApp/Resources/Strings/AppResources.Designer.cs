namespace torraVik.WinApp.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("torraVik.WinApp.Resources.Strings.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string A11y_CallMenu {
            get {
                return ResourceManager.GetString("A11y_CallMenu", resourceCulture);
            }
        }
        
        public static string A11y_CloseSpeakers {
            get {
                return ResourceManager.GetString("A11y_CloseSpeakers", resourceCulture);
            }
        }
        
        public static string A11y_CurrentLine {
            get {
                return ResourceManager.GetString("A11y_CurrentLine", resourceCulture);
            }
        }
        
        public static string A11y_FeedLevels {
            get {
                return ResourceManager.GetString("A11y_FeedLevels", resourceCulture);
            }
        }
        
        public static string A11y_FeedLog {
            get {
                return ResourceManager.GetString("A11y_FeedLog", resourceCulture);
            }
        }
        
        public static string A11y_FeedUtterance {
            get {
                return ResourceManager.GetString("A11y_FeedUtterance", resourceCulture);
            }
        }
        
        public static string A11y_LineActions {
            get {
                return ResourceManager.GetString("A11y_LineActions", resourceCulture);
            }
        }
        
        public static string A11y_OverlapRowMenu {
            get {
                return ResourceManager.GetString("A11y_OverlapRowMenu", resourceCulture);
            }
        }
        
        public static string A11y_OverlapSelected {
            get {
                return ResourceManager.GetString("A11y_OverlapSelected", resourceCulture);
            }
        }
        
        public static string A11y_ProtocolLine {
            get {
                return ResourceManager.GetString("A11y_ProtocolLine", resourceCulture);
            }
        }
        
        public static string A11y_ProtocolLineCurrent {
            get {
                return ResourceManager.GetString("A11y_ProtocolLineCurrent", resourceCulture);
            }
        }
        
        public static string A11y_RenameCall {
            get {
                return ResourceManager.GetString("A11y_RenameCall", resourceCulture);
            }
        }
        
        public static string A11y_SaveSpeakerName {
            get {
                return ResourceManager.GetString("A11y_SaveSpeakerName", resourceCulture);
            }
        }
        
        public static string A11y_SecondVoiceActions {
            get {
                return ResourceManager.GetString("A11y_SecondVoiceActions", resourceCulture);
            }
        }
        
        public static string A11y_SpeakerActions {
            get {
                return ResourceManager.GetString("A11y_SpeakerActions", resourceCulture);
            }
        }
        
        public static string A11y_Waveform {
            get {
                return ResourceManager.GetString("A11y_Waveform", resourceCulture);
            }
        }
        
        public static string Calls_Badge_Awaiting {
            get {
                return ResourceManager.GetString("Calls_Badge_Awaiting", resourceCulture);
            }
        }
        
        public static string Calls_Badge_Diarizing {
            get {
                return ResourceManager.GetString("Calls_Badge_Diarizing", resourceCulture);
            }
        }
        
        public static string Calls_Badge_DiarizingPercent {
            get {
                return ResourceManager.GetString("Calls_Badge_DiarizingPercent", resourceCulture);
            }
        }
        
        public static string Calls_Badge_RecordingNow {
            get {
                return ResourceManager.GetString("Calls_Badge_RecordingNow", resourceCulture);
            }
        }
        
        public static string Calls_CardDelete {
            get {
                return ResourceManager.GetString("Calls_CardDelete", resourceCulture);
            }
        }
        
        public static string Calls_CardOpen {
            get {
                return ResourceManager.GetString("Calls_CardOpen", resourceCulture);
            }
        }
        
        public static string Calls_Count_Few {
            get {
                return ResourceManager.GetString("Calls_Count_Few", resourceCulture);
            }
        }
        
        public static string Calls_Count_Many {
            get {
                return ResourceManager.GetString("Calls_Count_Many", resourceCulture);
            }
        }
        
        public static string Calls_Count_One {
            get {
                return ResourceManager.GetString("Calls_Count_One", resourceCulture);
            }
        }
        
        public static string Calls_DeleteBody {
            get {
                return ResourceManager.GetString("Calls_DeleteBody", resourceCulture);
            }
        }
        
        public static string Calls_DeleteDiarizingBody {
            get {
                return ResourceManager.GetString("Calls_DeleteDiarizingBody", resourceCulture);
            }
        }
        
        public static string Calls_DeleteDiarizingConfirm {
            get {
                return ResourceManager.GetString("Calls_DeleteDiarizingConfirm", resourceCulture);
            }
        }
        
        public static string Calls_DeleteDiarizingTitle {
            get {
                return ResourceManager.GetString("Calls_DeleteDiarizingTitle", resourceCulture);
            }
        }
        
        public static string Calls_DeleteTitle {
            get {
                return ResourceManager.GetString("Calls_DeleteTitle", resourceCulture);
            }
        }
        
        public static string Calls_EmptyHint {
            get {
                return ResourceManager.GetString("Calls_EmptyHint", resourceCulture);
            }
        }
        
        public static string Calls_FilterEmpty {
            get {
                return ResourceManager.GetString("Calls_FilterEmpty", resourceCulture);
            }
        }
        
        public static string Calls_Group_ThisWeek {
            get {
                return ResourceManager.GetString("Calls_Group_ThisWeek", resourceCulture);
            }
        }
        
        public static string Calls_Group_Today {
            get {
                return ResourceManager.GetString("Calls_Group_Today", resourceCulture);
            }
        }
        
        public static string Calls_Group_Yesterday {
            get {
                return ResourceManager.GetString("Calls_Group_Yesterday", resourceCulture);
            }
        }
        
        public static string Calls_Loading {
            get {
                return ResourceManager.GetString("Calls_Loading", resourceCulture);
            }
        }
        
        public static string Calls_Matches_Few {
            get {
                return ResourceManager.GetString("Calls_Matches_Few", resourceCulture);
            }
        }
        
        public static string Calls_Matches_Many {
            get {
                return ResourceManager.GetString("Calls_Matches_Many", resourceCulture);
            }
        }
        
        public static string Calls_Matches_One {
            get {
                return ResourceManager.GetString("Calls_Matches_One", resourceCulture);
            }
        }
        
        public static string Calls_Meta {
            get {
                return ResourceManager.GetString("Calls_Meta", resourceCulture);
            }
        }
        
        public static string Calls_Meta_Faulted {
            get {
                return ResourceManager.GetString("Calls_Meta_Faulted", resourceCulture);
            }
        }
        
        public static string Calls_Meta_Interrupted {
            get {
                return ResourceManager.GetString("Calls_Meta_Interrupted", resourceCulture);
            }
        }
        
        public static string Calls_ModelsBanner {
            get {
                return ResourceManager.GetString("Calls_ModelsBanner", resourceCulture);
            }
        }
        
        public static string Calls_Notice_AudioInUse {
            get {
                return ResourceManager.GetString("Calls_Notice_AudioInUse", resourceCulture);
            }
        }
        
        public static string Calls_Notice_Deleted {
            get {
                return ResourceManager.GetString("Calls_Notice_Deleted", resourceCulture);
            }
        }
        
        public static string Calls_Notice_DeleteFailed {
            get {
                return ResourceManager.GetString("Calls_Notice_DeleteFailed", resourceCulture);
            }
        }
        
        public static string Calls_Notice_Recording {
            get {
                return ResourceManager.GetString("Calls_Notice_Recording", resourceCulture);
            }
        }
        
        public static string Calls_Participant_All {
            get {
                return ResourceManager.GetString("Calls_Participant_All", resourceCulture);
            }
        }
        
        public static string Calls_Participant_Gone {
            get {
                return ResourceManager.GetString("Calls_Participant_Gone", resourceCulture);
            }
        }
        
        public static string Calls_Participant_Hint {
            get {
                return ResourceManager.GetString("Calls_Participant_Hint", resourceCulture);
            }
        }
        
        public static string Calls_Participant_Option {
            get {
                return ResourceManager.GetString("Calls_Participant_Option", resourceCulture);
            }
        }
        
        public static string Calls_ParticipantTitle {
            get {
                return ResourceManager.GetString("Calls_ParticipantTitle", resourceCulture);
            }
        }
        
        public static string Calls_Period_AllTime {
            get {
                return ResourceManager.GetString("Calls_Period_AllTime", resourceCulture);
            }
        }
        
        public static string Calls_Period_Month {
            get {
                return ResourceManager.GetString("Calls_Period_Month", resourceCulture);
            }
        }
        
        public static string Calls_Period_Today {
            get {
                return ResourceManager.GetString("Calls_Period_Today", resourceCulture);
            }
        }
        
        public static string Calls_Period_Week {
            get {
                return ResourceManager.GetString("Calls_Period_Week", resourceCulture);
            }
        }
        
        public static string Calls_Period_Year {
            get {
                return ResourceManager.GetString("Calls_Period_Year", resourceCulture);
            }
        }
        
        public static string Calls_PeriodEmpty {
            get {
                return ResourceManager.GetString("Calls_PeriodEmpty", resourceCulture);
            }
        }
        
        public static string Calls_PeriodTitle {
            get {
                return ResourceManager.GetString("Calls_PeriodTitle", resourceCulture);
            }
        }
        
        public static string Calls_SearchNothingFound {
            get {
                return ResourceManager.GetString("Calls_SearchNothingFound", resourceCulture);
            }
        }
        
        public static string Calls_SearchPlaceholder {
            get {
                return ResourceManager.GetString("Calls_SearchPlaceholder", resourceCulture);
            }
        }
        
        public static string Calls_SearchSessionMeta {
            get {
                return ResourceManager.GetString("Calls_SearchSessionMeta", resourceCulture);
            }
        }
        
        public static string Calls_SearchSummary {
            get {
                return ResourceManager.GetString("Calls_SearchSummary", resourceCulture);
            }
        }
        
        public static string Calls_SearchTooLong {
            get {
                return ResourceManager.GetString("Calls_SearchTooLong", resourceCulture);
            }
        }
        
        public static string Calls_SearchTruncated {
            get {
                return ResourceManager.GetString("Calls_SearchTruncated", resourceCulture);
            }
        }
        
        public static string Calls_Settings {
            get {
                return ResourceManager.GetString("Calls_Settings", resourceCulture);
            }
        }
        
        public static string Calls_SettingsResetBanner {
            get {
                return ResourceManager.GetString("Calls_SettingsResetBanner", resourceCulture);
            }
        }
        
        public static string Calls_StartRecording {
            get {
                return ResourceManager.GetString("Calls_StartRecording", resourceCulture);
            }
        }
        
        public static string Calls_StoreError {
            get {
                return ResourceManager.GetString("Calls_StoreError", resourceCulture);
            }
        }
        
        public static string Calls_UntitledTitle {
            get {
                return ResourceManager.GetString("Calls_UntitledTitle", resourceCulture);
            }
        }
        
        public static string CallView_AudioChannelFailed {
            get {
                return ResourceManager.GetString("CallView_AudioChannelFailed", resourceCulture);
            }
        }
        
        public static string CallView_AudioChannelMissing {
            get {
                return ResourceManager.GetString("CallView_AudioChannelMissing", resourceCulture);
            }
        }
        
        public static string CallView_AudioChannels_Few {
            get {
                return ResourceManager.GetString("CallView_AudioChannels_Few", resourceCulture);
            }
        }
        
        public static string CallView_AudioChannels_Many {
            get {
                return ResourceManager.GetString("CallView_AudioChannels_Many", resourceCulture);
            }
        }
        
        public static string CallView_AudioChannels_One {
            get {
                return ResourceManager.GetString("CallView_AudioChannels_One", resourceCulture);
            }
        }
        
        public static string CallView_AudioDeleted {
            get {
                return ResourceManager.GetString("CallView_AudioDeleted", resourceCulture);
            }
        }
        
        public static string CallView_AudioDeletedNoDate {
            get {
                return ResourceManager.GetString("CallView_AudioDeletedNoDate", resourceCulture);
            }
        }
        
        public static string CallView_AudioIncomplete {
            get {
                return ResourceManager.GetString("CallView_AudioIncomplete", resourceCulture);
            }
        }
        
        public static string CallView_AudioMissing {
            get {
                return ResourceManager.GetString("CallView_AudioMissing", resourceCulture);
            }
        }
        
        public static string CallView_AudioNotStored {
            get {
                return ResourceManager.GetString("CallView_AudioNotStored", resourceCulture);
            }
        }
        
        public static string CallView_AudioRecording {
            get {
                return ResourceManager.GetString("CallView_AudioRecording", resourceCulture);
            }
        }
        
        public static string CallView_AudioSummary {
            get {
                return ResourceManager.GetString("CallView_AudioSummary", resourceCulture);
            }
        }
        
        public static string CallView_AudioUnreadable {
            get {
                return ResourceManager.GetString("CallView_AudioUnreadable", resourceCulture);
            }
        }
        
        public static string CallView_AudioUnsupported {
            get {
                return ResourceManager.GetString("CallView_AudioUnsupported", resourceCulture);
            }
        }
        
        public static string CallView_ChannelName_Loopback {
            get {
                return ResourceManager.GetString("CallView_ChannelName_Loopback", resourceCulture);
            }
        }
        
        public static string CallView_ChannelName_Microphone {
            get {
                return ResourceManager.GetString("CallView_ChannelName_Microphone", resourceCulture);
            }
        }
        
        public static string CallView_ChannelOf_Loopback {
            get {
                return ResourceManager.GetString("CallView_ChannelOf_Loopback", resourceCulture);
            }
        }
        
        public static string CallView_ChannelOf_Microphone {
            get {
                return ResourceManager.GetString("CallView_ChannelOf_Microphone", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Awaiting {
            get {
                return ResourceManager.GetString("CallView_Diarization_Awaiting", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Completed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Completed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Failed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Failed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Interrupted {
            get {
                return ResourceManager.GetString("CallView_Diarization_Interrupted", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_NotStarted {
            get {
                return ResourceManager.GetString("CallView_Diarization_NotStarted", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_AudioMissing {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_AudioMissing", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_AudioUnreadable {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_AudioUnreadable", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Cleared {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Cleared", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Crashed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Crashed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Disabled {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Disabled", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Discarded {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Discarded", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_EngineError {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_EngineError", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Killed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Killed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_ModelsUnavailable {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_ModelsUnavailable", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_NoRemoteSpeech {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_NoRemoteSpeech", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_NoSpeakers {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_NoSpeakers", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_StartFailed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_StartFailed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_TooLong {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_TooLong", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_Unknown {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_Unknown", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Reason_WorkerFailed {
            get {
                return ResourceManager.GetString("CallView_Diarization_Reason_WorkerFailed", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Running {
            get {
                return ResourceManager.GetString("CallView_Diarization_Running", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_RunningPercent {
            get {
                return ResourceManager.GetString("CallView_Diarization_RunningPercent", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_Skipped {
            get {
                return ResourceManager.GetString("CallView_Diarization_Skipped", resourceCulture);
            }
        }
        
        public static string CallView_Diarization_SkippedNoRemoteSpeech {
            get {
                return ResourceManager.GetString("CallView_Diarization_SkippedNoRemoteSpeech", resourceCulture);
            }
        }
        
        public static string CallView_Lossy {
            get {
                return ResourceManager.GetString("CallView_Lossy", resourceCulture);
            }
        }
        
        public static string CallView_NoUtterances {
            get {
                return ResourceManager.GetString("CallView_NoUtterances", resourceCulture);
            }
        }
        
        public static string CallView_RenamePlaceholder {
            get {
                return ResourceManager.GetString("CallView_RenamePlaceholder", resourceCulture);
            }
        }
        
        public static string CallView_ScrollToCurrent {
            get {
                return ResourceManager.GetString("CallView_ScrollToCurrent", resourceCulture);
            }
        }
        
        public static string CallView_SpeakersCollapsed {
            get {
                return ResourceManager.GetString("CallView_SpeakersCollapsed", resourceCulture);
            }
        }
        
        public static string CallView_SpeakersCollapsedNew {
            get {
                return ResourceManager.GetString("CallView_SpeakersCollapsedNew", resourceCulture);
            }
        }
        
        public static string CallView_SpeakersExpanded {
            get {
                return ResourceManager.GetString("CallView_SpeakersExpanded", resourceCulture);
            }
        }
        
        public static string CallView_SpeakersExpandedNew {
            get {
                return ResourceManager.GetString("CallView_SpeakersExpandedNew", resourceCulture);
            }
        }
        
        public static string CallView_SpeakersTitle {
            get {
                return ResourceManager.GetString("CallView_SpeakersTitle", resourceCulture);
            }
        }
        
        public static string CallView_TabOverlaps {
            get {
                return ResourceManager.GetString("CallView_TabOverlaps", resourceCulture);
            }
        }
        
        public static string CallView_TabOverlapsUpdating {
            get {
                return ResourceManager.GetString("CallView_TabOverlapsUpdating", resourceCulture);
            }
        }
        
        public static string Common_Back {
            get {
                return ResourceManager.GetString("Common_Back", resourceCulture);
            }
        }
        
        public static string Common_Cancel {
            get {
                return ResourceManager.GetString("Common_Cancel", resourceCulture);
            }
        }
        
        public static string Common_Close {
            get {
                return ResourceManager.GetString("Common_Close", resourceCulture);
            }
        }
        
        public static string Common_DateDayMonth {
            get {
                return ResourceManager.GetString("Common_DateDayMonth", resourceCulture);
            }
        }
        
        public static string Common_DateDayMonthYear {
            get {
                return ResourceManager.GetString("Common_DateDayMonthYear", resourceCulture);
            }
        }
        
        public static string Common_Delete {
            get {
                return ResourceManager.GetString("Common_Delete", resourceCulture);
            }
        }
        
        public static string Common_Duration_HoursMinutes {
            get {
                return ResourceManager.GetString("Common_Duration_HoursMinutes", resourceCulture);
            }
        }
        
        public static string Common_Duration_Minutes {
            get {
                return ResourceManager.GetString("Common_Duration_Minutes", resourceCulture);
            }
        }
        
        public static string Common_Duration_Seconds {
            get {
                return ResourceManager.GetString("Common_Duration_Seconds", resourceCulture);
            }
        }
        
        public static string Common_Participants {
            get {
                return ResourceManager.GetString("Common_Participants", resourceCulture);
            }
        }
        
        public static string Common_Retry {
            get {
                return ResourceManager.GetString("Common_Retry", resourceCulture);
            }
        }
        
        public static string Common_Save {
            get {
                return ResourceManager.GetString("Common_Save", resourceCulture);
            }
        }
        
        public static string Common_SizeMegabytes {
            get {
                return ResourceManager.GetString("Common_SizeMegabytes", resourceCulture);
            }
        }
        
        public static string Common_SpeakerAtMic {
            get {
                return ResourceManager.GetString("Common_SpeakerAtMic", resourceCulture);
            }
        }
        
        public static string Common_SpeakerAtMicNumbered {
            get {
                return ResourceManager.GetString("Common_SpeakerAtMicNumbered", resourceCulture);
            }
        }
        
        public static string Common_SpeakerAtMicShort {
            get {
                return ResourceManager.GetString("Common_SpeakerAtMicShort", resourceCulture);
            }
        }
        
        public static string Common_SpeakerMe {
            get {
                return ResourceManager.GetString("Common_SpeakerMe", resourceCulture);
            }
        }
        
        public static string Common_SpeakerNumbered {
            get {
                return ResourceManager.GetString("Common_SpeakerNumbered", resourceCulture);
            }
        }
        
        public static string Common_SpeakerOthers {
            get {
                return ResourceManager.GetString("Common_SpeakerOthers", resourceCulture);
            }
        }
        
        public static string Consent_Body {
            get {
                return ResourceManager.GetString("Consent_Body", resourceCulture);
            }
        }
        
        public static string Consent_BodyMicDiarization {
            get {
                return ResourceManager.GetString("Consent_BodyMicDiarization", resourceCulture);
            }
        }
        
        public static string Consent_ChangeNotStored {
            get {
                return ResourceManager.GetString("Consent_ChangeNotStored", resourceCulture);
            }
        }
        
        public static string Consent_ChangeStored {
            get {
                return ResourceManager.GetString("Consent_ChangeStored", resourceCulture);
            }
        }
        
        public static string Consent_Channels_Both {
            get {
                return ResourceManager.GetString("Consent_Channels_Both", resourceCulture);
            }
        }
        
        public static string Consent_Channels_Microphone {
            get {
                return ResourceManager.GetString("Consent_Channels_Microphone", resourceCulture);
            }
        }
        
        public static string Consent_Channels_Others {
            get {
                return ResourceManager.GetString("Consent_Channels_Others", resourceCulture);
            }
        }
        
        public static string Consent_CopyPhrase {
            get {
                return ResourceManager.GetString("Consent_CopyPhrase", resourceCulture);
            }
        }
        
        public static string Consent_DontShowAgain {
            get {
                return ResourceManager.GetString("Consent_DontShowAgain", resourceCulture);
            }
        }
        
        public static string Consent_Phrase {
            get {
                return ResourceManager.GetString("Consent_Phrase", resourceCulture);
            }
        }
        
        public static string Consent_Start {
            get {
                return ResourceManager.GetString("Consent_Start", resourceCulture);
            }
        }
        
        public static string Consent_StorageNotStored {
            get {
                return ResourceManager.GetString("Consent_StorageNotStored", resourceCulture);
            }
        }
        
        public static string Consent_StorageNotStoredNoDiarization {
            get {
                return ResourceManager.GetString("Consent_StorageNotStoredNoDiarization", resourceCulture);
            }
        }
        
        public static string Consent_StorageStored {
            get {
                return ResourceManager.GetString("Consent_StorageStored", resourceCulture);
            }
        }
        
        public static string Consent_TitleFirst {
            get {
                return ResourceManager.GetString("Consent_TitleFirst", resourceCulture);
            }
        }
        
        public static string Consent_TitleReminder {
            get {
                return ResourceManager.GetString("Consent_TitleReminder", resourceCulture);
            }
        }
        
        public static string Diarization_AttemptsExhausted {
            get {
                return ResourceManager.GetString("Diarization_AttemptsExhausted", resourceCulture);
            }
        }
        
        public static string Diarization_Redo {
            get {
                return ResourceManager.GetString("Diarization_Redo", resourceCulture);
            }
        }
        
        public static string Diarization_Skip {
            get {
                return ResourceManager.GetString("Diarization_Skip", resourceCulture);
            }
        }
        
        public static string Diarization_Skipped {
            get {
                return ResourceManager.GetString("Diarization_Skipped", resourceCulture);
            }
        }
        
        public static string Diarization_WorkingAudio {
            get {
                return ResourceManager.GetString("Diarization_WorkingAudio", resourceCulture);
            }
        }
        
        public static string Dock_AlwaysOnTop {
            get {
                return ResourceManager.GetString("Dock_AlwaysOnTop", resourceCulture);
            }
        }
        
        public static string Dock_Stop {
            get {
                return ResourceManager.GetString("Dock_Stop", resourceCulture);
            }
        }
        
        public static string Dock_SwitchToFeed {
            get {
                return ResourceManager.GetString("Dock_SwitchToFeed", resourceCulture);
            }
        }
        
        public static string Dock_TabConversation {
            get {
                return ResourceManager.GetString("Dock_TabConversation", resourceCulture);
            }
        }
        
        public static string Dock_TabParticipants {
            get {
                return ResourceManager.GetString("Dock_TabParticipants", resourceCulture);
            }
        }
        
        public static string Edit_Busy {
            get {
                return ResourceManager.GetString("Edit_Busy", resourceCulture);
            }
        }
        
        public static string Edit_Conflict {
            get {
                return ResourceManager.GetString("Edit_Conflict", resourceCulture);
            }
        }
        
        public static string Edit_Discard {
            get {
                return ResourceManager.GetString("Edit_Discard", resourceCulture);
            }
        }
        
        public static string Edit_EditedMark {
            get {
                return ResourceManager.GetString("Edit_EditedMark", resourceCulture);
            }
        }
        
        public static string Edit_Failed {
            get {
                return ResourceManager.GetString("Edit_Failed", resourceCulture);
            }
        }
        
        public static string Edit_Full {
            get {
                return ResourceManager.GetString("Edit_Full", resourceCulture);
            }
        }
        
        public static string Edit_NameTooLong {
            get {
                return ResourceManager.GetString("Edit_NameTooLong", resourceCulture);
            }
        }
        
        public static string Edit_ReadOnly {
            get {
                return ResourceManager.GetString("Edit_ReadOnly", resourceCulture);
            }
        }
        
        public static string Edit_Revert {
            get {
                return ResourceManager.GetString("Edit_Revert", resourceCulture);
            }
        }
        
        public static string Edit_SpeakerNameEmpty {
            get {
                return ResourceManager.GetString("Edit_SpeakerNameEmpty", resourceCulture);
            }
        }
        
        public static string Edit_TitleTooLong {
            get {
                return ResourceManager.GetString("Edit_TitleTooLong", resourceCulture);
            }
        }
        
        public static string Edit_UnsavedBody {
            get {
                return ResourceManager.GetString("Edit_UnsavedBody", resourceCulture);
            }
        }
        
        public static string Edit_UnsavedTitle {
            get {
                return ResourceManager.GetString("Edit_UnsavedTitle", resourceCulture);
            }
        }
        
        public static string Edit_UtteranceEmpty {
            get {
                return ResourceManager.GetString("Edit_UtteranceEmpty", resourceCulture);
            }
        }
        
        public static string Edit_UtteranceEmptyRevert {
            get {
                return ResourceManager.GetString("Edit_UtteranceEmptyRevert", resourceCulture);
            }
        }
        
        public static string Edit_UtteranceTooLong {
            get {
                return ResourceManager.GetString("Edit_UtteranceTooLong", resourceCulture);
            }
        }
        
        public static string Errors_Storage_Broken {
            get {
                return ResourceManager.GetString("Errors_Storage_Broken", resourceCulture);
            }
        }
        
        public static string Errors_Storage_Failed {
            get {
                return ResourceManager.GetString("Errors_Storage_Failed", resourceCulture);
            }
        }
        
        public static string Errors_Warning_CaptureOverflow {
            get {
                return ResourceManager.GetString("Errors_Warning_CaptureOverflow", resourceCulture);
            }
        }
        
        public static string Errors_Warning_DefaultDeviceMismatch {
            get {
                return ResourceManager.GetString("Errors_Warning_DefaultDeviceMismatch", resourceCulture);
            }
        }
        
        public static string Errors_Warning_DeviceFallback {
            get {
                return ResourceManager.GetString("Errors_Warning_DeviceFallback", resourceCulture);
            }
        }
        
        public static string Errors_Warning_DiarizationAudioFailed {
            get {
                return ResourceManager.GetString("Errors_Warning_DiarizationAudioFailed", resourceCulture);
            }
        }
        
        public static string Errors_Warning_DiarizationUnavailable {
            get {
                return ResourceManager.GetString("Errors_Warning_DiarizationUnavailable", resourceCulture);
            }
        }
        
        public static string Errors_Warning_EchoCancellationUnavailable {
            get {
                return ResourceManager.GetString("Errors_Warning_EchoCancellationUnavailable", resourceCulture);
            }
        }
        
        public static string Errors_Warning_FormatConversionFallback {
            get {
                return ResourceManager.GetString("Errors_Warning_FormatConversionFallback", resourceCulture);
            }
        }
        
        public static string Errors_Warning_LowDiskSpace {
            get {
                return ResourceManager.GetString("Errors_Warning_LowDiskSpace", resourceCulture);
            }
        }
        
        public static string Errors_Warning_LowTotalMemory {
            get {
                return ResourceManager.GetString("Errors_Warning_LowTotalMemory", resourceCulture);
            }
        }
        
        public static string Errors_Warning_OutputWriteFailed {
            get {
                return ResourceManager.GetString("Errors_Warning_OutputWriteFailed", resourceCulture);
            }
        }
        
        public static string Errors_Warning_ProcessLoopbackTargetExited {
            get {
                return ResourceManager.GetString("Errors_Warning_ProcessLoopbackTargetExited", resourceCulture);
            }
        }
        
        public static string Errors_Warning_SilenceRendererUnavailable {
            get {
                return ResourceManager.GetString("Errors_Warning_SilenceRendererUnavailable", resourceCulture);
            }
        }
        
        public static string Errors_Warning_StopDrainIncomplete {
            get {
                return ResourceManager.GetString("Errors_Warning_StopDrainIncomplete", resourceCulture);
            }
        }
        
        public static string Errors_Warning_StoredAudioFailed {
            get {
                return ResourceManager.GetString("Errors_Warning_StoredAudioFailed", resourceCulture);
            }
        }
        
        public static string Errors_Warning_SttBacklogDropped {
            get {
                return ResourceManager.GetString("Errors_Warning_SttBacklogDropped", resourceCulture);
            }
        }
        
        public static string Errors_Warning_TimelineDiscontinuity {
            get {
                return ResourceManager.GetString("Errors_Warning_TimelineDiscontinuity", resourceCulture);
            }
        }
        
        public static string ExitDialog_Body {
            get {
                return ResourceManager.GetString("ExitDialog_Body", resourceCulture);
            }
        }
        
        public static string ExitDialog_StopAndExit {
            get {
                return ResourceManager.GetString("ExitDialog_StopAndExit", resourceCulture);
            }
        }
        
        public static string ExitDialog_Title {
            get {
                return ResourceManager.GetString("ExitDialog_Title", resourceCulture);
            }
        }
        
        public static string ExitDiarization_Body {
            get {
                return ResourceManager.GetString("ExitDiarization_Body", resourceCulture);
            }
        }
        
        public static string ExitDiarization_BodyRedo {
            get {
                return ResourceManager.GetString("ExitDiarization_BodyRedo", resourceCulture);
            }
        }
        
        public static string ExitDiarization_BodyRedoNames {
            get {
                return ResourceManager.GetString("ExitDiarization_BodyRedoNames", resourceCulture);
            }
        }
        
        public static string ExitDiarization_Exit {
            get {
                return ResourceManager.GetString("ExitDiarization_Exit", resourceCulture);
            }
        }
        
        public static string ExitDiarization_Title {
            get {
                return ResourceManager.GetString("ExitDiarization_Title", resourceCulture);
            }
        }
        
        public static string ExitDiarization_TitleNoPercent {
            get {
                return ResourceManager.GetString("ExitDiarization_TitleNoPercent", resourceCulture);
            }
        }
        
        public static string Exiting_Saving {
            get {
                return ResourceManager.GetString("Exiting_Saving", resourceCulture);
            }
        }
        
        public static string Export_Docx {
            get {
                return ResourceManager.GetString("Export_Docx", resourceCulture);
            }
        }
        
        public static string Export_Failed_AccessDenied {
            get {
                return ResourceManager.GetString("Export_Failed_AccessDenied", resourceCulture);
            }
        }
        
        public static string Export_Failed_AlreadyExists {
            get {
                return ResourceManager.GetString("Export_Failed_AlreadyExists", resourceCulture);
            }
        }
        
        public static string Export_Failed_DiskFull {
            get {
                return ResourceManager.GetString("Export_Failed_DiskFull", resourceCulture);
            }
        }
        
        public static string Export_Failed_InUse {
            get {
                return ResourceManager.GetString("Export_Failed_InUse", resourceCulture);
            }
        }
        
        public static string Export_Failed_InvalidPath {
            get {
                return ResourceManager.GetString("Export_Failed_InvalidPath", resourceCulture);
            }
        }
        
        public static string Export_Failed_IoError {
            get {
                return ResourceManager.GetString("Export_Failed_IoError", resourceCulture);
            }
        }
        
        public static string Export_Markdown {
            get {
                return ResourceManager.GetString("Export_Markdown", resourceCulture);
            }
        }
        
        public static string Export_PickerFailed {
            get {
                return ResourceManager.GetString("Export_PickerFailed", resourceCulture);
            }
        }
        
        public static string Export_Saved {
            get {
                return ResourceManager.GetString("Export_Saved", resourceCulture);
            }
        }
        
        public static string Export_ShowInFolder {
            get {
                return ResourceManager.GetString("Export_ShowInFolder", resourceCulture);
            }
        }
        
        public static string Export_TypeMarkdown {
            get {
                return ResourceManager.GetString("Export_TypeMarkdown", resourceCulture);
            }
        }
        
        public static string Export_TypeWord {
            get {
                return ResourceManager.GetString("Export_TypeWord", resourceCulture);
            }
        }
        
        public static string Feed_Channel_Capturing {
            get {
                return ResourceManager.GetString("Feed_Channel_Capturing", resourceCulture);
            }
        }
        
        public static string Feed_Channel_DeviceBusy {
            get {
                return ResourceManager.GetString("Feed_Channel_DeviceBusy", resourceCulture);
            }
        }
        
        public static string Feed_Channel_Failed {
            get {
                return ResourceManager.GetString("Feed_Channel_Failed", resourceCulture);
            }
        }
        
        public static string Feed_Channel_NoDevice {
            get {
                return ResourceManager.GetString("Feed_Channel_NoDevice", resourceCulture);
            }
        }
        
        public static string Feed_Channel_Reconnecting {
            get {
                return ResourceManager.GetString("Feed_Channel_Reconnecting", resourceCulture);
            }
        }
        
        public static string Feed_Channel_Starting {
            get {
                return ResourceManager.GetString("Feed_Channel_Starting", resourceCulture);
            }
        }
        
        public static string Feed_Channel_Stopped {
            get {
                return ResourceManager.GetString("Feed_Channel_Stopped", resourceCulture);
            }
        }
        
        public static string Feed_ChannelWithDevice {
            get {
                return ResourceManager.GetString("Feed_ChannelWithDevice", resourceCulture);
            }
        }
        
        public static string Feed_Faulted {
            get {
                return ResourceManager.GetString("Feed_Faulted", resourceCulture);
            }
        }
        
        public static string Feed_LevelsOthers {
            get {
                return ResourceManager.GetString("Feed_LevelsOthers", resourceCulture);
            }
        }
        
        public static string Feed_NothingToSave {
            get {
                return ResourceManager.GetString("Feed_NothingToSave", resourceCulture);
            }
        }
        
        public static string Feed_Offline {
            get {
                return ResourceManager.GetString("Feed_Offline", resourceCulture);
            }
        }
        
        public static string Feed_OpenCall {
            get {
                return ResourceManager.GetString("Feed_OpenCall", resourceCulture);
            }
        }
        
        public static string Feed_Rename {
            get {
                return ResourceManager.GetString("Feed_Rename", resourceCulture);
            }
        }
        
        public static string Feed_RenameFailed {
            get {
                return ResourceManager.GetString("Feed_RenameFailed", resourceCulture);
            }
        }
        
        public static string Feed_RenameInvalid {
            get {
                return ResourceManager.GetString("Feed_RenameInvalid", resourceCulture);
            }
        }
        
        public static string Feed_RenameTaken {
            get {
                return ResourceManager.GetString("Feed_RenameTaken", resourceCulture);
            }
        }
        
        public static string Feed_ScrollToLatest {
            get {
                return ResourceManager.GetString("Feed_ScrollToLatest", resourceCulture);
            }
        }
        
        public static string Feed_Share {
            get {
                return ResourceManager.GetString("Feed_Share", resourceCulture);
            }
        }
        
        public static string Feed_StartFailed {
            get {
                return ResourceManager.GetString("Feed_StartFailed", resourceCulture);
            }
        }
        
        public static string Feed_StartFailedNoReason {
            get {
                return ResourceManager.GetString("Feed_StartFailedNoReason", resourceCulture);
            }
        }
        
        public static string Feed_State_Preparing {
            get {
                return ResourceManager.GetString("Feed_State_Preparing", resourceCulture);
            }
        }
        
        public static string Feed_State_Recording {
            get {
                return ResourceManager.GetString("Feed_State_Recording", resourceCulture);
            }
        }
        
        public static string Feed_State_Starting {
            get {
                return ResourceManager.GetString("Feed_State_Starting", resourceCulture);
            }
        }
        
        public static string Feed_State_Stopping {
            get {
                return ResourceManager.GetString("Feed_State_Stopping", resourceCulture);
            }
        }
        
        public static string Feed_State_StoppingSlow {
            get {
                return ResourceManager.GetString("Feed_State_StoppingSlow", resourceCulture);
            }
        }
        
        public static string Feed_Stop {
            get {
                return ResourceManager.GetString("Feed_Stop", resourceCulture);
            }
        }
        
        public static string Feed_SwitchToDock {
            get {
                return ResourceManager.GetString("Feed_SwitchToDock", resourceCulture);
            }
        }
        
        public static string FirstRun_Footer {
            get {
                return ResourceManager.GetString("FirstRun_Footer", resourceCulture);
            }
        }
        
        public static string FirstRun_Import_Corrupted {
            get {
                return ResourceManager.GetString("FirstRun_Import_Corrupted", resourceCulture);
            }
        }
        
        public static string FirstRun_Import_StillMissing {
            get {
                return ResourceManager.GetString("FirstRun_Import_StillMissing", resourceCulture);
            }
        }
        
        public static string FirstRun_Import_Unreadable {
            get {
                return ResourceManager.GetString("FirstRun_Import_Unreadable", resourceCulture);
            }
        }
        
        public static string FirstRun_Import_WrongFile {
            get {
                return ResourceManager.GetString("FirstRun_Import_WrongFile", resourceCulture);
            }
        }
        
        public static string FirstRun_Later {
            get {
                return ResourceManager.GetString("FirstRun_Later", resourceCulture);
            }
        }
        
        public static string FirstRun_License_Title {
            get {
                return ResourceManager.GetString("FirstRun_License_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Continue {
            get {
                return ResourceManager.GetString("FirstRun_Model_Continue", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_CopyLinks {
            get {
                return ResourceManager.GetString("FirstRun_Model_CopyLinks", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Corrupted {
            get {
                return ResourceManager.GetString("FirstRun_Model_Corrupted", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Diarization {
            get {
                return ResourceManager.GetString("FirstRun_Model_Diarization", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Download {
            get {
                return ResourceManager.GetString("FirstRun_Model_Download", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_AccessDenied {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_AccessDenied", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_DiskFull {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_DiskFull", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_HashMismatch {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_HashMismatch", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_Http {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_Http", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_Io {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_Io", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_Offline {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_Offline", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_ProxyAuth {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_ProxyAuth", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_Timeout {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_Timeout", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Error_Tls {
            get {
                return ResourceManager.GetString("FirstRun_Model_Error_Tls", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Extracting {
            get {
                return ResourceManager.GetString("FirstRun_Model_Extracting", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Folder {
            get {
                return ResourceManager.GetString("FirstRun_Model_Folder", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Import {
            get {
                return ResourceManager.GetString("FirstRun_Model_Import", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_LessThanMinute {
            get {
                return ResourceManager.GetString("FirstRun_Model_LessThanMinute", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Name {
            get {
                return ResourceManager.GetString("FirstRun_Model_Name", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_OpenFolder {
            get {
                return ResourceManager.GetString("FirstRun_Model_OpenFolder", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Progress {
            get {
                return ResourceManager.GetString("FirstRun_Model_Progress", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_ProgressNoEta {
            get {
                return ResourceManager.GetString("FirstRun_Model_ProgressNoEta", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Ready {
            get {
                return ResourceManager.GetString("FirstRun_Model_Ready", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Recheck {
            get {
                return ResourceManager.GetString("FirstRun_Model_Recheck", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Remaining_Hours {
            get {
                return ResourceManager.GetString("FirstRun_Model_Remaining_Hours", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Remaining_HoursMinutes {
            get {
                return ResourceManager.GetString("FirstRun_Model_Remaining_HoursMinutes", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Remaining_Minutes {
            get {
                return ResourceManager.GetString("FirstRun_Model_Remaining_Minutes", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Retry {
            get {
                return ResourceManager.GetString("FirstRun_Model_Retry", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Separation {
            get {
                return ResourceManager.GetString("FirstRun_Model_Separation", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_SeparationInstalled {
            get {
                return ResourceManager.GetString("FirstRun_Model_SeparationInstalled", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_SeparationNote {
            get {
                return ResourceManager.GetString("FirstRun_Model_SeparationNote", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_SizeMb {
            get {
                return ResourceManager.GetString("FirstRun_Model_SizeMb", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Source {
            get {
                return ResourceManager.GetString("FirstRun_Model_Source", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Stop {
            get {
                return ResourceManager.GetString("FirstRun_Model_Stop", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Text {
            get {
                return ResourceManager.GetString("FirstRun_Model_Text", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Title {
            get {
                return ResourceManager.GetString("FirstRun_Model_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Model_Verifying {
            get {
                return ResourceManager.GetString("FirstRun_Model_Verifying", resourceCulture);
            }
        }
        
        public static string FirstRun_Nav_Model {
            get {
                return ResourceManager.GetString("FirstRun_Nav_Model", resourceCulture);
            }
        }
        
        public static string FirstRun_Nav_Privacy {
            get {
                return ResourceManager.GetString("FirstRun_Nav_Privacy", resourceCulture);
            }
        }
        
        public static string FirstRun_Nav_Ready {
            get {
                return ResourceManager.GetString("FirstRun_Nav_Ready", resourceCulture);
            }
        }
        
        public static string FirstRun_Nav_Sound {
            get {
                return ResourceManager.GetString("FirstRun_Nav_Sound", resourceCulture);
            }
        }
        
        public static string FirstRun_Nav_Usage {
            get {
                return ResourceManager.GetString("FirstRun_Nav_Usage", resourceCulture);
            }
        }
        
        public static string FirstRun_Next_Done {
            get {
                return ResourceManager.GetString("FirstRun_Next_Done", resourceCulture);
            }
        }
        
        public static string FirstRun_Next_Next {
            get {
                return ResourceManager.GetString("FirstRun_Next_Next", resourceCulture);
            }
        }
        
        public static string FirstRun_Next_SoundWorks {
            get {
                return ResourceManager.GetString("FirstRun_Next_SoundWorks", resourceCulture);
            }
        }
        
        public static string FirstRun_Next_Start {
            get {
                return ResourceManager.GetString("FirstRun_Next_Start", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_AnyApp {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_AnyApp", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_NoAccount {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_NoAccount", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_Offline {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_Offline", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_Text {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_Text", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_Title {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Privacy_Updates {
            get {
                return ResourceManager.GetString("FirstRun_Privacy_Updates", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_MeName {
            get {
                return ResourceManager.GetString("FirstRun_Ready_MeName", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_Reminder {
            get {
                return ResourceManager.GetString("FirstRun_Ready_Reminder", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_SaveReason_Failed {
            get {
                return ResourceManager.GetString("FirstRun_Ready_SaveReason_Failed", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_SaveReason_Newer {
            get {
                return ResourceManager.GetString("FirstRun_Ready_SaveReason_Newer", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_SaveWarning {
            get {
                return ResourceManager.GetString("FirstRun_Ready_SaveWarning", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_Title {
            get {
                return ResourceManager.GetString("FirstRun_Ready_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Ready_Warn {
            get {
                return ResourceManager.GetString("FirstRun_Ready_Warn", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Busy {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Busy", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Denied {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Denied", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Mic {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Mic", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_MicHint {
            get {
                return ResourceManager.GetString("FirstRun_Sound_MicHint", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_NoDevice {
            get {
                return ResourceManager.GetString("FirstRun_Sound_NoDevice", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_NoOutput {
            get {
                return ResourceManager.GetString("FirstRun_Sound_NoOutput", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_NotHearingYou {
            get {
                return ResourceManager.GetString("FirstRun_Sound_NotHearingYou", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_OpenSettings {
            get {
                return ResourceManager.GetString("FirstRun_Sound_OpenSettings", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_PlayTone {
            get {
                return ResourceManager.GetString("FirstRun_Sound_PlayTone", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Speaker {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Speaker", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Switch {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Switch", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_Title {
            get {
                return ResourceManager.GetString("FirstRun_Sound_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Sound_ToneNotHeard {
            get {
                return ResourceManager.GetString("FirstRun_Sound_ToneNotHeard", resourceCulture);
            }
        }
        
        public static string FirstRun_StepCurrent {
            get {
                return ResourceManager.GetString("FirstRun_StepCurrent", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Accept {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Accept", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Commercial {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Commercial", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_CommercialHint {
            get {
                return ResourceManager.GetString("FirstRun_Usage_CommercialHint", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Hint {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Hint", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Note {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Note", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_OpenEula {
            get {
                return ResourceManager.GetString("FirstRun_Usage_OpenEula", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_OpenPrivacy {
            get {
                return ResourceManager.GetString("FirstRun_Usage_OpenPrivacy", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Personal {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Personal", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_PersonalHint {
            get {
                return ResourceManager.GetString("FirstRun_Usage_PersonalHint", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Title {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Title", resourceCulture);
            }
        }
        
        public static string FirstRun_Usage_Type {
            get {
                return ResourceManager.GetString("FirstRun_Usage_Type", resourceCulture);
            }
        }
        
        public static string Legal_Close {
            get {
                return ResourceManager.GetString("Legal_Close", resourceCulture);
            }
        }
        
        public static string Line_AutoMoved {
            get {
                return ResourceManager.GetString("Line_AutoMoved", resourceCulture);
            }
        }
        
        public static string Line_CheckSpeaker {
            get {
                return ResourceManager.GetString("Line_CheckSpeaker", resourceCulture);
            }
        }
        
        public static string Line_MoveHint {
            get {
                return ResourceManager.GetString("Line_MoveHint", resourceCulture);
            }
        }
        
        public static string Line_OverlapMark {
            get {
                return ResourceManager.GetString("Line_OverlapMark", resourceCulture);
            }
        }
        
        public static string Line_OverlapMarkOther {
            get {
                return ResourceManager.GetString("Line_OverlapMarkOther", resourceCulture);
            }
        }
        
        public static string LineMenu_Edit {
            get {
                return ResourceManager.GetString("LineMenu_Edit", resourceCulture);
            }
        }
        
        public static string LineMenu_Move {
            get {
                return ResourceManager.GetString("LineMenu_Move", resourceCulture);
            }
        }
        
        public static string LineMenu_PlayFrom {
            get {
                return ResourceManager.GetString("LineMenu_PlayFrom", resourceCulture);
            }
        }
        
        public static string LineMenu_RevertAutoMove {
            get {
                return ResourceManager.GetString("LineMenu_RevertAutoMove", resourceCulture);
            }
        }
        
        public static string Move_Confirm {
            get {
                return ResourceManager.GetString("Move_Confirm", resourceCulture);
            }
        }
        
        public static string Move_Scope {
            get {
                return ResourceManager.GetString("Move_Scope", resourceCulture);
            }
        }
        
        public static string Move_ScopeBlock {
            get {
                return ResourceManager.GetString("Move_ScopeBlock", resourceCulture);
            }
        }
        
        public static string Move_ScopeLine {
            get {
                return ResourceManager.GetString("Move_ScopeLine", resourceCulture);
            }
        }
        
        public static string Notice_Open {
            get {
                return ResourceManager.GetString("Notice_Open", resourceCulture);
            }
        }
        
        public static string Notice_Saved {
            get {
                return ResourceManager.GetString("Notice_Saved", resourceCulture);
            }
        }
        
        public static string Notice_SavedDiarized {
            get {
                return ResourceManager.GetString("Notice_SavedDiarized", resourceCulture);
            }
        }
        
        public static string Notice_SavedNotDiarized {
            get {
                return ResourceManager.GetString("Notice_SavedNotDiarized", resourceCulture);
            }
        }
        
        public static string Overlap_NewMicSpeakerChoice {
            get {
                return ResourceManager.GetString("Overlap_NewMicSpeakerChoice", resourceCulture);
            }
        }
        
        public static string OverlapConfirm_Reprocess {
            get {
                return ResourceManager.GetString("OverlapConfirm_Reprocess", resourceCulture);
            }
        }
        
        public static string OverlapConfirm_ReprocessYes {
            get {
                return ResourceManager.GetString("OverlapConfirm_ReprocessYes", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Listen {
            get {
                return ResourceManager.GetString("OverlapMenu_Listen", resourceCulture);
            }
        }
        
        public static string OverlapMenu_ListenVoice {
            get {
                return ResourceManager.GetString("OverlapMenu_ListenVoice", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Process {
            get {
                return ResourceManager.GetString("OverlapMenu_Process", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Reject {
            get {
                return ResourceManager.GetString("OverlapMenu_Reject", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Reprocess {
            get {
                return ResourceManager.GetString("OverlapMenu_Reprocess", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Restore {
            get {
                return ResourceManager.GetString("OverlapMenu_Restore", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Retry {
            get {
                return ResourceManager.GetString("OverlapMenu_Retry", resourceCulture);
            }
        }
        
        public static string OverlapMenu_Skip {
            get {
                return ResourceManager.GetString("OverlapMenu_Skip", resourceCulture);
            }
        }
        
        public static string OverlapOffer_AutoHint {
            get {
                return ResourceManager.GetString("OverlapOffer_AutoHint", resourceCulture);
            }
        }
        
        public static string OverlapOffer_Eta {
            get {
                return ResourceManager.GetString("OverlapOffer_Eta", resourceCulture);
            }
        }
        
        public static string OverlapOffer_Found_Few {
            get {
                return ResourceManager.GetString("OverlapOffer_Found_Few", resourceCulture);
            }
        }
        
        public static string OverlapOffer_Found_Many {
            get {
                return ResourceManager.GetString("OverlapOffer_Found_Many", resourceCulture);
            }
        }
        
        public static string OverlapOffer_Found_One {
            get {
                return ResourceManager.GetString("OverlapOffer_Found_One", resourceCulture);
            }
        }
        
        public static string OverlapOffer_NotNow {
            get {
                return ResourceManager.GetString("OverlapOffer_NotNow", resourceCulture);
            }
        }
        
        public static string OverlapOffer_Title {
            get {
                return ResourceManager.GetString("OverlapOffer_Title", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_ApplyAction {
            get {
                return ResourceManager.GetString("OverlapRefinement_ApplyAction", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_Badge {
            get {
                return ResourceManager.GetString("OverlapRefinement_Badge", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_DismissAction {
            get {
                return ResourceManager.GetString("OverlapRefinement_DismissAction", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_ManualNotice {
            get {
                return ResourceManager.GetString("OverlapRefinement_ManualNotice", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_ReplaceManualAction {
            get {
                return ResourceManager.GetString("OverlapRefinement_ReplaceManualAction", resourceCulture);
            }
        }
        
        public static string OverlapRefinement_RevertAction {
            get {
                return ResourceManager.GetString("OverlapRefinement_RevertAction", resourceCulture);
            }
        }
        
        public static string Overlaps_Empty_NoOverlaps {
            get {
                return ResourceManager.GetString("Overlaps_Empty_NoOverlaps", resourceCulture);
            }
        }
        
        public static string Overlaps_Empty_NotDiarized {
            get {
                return ResourceManager.GetString("Overlaps_Empty_NotDiarized", resourceCulture);
            }
        }
        
        public static string Overlaps_Empty_OldCall {
            get {
                return ResourceManager.GetString("Overlaps_Empty_OldCall", resourceCulture);
            }
        }
        
        public static string Overlaps_Find {
            get {
                return ResourceManager.GetString("Overlaps_Find", resourceCulture);
            }
        }
        
        public static string Overlaps_FindDone {
            get {
                return ResourceManager.GetString("Overlaps_FindDone", resourceCulture);
            }
        }
        
        public static string Overlaps_FindFailed {
            get {
                return ResourceManager.GetString("Overlaps_FindFailed", resourceCulture);
            }
        }
        
        public static string Overlaps_Finding {
            get {
                return ResourceManager.GetString("Overlaps_Finding", resourceCulture);
            }
        }
        
        public static string Overlaps_FindInterrupted {
            get {
                return ResourceManager.GetString("Overlaps_FindInterrupted", resourceCulture);
            }
        }
        
        public static string Overlaps_FindNone {
            get {
                return ResourceManager.GetString("Overlaps_FindNone", resourceCulture);
            }
        }
        
        public static string Overlaps_FirstVoicePlaying {
            get {
                return ResourceManager.GetString("Overlaps_FirstVoicePlaying", resourceCulture);
            }
        }
        
        public static string Overlaps_GetModel {
            get {
                return ResourceManager.GetString("Overlaps_GetModel", resourceCulture);
            }
        }
        
        public static string Overlaps_ModelNeeded {
            get {
                return ResourceManager.GetString("Overlaps_ModelNeeded", resourceCulture);
            }
        }
        
        public static string Overlaps_NotStored {
            get {
                return ResourceManager.GetString("Overlaps_NotStored", resourceCulture);
            }
        }
        
        public static string Overlaps_OutOfMemory {
            get {
                return ResourceManager.GetString("Overlaps_OutOfMemory", resourceCulture);
            }
        }
        
        public static string Overlaps_Paused_Diarization {
            get {
                return ResourceManager.GetString("Overlaps_Paused_Diarization", resourceCulture);
            }
        }
        
        public static string Overlaps_Paused_Recording {
            get {
                return ResourceManager.GetString("Overlaps_Paused_Recording", resourceCulture);
            }
        }
        
        public static string Overlaps_Privacy {
            get {
                return ResourceManager.GetString("Overlaps_Privacy", resourceCulture);
            }
        }
        
        public static string Overlaps_Problem_Audio {
            get {
                return ResourceManager.GetString("Overlaps_Problem_Audio", resourceCulture);
            }
        }
        
        public static string Overlaps_Problem_Busy {
            get {
                return ResourceManager.GetString("Overlaps_Problem_Busy", resourceCulture);
            }
        }
        
        public static string Overlaps_Problem_Failed {
            get {
                return ResourceManager.GetString("Overlaps_Problem_Failed", resourceCulture);
            }
        }
        
        public static string Overlaps_Problem_Models {
            get {
                return ResourceManager.GetString("Overlaps_Problem_Models", resourceCulture);
            }
        }
        
        public static string Overlaps_Problem_StartFailed {
            get {
                return ResourceManager.GetString("Overlaps_Problem_StartFailed", resourceCulture);
            }
        }
        
        public static string Overlaps_ProcessAll {
            get {
                return ResourceManager.GetString("Overlaps_ProcessAll", resourceCulture);
            }
        }
        
        public static string Overlaps_Progress {
            get {
                return ResourceManager.GetString("Overlaps_Progress", resourceCulture);
            }
        }
        
        public static string Overlaps_ProgressRemaining {
            get {
                return ResourceManager.GetString("Overlaps_ProgressRemaining", resourceCulture);
            }
        }
        
        public static string Overlaps_Queued {
            get {
                return ResourceManager.GetString("Overlaps_Queued", resourceCulture);
            }
        }
        
        public static string Overlaps_QueuedAfterRecording {
            get {
                return ResourceManager.GetString("Overlaps_QueuedAfterRecording", resourceCulture);
            }
        }
        
        public static string Overlaps_Reason_Processing {
            get {
                return ResourceManager.GetString("Overlaps_Reason_Processing", resourceCulture);
            }
        }
        
        public static string Overlaps_Remaining_LessMinute {
            get {
                return ResourceManager.GetString("Overlaps_Remaining_LessMinute", resourceCulture);
            }
        }
        
        public static string Overlaps_Remaining_Minutes {
            get {
                return ResourceManager.GetString("Overlaps_Remaining_Minutes", resourceCulture);
            }
        }
        
        public static string Overlaps_Row_AutoMoved {
            get {
                return ResourceManager.GetString("Overlaps_Row_AutoMoved", resourceCulture);
            }
        }
        
        public static string Overlaps_Row_Duration {
            get {
                return ResourceManager.GetString("Overlaps_Row_Duration", resourceCulture);
            }
        }
        
        public static string Overlaps_Row_Interrupters {
            get {
                return ResourceManager.GetString("Overlaps_Row_Interrupters", resourceCulture);
            }
        }
        
        public static string Overlaps_Row_MoreVoices {
            get {
                return ResourceManager.GetString("Overlaps_Row_MoreVoices", resourceCulture);
            }
        }
        
        public static string Overlaps_Row_OtherVoice {
            get {
                return ResourceManager.GetString("Overlaps_Row_OtherVoice", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Done {
            get {
                return ResourceManager.GetString("Overlaps_State_Done", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Failed {
            get {
                return ResourceManager.GetString("Overlaps_State_Failed", resourceCulture);
            }
        }
        
        public static string Overlaps_State_New {
            get {
                return ResourceManager.GetString("Overlaps_State_New", resourceCulture);
            }
        }
        
        public static string Overlaps_State_NoSecondVoice {
            get {
                return ResourceManager.GetString("Overlaps_State_NoSecondVoice", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Processing {
            get {
                return ResourceManager.GetString("Overlaps_State_Processing", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Queued {
            get {
                return ResourceManager.GetString("Overlaps_State_Queued", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Rejected {
            get {
                return ResourceManager.GetString("Overlaps_State_Rejected", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Skipped {
            get {
                return ResourceManager.GetString("Overlaps_State_Skipped", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Unavailable {
            get {
                return ResourceManager.GetString("Overlaps_State_Unavailable", resourceCulture);
            }
        }
        
        public static string Overlaps_State_Unintelligible {
            get {
                return ResourceManager.GetString("Overlaps_State_Unintelligible", resourceCulture);
            }
        }
        
        public static string Overlaps_Stop {
            get {
                return ResourceManager.GetString("Overlaps_Stop", resourceCulture);
            }
        }
        
        public static string Overlaps_Summary {
            get {
                return ResourceManager.GetString("Overlaps_Summary", resourceCulture);
            }
        }
        
        public static string Overlaps_UpdatingAfterDiarization {
            get {
                return ResourceManager.GetString("Overlaps_UpdatingAfterDiarization", resourceCulture);
            }
        }
        
        public static string Overlaps_VoicePlaying {
            get {
                return ResourceManager.GetString("Overlaps_VoicePlaying", resourceCulture);
            }
        }
        
        public static string Overlaps_VoiceStop {
            get {
                return ResourceManager.GetString("Overlaps_VoiceStop", resourceCulture);
            }
        }
        
        public static string Player_Back10 {
            get {
                return ResourceManager.GetString("Player_Back10", resourceCulture);
            }
        }
        
        public static string Player_Damaged {
            get {
                return ResourceManager.GetString("Player_Damaged", resourceCulture);
            }
        }
        
        public static string Player_DeviceBusy {
            get {
                return ResourceManager.GetString("Player_DeviceBusy", resourceCulture);
            }
        }
        
        public static string Player_DeviceLost {
            get {
                return ResourceManager.GetString("Player_DeviceLost", resourceCulture);
            }
        }
        
        public static string Player_DisabledRecording {
            get {
                return ResourceManager.GetString("Player_DisabledRecording", resourceCulture);
            }
        }
        
        public static string Player_Forward10 {
            get {
                return ResourceManager.GetString("Player_Forward10", resourceCulture);
            }
        }
        
        public static string Player_LaneMe {
            get {
                return ResourceManager.GetString("Player_LaneMe", resourceCulture);
            }
        }
        
        public static string Player_LaneThem {
            get {
                return ResourceManager.GetString("Player_LaneThem", resourceCulture);
            }
        }
        
        public static string Player_NoDevice {
            get {
                return ResourceManager.GetString("Player_NoDevice", resourceCulture);
            }
        }
        
        public static string Player_OutputFailed {
            get {
                return ResourceManager.GetString("Player_OutputFailed", resourceCulture);
            }
        }
        
        public static string Player_Pause {
            get {
                return ResourceManager.GetString("Player_Pause", resourceCulture);
            }
        }
        
        public static string Player_Play {
            get {
                return ResourceManager.GetString("Player_Play", resourceCulture);
            }
        }
        
        public static string Player_Waveform {
            get {
                return ResourceManager.GetString("Player_Waveform", resourceCulture);
            }
        }
        
        public static string Protocol_AssignMeAction {
            get {
                return ResourceManager.GetString("Protocol_AssignMeAction", resourceCulture);
            }
        }
        
        public static string Protocol_AssignMeTooltip {
            get {
                return ResourceManager.GetString("Protocol_AssignMeTooltip", resourceCulture);
            }
        }
        
        public static string Protocol_OnlyMeAtMicAction {
            get {
                return ResourceManager.GetString("Protocol_OnlyMeAtMicAction", resourceCulture);
            }
        }
        
        public static string Protocol_OnlyMeAtMicConfirmBody {
            get {
                return ResourceManager.GetString("Protocol_OnlyMeAtMicConfirmBody", resourceCulture);
            }
        }
        
        public static string Protocol_OnlyMeAtMicConfirmTitle {
            get {
                return ResourceManager.GetString("Protocol_OnlyMeAtMicConfirmTitle", resourceCulture);
            }
        }
        
        public static string Recording_MultipleMicSpeakersHint {
            get {
                return ResourceManager.GetString("Recording_MultipleMicSpeakersHint", resourceCulture);
            }
        }
        
        public static string Recording_MultipleMicSpeakersToggle {
            get {
                return ResourceManager.GetString("Recording_MultipleMicSpeakersToggle", resourceCulture);
            }
        }
        
        public static string Redo_Confirm {
            get {
                return ResourceManager.GetString("Redo_Confirm", resourceCulture);
            }
        }
        
        public static string Redo_Done {
            get {
                return ResourceManager.GetString("Redo_Done", resourceCulture);
            }
        }
        
        public static string Redo_DoneNamesReset {
            get {
                return ResourceManager.GetString("Redo_DoneNamesReset", resourceCulture);
            }
        }
        
        public static string Redo_Failed {
            get {
                return ResourceManager.GetString("Redo_Failed", resourceCulture);
            }
        }
        
        public static string Redo_Interrupted {
            get {
                return ResourceManager.GetString("Redo_Interrupted", resourceCulture);
            }
        }
        
        public static string Redo_NameEmpty {
            get {
                return ResourceManager.GetString("Redo_NameEmpty", resourceCulture);
            }
        }
        
        public static string Redo_NameKept {
            get {
                return ResourceManager.GetString("Redo_NameKept", resourceCulture);
            }
        }
        
        public static string Redo_Names {
            get {
                return ResourceManager.GetString("Redo_Names", resourceCulture);
            }
        }
        
        public static string Redo_NamesKept {
            get {
                return ResourceManager.GetString("Redo_NamesKept", resourceCulture);
            }
        }
        
        public static string Redo_NoRemoteLines {
            get {
                return ResourceManager.GetString("Redo_NoRemoteLines", resourceCulture);
            }
        }
        
        public static string Redo_NothingFree {
            get {
                return ResourceManager.GetString("Redo_NothingFree", resourceCulture);
            }
        }
        
        public static string Redo_NotStarted {
            get {
                return ResourceManager.GetString("Redo_NotStarted", resourceCulture);
            }
        }
        
        public static string Redo_Overlaps {
            get {
                return ResourceManager.GetString("Redo_Overlaps", resourceCulture);
            }
        }
        
        public static string Redo_OverlapsProcess {
            get {
                return ResourceManager.GetString("Redo_OverlapsProcess", resourceCulture);
            }
        }
        
        public static string Redo_OverlapsProcessNoModel {
            get {
                return ResourceManager.GetString("Redo_OverlapsProcessNoModel", resourceCulture);
            }
        }
        
        public static string Redo_OverlapsWarning {
            get {
                return ResourceManager.GetString("Redo_OverlapsWarning", resourceCulture);
            }
        }
        
        public static string Redo_OverlapsWarningReset {
            get {
                return ResourceManager.GetString("Redo_OverlapsWarningReset", resourceCulture);
            }
        }
        
        public static string Redo_ResetNamesWarning {
            get {
                return ResourceManager.GetString("Redo_ResetNamesWarning", resourceCulture);
            }
        }
        
        public static string Redo_Scope {
            get {
                return ResourceManager.GetString("Redo_Scope", resourceCulture);
            }
        }
        
        public static string Redo_ScopeAll {
            get {
                return ResourceManager.GetString("Redo_ScopeAll", resourceCulture);
            }
        }
        
        public static string Redo_ScopeUnnamed {
            get {
                return ResourceManager.GetString("Redo_ScopeUnnamed", resourceCulture);
            }
        }
        
        public static string Redo_SpeakersAuto {
            get {
                return ResourceManager.GetString("Redo_SpeakersAuto", resourceCulture);
            }
        }
        
        public static string Redo_SpeakersLabel {
            get {
                return ResourceManager.GetString("Redo_SpeakersLabel", resourceCulture);
            }
        }
        
        public static string Redo_Text {
            get {
                return ResourceManager.GetString("Redo_Text", resourceCulture);
            }
        }
        
        public static string Redo_TextResetNames {
            get {
                return ResourceManager.GetString("Redo_TextResetNames", resourceCulture);
            }
        }
        
        public static string Redo_Title {
            get {
                return ResourceManager.GetString("Redo_Title", resourceCulture);
            }
        }
        
        public static string Redo_Unchanged {
            get {
                return ResourceManager.GetString("Redo_Unchanged", resourceCulture);
            }
        }
        
        public static string RedoDiarization_ChannelBoth {
            get {
                return ResourceManager.GetString("RedoDiarization_ChannelBoth", resourceCulture);
            }
        }
        
        public static string RedoDiarization_ChannelLabel {
            get {
                return ResourceManager.GetString("RedoDiarization_ChannelLabel", resourceCulture);
            }
        }
        
        public static string RedoDiarization_ChannelMic {
            get {
                return ResourceManager.GetString("RedoDiarization_ChannelMic", resourceCulture);
            }
        }
        
        public static string RedoDiarization_ChannelRemote {
            get {
                return ResourceManager.GetString("RedoDiarization_ChannelRemote", resourceCulture);
            }
        }
        
        public static string RedoDiarization_MicAudioMissingInfo {
            get {
                return ResourceManager.GetString("RedoDiarization_MicAudioMissingInfo", resourceCulture);
            }
        }
        
        public static string RedoDiarization_MicAudioSavedInfo {
            get {
                return ResourceManager.GetString("RedoDiarization_MicAudioSavedInfo", resourceCulture);
            }
        }
        
        public static string Retranscribe_AutoDiarizeLabel {
            get {
                return ResourceManager.GetString("Retranscribe_AutoDiarizeLabel", resourceCulture);
            }
        }
        
        public static string Retranscribe_ButtonText {
            get {
                return ResourceManager.GetString("Retranscribe_ButtonText", resourceCulture);
            }
        }
        
        public static string Retranscribe_CancelButton {
            get {
                return ResourceManager.GetString("Retranscribe_CancelButton", resourceCulture);
            }
        }
        
        public static string Retranscribe_CancelledByRecording {
            get {
                return ResourceManager.GetString("Retranscribe_CancelledByRecording", resourceCulture);
            }
        }
        
        public static string Retranscribe_CancelledByUser {
            get {
                return ResourceManager.GetString("Retranscribe_CancelledByUser", resourceCulture);
            }
        }
        
        public static string Retranscribe_ChannelBoth {
            get {
                return ResourceManager.GetString("Retranscribe_ChannelBoth", resourceCulture);
            }
        }
        
        public static string Retranscribe_ChannelLoopback {
            get {
                return ResourceManager.GetString("Retranscribe_ChannelLoopback", resourceCulture);
            }
        }
        
        public static string Retranscribe_ChannelMic {
            get {
                return ResourceManager.GetString("Retranscribe_ChannelMic", resourceCulture);
            }
        }
        
        public static string Retranscribe_ChannelsHeader {
            get {
                return ResourceManager.GetString("Retranscribe_ChannelsHeader", resourceCulture);
            }
        }
        
        public static string Retranscribe_EtaFormat {
            get {
                return ResourceManager.GetString("Retranscribe_EtaFormat", resourceCulture);
            }
        }
        
        public static string Retranscribe_MissingAudioNotice {
            get {
                return ResourceManager.GetString("Retranscribe_MissingAudioNotice", resourceCulture);
            }
        }
        
        public static string Retranscribe_PickExternalAudio {
            get {
                return ResourceManager.GetString("Retranscribe_PickExternalAudio", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageClustering {
            get {
                return ResourceManager.GetString("Retranscribe_StageClustering", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageDecoding {
            get {
                return ResourceManager.GetString("Retranscribe_StageDecoding", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageMatching {
            get {
                return ResourceManager.GetString("Retranscribe_StageMatching", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageOverlaps {
            get {
                return ResourceManager.GetString("Retranscribe_StageOverlaps", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageRecognizing {
            get {
                return ResourceManager.GetString("Retranscribe_StageRecognizing", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageSaving {
            get {
                return ResourceManager.GetString("Retranscribe_StageSaving", resourceCulture);
            }
        }
        
        public static string Retranscribe_StageValidating {
            get {
                return ResourceManager.GetString("Retranscribe_StageValidating", resourceCulture);
            }
        }
        
        public static string Retranscribe_StartButton {
            get {
                return ResourceManager.GetString("Retranscribe_StartButton", resourceCulture);
            }
        }
        
        public static string Retranscribe_SuccessNotice {
            get {
                return ResourceManager.GetString("Retranscribe_SuccessNotice", resourceCulture);
            }
        }
        
        public static string Retranscribe_Title {
            get {
                return ResourceManager.GetString("Retranscribe_Title", resourceCulture);
            }
        }
        
        public static string Retranscribe_Warning {
            get {
                return ResourceManager.GetString("Retranscribe_Warning", resourceCulture);
            }
        }
        
        public static string SecondVoice_ChooseSpeaker {
            get {
                return ResourceManager.GetString("SecondVoice_ChooseSpeaker", resourceCulture);
            }
        }
        
        public static string SecondVoice_ChooseTitle {
            get {
                return ResourceManager.GetString("SecondVoice_ChooseTitle", resourceCulture);
            }
        }
        
        public static string SecondVoice_EditText {
            get {
                return ResourceManager.GetString("SecondVoice_EditText", resourceCulture);
            }
        }
        
        public static string SecondVoice_Mark {
            get {
                return ResourceManager.GetString("SecondVoice_Mark", resourceCulture);
            }
        }
        
        public static string SecondVoice_SearchMark {
            get {
                return ResourceManager.GetString("SecondVoice_SearchMark", resourceCulture);
            }
        }
        
        public static string SecondVoice_Undetermined {
            get {
                return ResourceManager.GetString("SecondVoice_Undetermined", resourceCulture);
            }
        }
        
        public static string Settings_AsWindows {
            get {
                return ResourceManager.GetString("Settings_AsWindows", resourceCulture);
            }
        }
        
        public static string Settings_CheckUpdates {
            get {
                return ResourceManager.GetString("Settings_CheckUpdates", resourceCulture);
            }
        }
        
        public static string Settings_ConsentReminder {
            get {
                return ResourceManager.GetString("Settings_ConsentReminder", resourceCulture);
            }
        }
        
        public static string Settings_Copyright {
            get {
                return ResourceManager.GetString("Settings_Copyright", resourceCulture);
            }
        }
        
        public static string Settings_Device_ByName {
            get {
                return ResourceManager.GetString("Settings_Device_ByName", resourceCulture);
            }
        }
        
        public static string Settings_Device_NotConnected {
            get {
                return ResourceManager.GetString("Settings_Device_NotConnected", resourceCulture);
            }
        }
        
        public static string Settings_DevicesNote {
            get {
                return ResourceManager.GetString("Settings_DevicesNote", resourceCulture);
            }
        }
        
        public static string Settings_Edition {
            get {
                return ResourceManager.GetString("Settings_Edition", resourceCulture);
            }
        }
        
        public static string Settings_Language {
            get {
                return ResourceManager.GetString("Settings_Language", resourceCulture);
            }
        }
        
        public static string Settings_LanguageRestart {
            get {
                return ResourceManager.GetString("Settings_LanguageRestart", resourceCulture);
            }
        }
        
        public static string Settings_MeName {
            get {
                return ResourceManager.GetString("Settings_MeName", resourceCulture);
            }
        }
        
        public static string Settings_MeNameNote {
            get {
                return ResourceManager.GetString("Settings_MeNameNote", resourceCulture);
            }
        }
        
        public static string Settings_Microphone {
            get {
                return ResourceManager.GetString("Settings_Microphone", resourceCulture);
            }
        }
        
        public static string Settings_Microphone_Communications {
            get {
                return ResourceManager.GetString("Settings_Microphone_Communications", resourceCulture);
            }
        }
        
        public static string Settings_Microphone_Console {
            get {
                return ResourceManager.GetString("Settings_Microphone_Console", resourceCulture);
            }
        }
        
        public static string Settings_MigrationFailed {
            get {
                return ResourceManager.GetString("Settings_MigrationFailed", resourceCulture);
            }
        }
        
        public static string Settings_MultipleMicSpeakersHint {
            get {
                return ResourceManager.GetString("Settings_MultipleMicSpeakersHint", resourceCulture);
            }
        }
        
        public static string Settings_MultipleMicSpeakersTitle {
            get {
                return ResourceManager.GetString("Settings_MultipleMicSpeakersTitle", resourceCulture);
            }
        }
        
        public static string Settings_Offline {
            get {
                return ResourceManager.GetString("Settings_Offline", resourceCulture);
            }
        }
        
        public static string Settings_OpenEula {
            get {
                return ResourceManager.GetString("Settings_OpenEula", resourceCulture);
            }
        }
        
        public static string Settings_OpenPrivacy {
            get {
                return ResourceManager.GetString("Settings_OpenPrivacy", resourceCulture);
            }
        }
        
        public static string Settings_OverlapsAuto {
            get {
                return ResourceManager.GetString("Settings_OverlapsAuto", resourceCulture);
            }
        }
        
        public static string Settings_OverlapsAutoNote {
            get {
                return ResourceManager.GetString("Settings_OverlapsAutoNote", resourceCulture);
            }
        }
        
        public static string Settings_OverlapsNoModel {
            get {
                return ResourceManager.GetString("Settings_OverlapsNoModel", resourceCulture);
            }
        }
        
        public static string Settings_ReadOnlyNote {
            get {
                return ResourceManager.GetString("Settings_ReadOnlyNote", resourceCulture);
            }
        }
        
        public static string Settings_RunFirstRun {
            get {
                return ResourceManager.GetString("Settings_RunFirstRun", resourceCulture);
            }
        }
        
        public static string Settings_RunFirstRunNote {
            get {
                return ResourceManager.GetString("Settings_RunFirstRunNote", resourceCulture);
            }
        }
        
        public static string Settings_SaveAudio {
            get {
                return ResourceManager.GetString("Settings_SaveAudio", resourceCulture);
            }
        }
        
        public static string Settings_SaveAudioOff {
            get {
                return ResourceManager.GetString("Settings_SaveAudioOff", resourceCulture);
            }
        }
        
        public static string Settings_SaveAudioOn {
            get {
                return ResourceManager.GetString("Settings_SaveAudioOn", resourceCulture);
            }
        }
        
        public static string Settings_SaveAudioUnavailable {
            get {
                return ResourceManager.GetString("Settings_SaveAudioUnavailable", resourceCulture);
            }
        }
        
        public static string Settings_Section_About {
            get {
                return ResourceManager.GetString("Settings_Section_About", resourceCulture);
            }
        }
        
        public static string Settings_Section_Appearance {
            get {
                return ResourceManager.GetString("Settings_Section_Appearance", resourceCulture);
            }
        }
        
        public static string Settings_Section_Recording {
            get {
                return ResourceManager.GetString("Settings_Section_Recording", resourceCulture);
            }
        }
        
        public static string Settings_Section_Storage {
            get {
                return ResourceManager.GetString("Settings_Section_Storage", resourceCulture);
            }
        }
        
        public static string Settings_Speaker {
            get {
                return ResourceManager.GetString("Settings_Speaker", resourceCulture);
            }
        }
        
        public static string Settings_Speaker_Communications {
            get {
                return ResourceManager.GetString("Settings_Speaker_Communications", resourceCulture);
            }
        }
        
        public static string Settings_Speaker_Console {
            get {
                return ResourceManager.GetString("Settings_Speaker_Console", resourceCulture);
            }
        }
        
        public static string Settings_Theme {
            get {
                return ResourceManager.GetString("Settings_Theme", resourceCulture);
            }
        }
        
        public static string Settings_Theme_Dark {
            get {
                return ResourceManager.GetString("Settings_Theme_Dark", resourceCulture);
            }
        }
        
        public static string Settings_Theme_Light {
            get {
                return ResourceManager.GetString("Settings_Theme_Light", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string Settings_Update_DevDisabled {
            get {
                return ResourceManager.GetString("Settings_Update_DevDisabled", resourceCulture);
            }
        }
        
        public static string Settings_Update_LastCheck {
            get {
                return ResourceManager.GetString("Settings_Update_LastCheck", resourceCulture);
            }
        }
        
        public static string Settings_Update_Sources {
            get {
                return ResourceManager.GetString("Settings_Update_Sources", resourceCulture);
            }
        }
        
        public static string Settings_UpdateAuto {
            get {
                return ResourceManager.GetString("Settings_UpdateAuto", resourceCulture);
            }
        }
        
        public static string Settings_UsageTypeNote {
            get {
                return ResourceManager.GetString("Settings_UsageTypeNote", resourceCulture);
            }
        }
        
        public static string Settings_Version {
            get {
                return ResourceManager.GetString("Settings_Version", resourceCulture);
            }
        }
        
        public static string Settings_VersionBeta {
            get {
                return ResourceManager.GetString("Settings_VersionBeta", resourceCulture);
            }
        }
        
        public static string Speakers_Listen {
            get {
                return ResourceManager.GetString("Speakers_Listen", resourceCulture);
            }
        }
        
        public static string Speakers_MergeConfirm {
            get {
                return ResourceManager.GetString("Speakers_MergeConfirm", resourceCulture);
            }
        }
        
        public static string Speakers_MergeHint {
            get {
                return ResourceManager.GetString("Speakers_MergeHint", resourceCulture);
            }
        }
        
        public static string Speakers_NamePlaceholder {
            get {
                return ResourceManager.GetString("Speakers_NamePlaceholder", resourceCulture);
            }
        }
        
        public static string Speakers_NewSpeaker {
            get {
                return ResourceManager.GetString("Speakers_NewSpeaker", resourceCulture);
            }
        }
        
        public static string Speakers_NewVoice {
            get {
                return ResourceManager.GetString("Speakers_NewVoice", resourceCulture);
            }
        }
        
        public static string Speakers_NewVoiceListen {
            get {
                return ResourceManager.GetString("Speakers_NewVoiceListen", resourceCulture);
            }
        }
        
        public static string Speakers_NewVoices {
            get {
                return ResourceManager.GetString("Speakers_NewVoices", resourceCulture);
            }
        }
        
        public static string Speakers_NewVoiceSameAs {
            get {
                return ResourceManager.GetString("Speakers_NewVoiceSameAs", resourceCulture);
            }
        }
        
        public static string Speakers_ReasonDiarizing {
            get {
                return ResourceManager.GetString("Speakers_ReasonDiarizing", resourceCulture);
            }
        }
        
        public static string Speakers_ReasonRecording {
            get {
                return ResourceManager.GetString("Speakers_ReasonRecording", resourceCulture);
            }
        }
        
        public static string Speakers_Rename {
            get {
                return ResourceManager.GetString("Speakers_Rename", resourceCulture);
            }
        }
        
        public static string Speakers_RenameTitle {
            get {
                return ResourceManager.GetString("Speakers_RenameTitle", resourceCulture);
            }
        }
        
        public static string Speakers_ResetName {
            get {
                return ResourceManager.GetString("Speakers_ResetName", resourceCulture);
            }
        }
        
        public static string Speakers_SameAs {
            get {
                return ResourceManager.GetString("Speakers_SameAs", resourceCulture);
            }
        }
        
        public static string StopDialog_Body {
            get {
                return ResourceManager.GetString("StopDialog_Body", resourceCulture);
            }
        }
        
        public static string StopDialog_Continue {
            get {
                return ResourceManager.GetString("StopDialog_Continue", resourceCulture);
            }
        }
        
        public static string StopDialog_Stop {
            get {
                return ResourceManager.GetString("StopDialog_Stop", resourceCulture);
            }
        }
        
        public static string StopDialog_Title {
            get {
                return ResourceManager.GetString("StopDialog_Title", resourceCulture);
            }
        }
        
        public static string Store_Migrating {
            get {
                return ResourceManager.GetString("Store_Migrating", resourceCulture);
            }
        }
        
        public static string Store_MigrationFailed {
            get {
                return ResourceManager.GetString("Store_MigrationFailed", resourceCulture);
            }
        }
        
        public static string Support_Address {
            get {
                return ResourceManager.GetString("Support_Address", resourceCulture);
            }
        }
        
        public static string Support_AddressCopied {
            get {
                return ResourceManager.GetString("Support_AddressCopied", resourceCulture);
            }
        }
        
        public static string Support_BannerText {
            get {
                return ResourceManager.GetString("Support_BannerText", resourceCulture);
            }
        }
        
        public static string Support_Button {
            get {
                return ResourceManager.GetString("Support_Button", resourceCulture);
            }
        }
        
        public static string Support_ButtonHint {
            get {
                return ResourceManager.GetString("Support_ButtonHint", resourceCulture);
            }
        }
        
        public static string Support_CloseHint {
            get {
                return ResourceManager.GetString("Support_CloseHint", resourceCulture);
            }
        }
        
        public static string Support_CopyAddress {
            get {
                return ResourceManager.GetString("Support_CopyAddress", resourceCulture);
            }
        }
        
        public static string Support_CopyFailed {
            get {
                return ResourceManager.GetString("Support_CopyFailed", resourceCulture);
            }
        }
        
        public static string Support_Note {
            get {
                return ResourceManager.GetString("Support_Note", resourceCulture);
            }
        }
        
        public static string Support_OpenFailed {
            get {
                return ResourceManager.GetString("Support_OpenFailed", resourceCulture);
            }
        }
        
        public static string Support_Text {
            get {
                return ResourceManager.GetString("Support_Text", resourceCulture);
            }
        }
        
        public static string Update_Available {
            get {
                return ResourceManager.GetString("Update_Available", resourceCulture);
            }
        }
        
        public static string Update_Busy_Deletion {
            get {
                return ResourceManager.GetString("Update_Busy_Deletion", resourceCulture);
            }
        }
        
        public static string Update_Busy_Diarization {
            get {
                return ResourceManager.GetString("Update_Busy_Diarization", resourceCulture);
            }
        }
        
        public static string Update_Busy_Export {
            get {
                return ResourceManager.GetString("Update_Busy_Export", resourceCulture);
            }
        }
        
        public static string Update_Busy_FirstRun {
            get {
                return ResourceManager.GetString("Update_Busy_FirstRun", resourceCulture);
            }
        }
        
        public static string Update_Busy_Models {
            get {
                return ResourceManager.GetString("Update_Busy_Models", resourceCulture);
            }
        }
        
        public static string Update_Busy_Overlaps {
            get {
                return ResourceManager.GetString("Update_Busy_Overlaps", resourceCulture);
            }
        }
        
        public static string Update_Busy_Recording {
            get {
                return ResourceManager.GetString("Update_Busy_Recording", resourceCulture);
            }
        }
        
        public static string Update_Cancel {
            get {
                return ResourceManager.GetString("Update_Cancel", resourceCulture);
            }
        }
        
        public static string Update_CancelledHint {
            get {
                return ResourceManager.GetString("Update_CancelledHint", resourceCulture);
            }
        }
        
        public static string Update_Checking {
            get {
                return ResourceManager.GetString("Update_Checking", resourceCulture);
            }
        }
        
        public static string Update_Close {
            get {
                return ResourceManager.GetString("Update_Close", resourceCulture);
            }
        }
        
        public static string Update_CopyPage {
            get {
                return ResourceManager.GetString("Update_CopyPage", resourceCulture);
            }
        }
        
        public static string Update_Corrupted {
            get {
                return ResourceManager.GetString("Update_Corrupted", resourceCulture);
            }
        }
        
        public static string Update_Details {
            get {
                return ResourceManager.GetString("Update_Details", resourceCulture);
            }
        }
        
        public static string Update_Downloaded {
            get {
                return ResourceManager.GetString("Update_Downloaded", resourceCulture);
            }
        }
        
        public static string Update_DownloadFailed {
            get {
                return ResourceManager.GetString("Update_DownloadFailed", resourceCulture);
            }
        }
        
        public static string Update_Downloading {
            get {
                return ResourceManager.GetString("Update_Downloading", resourceCulture);
            }
        }
        
        public static string Update_InstallFailed {
            get {
                return ResourceManager.GetString("Update_InstallFailed", resourceCulture);
            }
        }
        
        public static string Update_InstallInterrupted {
            get {
                return ResourceManager.GetString("Update_InstallInterrupted", resourceCulture);
            }
        }
        
        public static string Update_InstallNow {
            get {
                return ResourceManager.GetString("Update_InstallNow", resourceCulture);
            }
        }
        
        public static string Update_Later {
            get {
                return ResourceManager.GetString("Update_Later", resourceCulture);
            }
        }
        
        public static string Update_Latest {
            get {
                return ResourceManager.GetString("Update_Latest", resourceCulture);
            }
        }
        
        public static string Update_NewEula {
            get {
                return ResourceManager.GetString("Update_NewEula", resourceCulture);
            }
        }
        
        public static string Update_NoMoreAttempts {
            get {
                return ResourceManager.GetString("Update_NoMoreAttempts", resourceCulture);
            }
        }
        
        public static string Update_NoSpace {
            get {
                return ResourceManager.GetString("Update_NoSpace", resourceCulture);
            }
        }
        
        public static string Update_NotConfirmed {
            get {
                return ResourceManager.GetString("Update_NotConfirmed", resourceCulture);
            }
        }
        
        public static string Update_Notes {
            get {
                return ResourceManager.GetString("Update_Notes", resourceCulture);
            }
        }
        
        public static string Update_Offline {
            get {
                return ResourceManager.GetString("Update_Offline", resourceCulture);
            }
        }
        
        public static string Update_OpenPage {
            get {
                return ResourceManager.GetString("Update_OpenPage", resourceCulture);
            }
        }
        
        public static string Update_Page {
            get {
                return ResourceManager.GetString("Update_Page", resourceCulture);
            }
        }
        
        public static string Update_PageCopied {
            get {
                return ResourceManager.GetString("Update_PageCopied", resourceCulture);
            }
        }
        
        public static string Update_PausedOffline {
            get {
                return ResourceManager.GetString("Update_PausedOffline", resourceCulture);
            }
        }
        
        public static string Update_PausedRecording {
            get {
                return ResourceManager.GetString("Update_PausedRecording", resourceCulture);
            }
        }
        
        public static string Update_Portable {
            get {
                return ResourceManager.GetString("Update_Portable", resourceCulture);
            }
        }
        
        public static string Update_RebootRequired {
            get {
                return ResourceManager.GetString("Update_RebootRequired", resourceCulture);
            }
        }
        
        public static string Update_Retry {
            get {
                return ResourceManager.GetString("Update_Retry", resourceCulture);
            }
        }
        
        public static string Update_RetryAtClose {
            get {
                return ResourceManager.GetString("Update_RetryAtClose", resourceCulture);
            }
        }
        
        public static string Update_Unavailable {
            get {
                return ResourceManager.GetString("Update_Unavailable", resourceCulture);
            }
        }
        
        public static string Update_Updated {
            get {
                return ResourceManager.GetString("Update_Updated", resourceCulture);
            }
        }
        
        public static string App_Confirm_Title {
            get {
                return ResourceManager.GetString("App_Confirm_Title", resourceCulture);
            }
        }
        
        public static string Overlaps_EditText {
            get {
                return ResourceManager.GetString("Overlaps_EditText", resourceCulture);
            }
        }
        
        public static string Overlaps_RemoveSecond {
            get {
                return ResourceManager.GetString("Overlaps_RemoveSecond", resourceCulture);
            }
        }
        
        public static string Overlaps_RevertChoice_Body {
            get {
                return ResourceManager.GetString("Overlaps_RevertChoice_Body", resourceCulture);
            }
        }
        
        public static string Overlaps_SecondVoiceMenu {
            get {
                return ResourceManager.GetString("Overlaps_SecondVoiceMenu", resourceCulture);
            }
        }
        
        public static string Overlaps_VoiceMissing {
            get {
                return ResourceManager.GetString("Overlaps_VoiceMissing", resourceCulture);
            }
        }
    }
}
