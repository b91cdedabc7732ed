/*
 * Picks the consent prompt from recording settings, gathers its localized title, body, phrase and
 * a line on what audio is kept, and writes the user's answer back into the settings. The prompt
 * from Decide feeds both Content and Apply. The shorter Content overloads pass a null culture and
 * false for multiple microphone speakers.
 */
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

public sealed record ConsentDialogText(string Title, string Body, string Phrase);

public sealed record ConsentContent(
	ConsentPrompt Prompt,
	string Title,
	string Body,
	string StorageLine,
	string Phrase,
	bool ShowDontShowAgain);

public static class ConsentPolicy
{
	 /// <summary>
	 /// Always uses the first-time title, whatever the prompt.
	 /// </summary>
	 public static ConsentDialogText BuildDialogText(bool multipleMicSpeakers = false,
		 System.Globalization.CultureInfo? culture = null)
	 {
		 string title = UiText.Get("Consent_TitleFirst", culture);
		 string body = UiText.Get(multipleMicSpeakers ? "Consent_BodyMicDiarization" : "Consent_Body", culture);
		 string phrase = UiText.Get("Consent_Phrase", culture);
		 return new ConsentDialogText(title, body, phrase);
	 }

	 /// <summary>
	 /// Confirmation comes first: until ConsentConfirmed is set, the reminder flag is ignored.
	 /// </summary>
	 public static ConsentPrompt Decide(RecordingSettings settings)
	 {
		 ArgumentNullException.ThrowIfNull(settings);
		 if (!settings.ConsentConfirmed)
		 {
			 return ConsentPrompt.FirstConfirmation;
		 }
		 return settings.ConsentReminder ? ConsentPrompt.Reminder : ConsentPrompt.None;
	 }

	 public static ConsentContent Content(ConsentPrompt prompt, AudioRetention audio,
		 DiarizationMode diarization, bool microphone, bool loopback)
		 => Content(prompt, audio, diarization, microphone, loopback, null, false);

	 public static ConsentContent Content(ConsentPrompt prompt, AudioRetention audio, DiarizationMode diarization,
		 bool microphone, bool loopback, bool multipleMicSpeakers)
		 => Content(prompt, audio, diarization, microphone, loopback, null, multipleMicSpeakers);

	 public static ConsentContent Content(ConsentPrompt prompt, AudioRetention audio,
		 DiarizationMode diarization, bool microphone, bool loopback,
		 System.Globalization.CultureInfo? culture)
		 => Content(prompt, audio, diarization, microphone, loopback, culture, false);

	 public static ConsentContent Content(ConsentPrompt prompt, AudioRetention audio,
		 DiarizationMode diarization, bool microphone, bool loopback,
		 System.Globalization.CultureInfo? culture, bool multipleMicSpeakers)
	 {
		 // Only a reminder gets the reminder title and the don't-show-again option; None also gets
		 // the first-time title.
		 bool reminder = prompt == ConsentPrompt.Reminder;
		 string title = UiText.Get(reminder ? "Consent_TitleReminder" : "Consent_TitleFirst", culture);
		 string bodyKey = multipleMicSpeakers ? "Consent_BodyMicDiarization" : "Consent_Body";
		 string body = UiText.Get(bodyKey, culture);
		 string storage = StorageLine(audio, diarization, microphone, loopback, culture);
		 string phrase = UiText.Get("Consent_Phrase", culture);
		 return new ConsentContent(prompt, title, body, storage, phrase, reminder);
	 }

	 /// <summary>
	 /// Returns a copy made with with: a first confirmation marks consent, a reminder answered with
	 /// don't-show-again turns reminders off, and any other case returns the settings unchanged.
	 /// </summary>
	 public static RecordingSettings Apply(RecordingSettings settings, ConsentPrompt prompt,
		 bool dontShowAgain)
	 {
		 ArgumentNullException.ThrowIfNull(settings);
		 return prompt switch
		 {
			 ConsentPrompt.FirstConfirmation => settings with { ConsentConfirmed = true },
			 ConsentPrompt.Reminder when dontShowAgain => settings with { ConsentReminder = false },
			 _ => settings
		 };
	 }

	 private static string StorageLine(AudioRetention audio, DiarizationMode diarization,
		 bool microphone, bool loopback, System.Globalization.CultureInfo? culture)
	 {
		 // Audio counts as stored only when retention allows it and at least one channel records.
		 bool stored = audio.StoreAudio && (microphone || loopback);
		 string first;
		 if (stored)
		 {
			 // With only loopback on, the label names the other side, e.g. microphone false and
			 // loopback true give Consent_Channels_Others.
			 string channels = microphone && loopback ? "Consent_Channels_Both"
				 : microphone ? "Consent_Channels_Microphone"
				 : "Consent_Channels_Others";
			 string label = UiText.Get(channels, culture);
			 first = UiText.Format("Consent_StorageStored", culture, label);
		 }
		 else
		 {
			 // The not-stored wording depends on whether diarization runs in Capture mode.
			 first = diarization == DiarizationMode.Capture
				 ? UiText.Get("Consent_StorageNotStored", culture)
				 : UiText.Get("Consent_StorageNotStoredNoDiarization", culture);
		 }

		 string change = UiText.Get(stored ? "Consent_ChangeStored" : "Consent_ChangeNotStored", culture);
		 // Adds a period only if the first sentence lacks one, so the joined line never doubles
		 // it.
		 return (first.EndsWith('.') ? first : first + ".") + " " + change;
	 }
}
