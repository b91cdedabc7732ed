/*
 * Shows a capture-consent dialog and returns a ConsentAnswer to whoever awaits it. The constructor
 * fills the labels from a ConsentContent and keeps the phrase for copying. Start closes with a
 * confirmation plus the don't-show-again choice, while Cancel and CloseDeclinedAsync close with
 * Declined. Failures while closing are logged instead of thrown.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Popups;

// Диалог согласия на захват.
public partial class ConsentPopup : CommunityToolkit.Maui.Views.Popup<ConsentAnswer>
{
	readonly string _phrase;
	readonly ILogger? _logger;

	public ConsentPopup(ConsentContent content, ILogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(content);
		InitializeComponent();

		_logger = logger;
		_phrase = content.Phrase;
		TitleLabel.Text = content.Title;
		BodyLabel.Text = content.Body;
		StorageLabel.Text = content.StorageLine;
		PhraseLabel.Text = content.Phrase;
		DontShowRow.IsVisible = content.ShowDontShowAgain;
	}

	// Сбои закрытия попапа записываются в журнал, а не бросаются: окно-владелец
	// ответа не дождётся, сценарий зависнет.
	async void OnStartClicked(object? sender, EventArgs e)
	{
		// Закрытие асинхронное: без этого быстрый двойной щелчок закрывал бы один диалог дважды.
		StartButton.IsEnabled = false;
		try
		{
			// DontShowAgain is true only when the row is visible and its box is checked, so a
			// checked box in a hidden row counts as false.
			await CloseAsync(new ConsentAnswer(Confirmed: true,
				DontShowAgain: DontShowRow.IsVisible && DontShowCheck.IsChecked));
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Диалог согласия не закрыт");
		}
	}

	async void OnCancelClicked(object? sender, EventArgs e)
	{
		try { await CloseAsync(ConsentAnswer.Declined); }
		catch (Exception ex) { _logger?.LogError(ex, "Диалог согласия не закрыт"); }
	}

	async void OnCopyPhraseClicked(object? sender, EventArgs e)
	{
		// On failure, only the exception type name is logged, as a warning, and the dialog stays
		// open.
		try { await Clipboard.Default.SetTextAsync(_phrase); }
		catch (Exception ex) { _logger?.LogWarning("Фраза не скопирована ({ErrorType})", ex.GetType().Name); }
	}

	/// <summary>
	/// Lets code outside the dialog close it with the same answer as Cancel.
	/// </summary>
	public Task CloseDeclinedAsync() => CloseAsync(ConsentAnswer.Declined);
}
