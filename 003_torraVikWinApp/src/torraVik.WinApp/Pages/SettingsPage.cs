/*
 * Handles the Settings page's user events: navigating back, opening legal popups, repeating the
 * first-run wizard and jumping to a call from the readiness banner. It also validates and saves
 * the user's name and applies device, reminder, theme and language choices to app settings, each
 * as a record "with" update. Most settings writes go through UpdateAsync, which logs failures. The
 * save-audio switch instead writes to the session store and keeps the value the store returns.
 * Handlers are async void and catch and log their own exceptions, because nothing awaits them.
 */
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages;

public partial class SettingsPage : ContentPage
{
	private void RenderRunFirstRun(RecordingPhase phase)
	{
		// The button state and the note both come from the same phase, and a null note hides the
		// label instead of showing an empty one.
		RunFirstRunButton.IsEnabled = UsageText.CanRunFirstRun(phase);
		var note = UsageText.RunFirstRunNote(phase, null);
		RunFirstRunNoteLabel.Text = note ?? string.Empty;
		RunFirstRunNoteLabel.IsVisible = note is not null;
	}

	private async void OnBackClicked(object? sender, EventArgs e)
	{
		try
		{
			await Navigation.PopAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Возврат из «Настроек» не выполнен");
		}
	}

	private async void OnOpenEulaClicked(object? sender, EventArgs e)
	{
		await LegalPopups.ShowEulaAsync(this, _logger);
	}

	private async void OnOpenPrivacyClicked(object? sender, EventArgs e)
	{
		await LegalPopups.ShowPrivacyAsync(this, _logger);
	}

	// «Повторить мастер» разрешён только без уже идущего созвона — это проверяет сам
	// UsageText.
	private async void OnRunFirstRunClicked(object? sender, EventArgs e)
	{
		try
		{
			// The phase is checked again at click time because the button's enabled state was set
			// at an earlier render and may no longer match the current phase.
			if (UsageText.CanRunFirstRun(_recording.Phase))
			{
				await Navigation.PushAsync(new FirstRunPage(_services, FirstRunMode.Repeat));
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "«Настройки»: мастер не открыт");
		}
	}

	// Баннер готовности привёл к созвону: иначе пришлось бы вручную найти его в списке.
	// Страницу закрывают сразу же: «Настройки» — отдельная страница, а не вкладка.

	private async void OnNoticeOpenRequested(long sessionId)
	{
		try
		{
			// The page is popped before OpenRequested is raised. If PopAsync throws, the event is
			// never raised.
			await Navigation.PopAsync();
			OpenRequested?.Invoke(sessionId);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Переход из «Настроек» к созвону не выполнен");
		}
	}

	// --- «Ваше имя» ---

	private async void OnMeNameCommitted(object? sender, EventArgs e)
	{
		try
		{
			var validation = MeNameInput.Validate(MeNameBox.Text,
				System.Globalization.CultureInfo.CurrentUICulture);
			// On invalid input the error is shown, the typed text stays as it is and nothing is
			// saved.
			if (!validation.IsValid)
			{
				MeNameErrorLabel.Text = validation.Error;
				MeNameErrorLabel.IsVisible = true;
				return;
			}

			MeNameErrorLabel.IsVisible = false;
			// Нормализованная форма возвращается в поле: так пользователь видит, что именно
			// сохранилось.
			var normalized = validation.Name ?? string.Empty;
			// The text is written back only when normalization changed it, so an unchanged name
			// does not reassign the field.
			if (!string.Equals(MeNameBox.Text, normalized, StringComparison.Ordinal))
			{
				MeNameBox.Text = normalized;
			}

			// The settings are written only when the validated name differs from the stored one.
			// Errors here land in this method's own catch, not in UpdateAsync.
			if (!string.Equals(validation.Name, _settings.Current.Recording.MeName, StringComparison.Ordinal))
			{
				await _settings.UpdateAsync(s => s with
				{
					Recording = s.Recording with { MeName = validation.Name },
				});
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "«Настройки»: имя не сохранено");
		}
	}

	// --- Устройства ---

	private async void OnMicrophoneChanged(object? sender, EventArgs e)
	{
		var index = MicrophonePicker.SelectedIndex;
		// Skips while _loading is set, when nothing is selected (index -1), and when the chosen
		// entry is the one already matching the stored selector, so reselecting the current device
		// writes nothing.
		if (_loading || index < 0 || index >= _microphones.Count
			|| index == SettingsOptions.SelectedIndex(_microphones, _settings.Current.Recording.Microphone))
		{
			return;
		}

		// The selector is copied into a local before the lambda, so the update does not read
		// _microphones when it runs.
		var selector = _microphones[index].Selector;
		await UpdateAsync(s => s with { Recording = s.Recording with { Microphone = selector } });
	}

	private async void OnSpeakerChanged(object? sender, EventArgs e)
	{
		var index = SpeakerPicker.SelectedIndex;
		if (_loading || index < 0 || index >= _speakers.Count
			|| index == SettingsOptions.SelectedIndex(_speakers, _settings.Current.Recording.Speaker))
		{
			return;
		}

		var selector = _speakers[index].Selector;
		await UpdateAsync(s => s with { Recording = s.Recording with { Speaker = selector } });
	}

	private async void OnConsentReminderToggled(object? sender, ToggledEventArgs e)
	{
		// A toggle that already equals the stored value causes no write.
		if (_loading || e.Value == _settings.Current.Recording.ConsentReminder)
		{
			return;
		}

		var value = e.Value;
		await UpdateAsync(s => s with { Recording = s.Recording with { ConsentReminder = value } });
	}

	private async void OnMultipleMicSpeakersToggled(object? sender, ToggledEventArgs e)
	{
		if (_loading || e.Value == _settings.Current.Recording.MultipleMicSpeakers)
		{
			return;
		}

		var value = e.Value;
		await UpdateAsync(s => s with { Recording = s.Recording with { MultipleMicSpeakers = value } });
	}

	// --- Внешний вид ---

	private async void OnThemeChanged(object? sender, EventArgs e)
	{
		var index = ThemePicker.SelectedIndex;
		// Themes are compared by value, not by index.
		if (_loading || index < 0 || index >= _themes.Count
			|| _themes[index].Value == _settings.Current.Appearance.Theme)
		{
			return;
		}

		var theme = _themes[index].Value;
		await UpdateAsync(s => s with { Appearance = s.Appearance with { Theme = theme } });
	}

	private async void OnLanguageChanged(object? sender, EventArgs e)
	{
		var index = LanguagePicker.SelectedIndex;
		if (_loading || index < 0 || index >= _languages.Count
			|| _languages[index].Value == _settings.Current.Appearance.Language)
		{
			return;
		}

		var language = _languages[index].Value;
		await UpdateAsync(s => s with { Appearance = s.Appearance with { Language = language } });
	}

	/// <summary>
	/// Shared write path for the pickers and switches. A failure is only logged, and the control
	/// keeps the value the user picked.
	/// </summary>
	private async Task UpdateAsync(Func<AppSettings, AppSettings> update)
	{
		try
		{
			await _settings.UpdateAsync(update);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "«Настройки»: значение не сохранено");
		}
	}

	private async void OnSaveAudioToggled(object? sender, ToggledEventArgs e)
	{
		if (_loading)
		{
			return;
		}

		// The store is read once, so the null check and the save use the same instance.
		var store = _store.Store;
		var value = e.Value;
		if (store is null)
		{
			// Хранилище недоступно — записать некуда: переключатель возвращается к прежнему значению.
			RenderSaveAudio();
			return;
		}

		// _saveAudioBusy and the disabled switch cover the whole pending write. Both are restored
		// in finally, whatever the outcome.
		_saveAudioBusy = true;
		SaveAudioSwitch.IsEnabled = false;
		SaveAudioErrorLabel.IsVisible = false;
		try
		{
			var saved = await store.SaveSettingsAsync(
				new StoreSettings { SaveAudio = value, SaveAudioIsDefault = false },
				CancellationToken.None);
			// The stored result is kept rather than the requested value, in case the store returns
			// something different.
			_saveAudio = saved.SaveAudio;
		}
		catch (Exception ex) when (ex is SessionStoreException or ObjectDisposedException)
		{
			// A store exception supplies its own code, while a disposed store maps to Unexpected.
			var code = ex is SessionStoreException storeError ? storeError.Code : StoreErrorCode.Unexpected;
			_logger.LogWarning("«Настройки»: «Сохранять запись звука» не записано ({Code})", code);
			ShowSaveAudioError(code);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "«Настройки»: «Сохранять запись звука» не записано");
			ShowSaveAudioError(StoreErrorCode.Unexpected);
		}
		finally
		{
			_saveAudioBusy = false;
			// The busy flag is cleared before re-rendering, so the re-render runs with the save no
			// longer marked busy.
			RenderSaveAudio();
		}
	}

	private void ShowSaveAudioError(StoreErrorCode code)
	{
		// The message is localized for the current UI culture.
		SaveAudioErrorLabel.Text = EditMessages.StoreError(code, System.Globalization.CultureInfo.CurrentUICulture);
		SaveAudioErrorLabel.IsVisible = true;
	}
}
