/*
 * Update card that renders what the update service's snapshot says and passes button clicks back
 * to the service or to UpdateUi. Attach subscribes to Changed and draws the current Snapshot at
 * once; Detach unsubscribes and hides the card. Every service-dependent click handler does nothing
 * while no service is attached. Show turns a snapshot into an UpdateBarModel, except while a
 * Cancel hint is held or after a portable card was closed. The portable-closed flag is static, so
 * it applies to every instance.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Controls;

/// <summary>Показывающая карточка с обновлениями. Сама состояния не добывает, только отображает
/// данные из одного Snapshot. Команды зовут тонкие делегаты (установить/отложить/подробнее).
/// Экран подключает её через Attach и отключает через Detach.</summary>
public sealed partial class UpdateBar : ContentView
{
    public UpdateBar()
    {
        _root = new Border { IsVisible = false, Padding = new Thickness(16, 8) };
        _text = new Label();
        _secondLine = new Label { IsVisible = false };
        _progress = new ProgressBar { IsVisible = false };
        _install = new Button { Text = AppResources.Update_InstallNow, IsVisible = false };
        _later = new Button { Text = AppResources.Update_Later, IsVisible = false };
        _details = new Button { Text = AppResources.Update_Details, IsVisible = false };
        _cancel = new Button { Text = AppResources.Update_Cancel, IsVisible = false };
        _close = new Button { Text = AppResources.Update_Close, IsVisible = false };
        _copyPage = new Button { Text = AppResources.Update_CopyPage, IsVisible = false };
        _openPage = new Button { Text = AppResources.Update_OpenPage, IsVisible = false };

        _root.SetDynamicResource(VisualElement.StyleProperty, "SoftAccentBorder");
        _secondLine.SetDynamicResource(VisualElement.StyleProperty, "MutedLabel");
        _install.SetDynamicResource(VisualElement.StyleProperty, "AccentButton");
        foreach (var button in new[] { _later, _details, _cancel, _close })
            button.SetDynamicResource(VisualElement.StyleProperty, "FlatButton");

        _install.Clicked += OnInstallClicked;
        _later.Clicked += OnLaterClicked;
        _details.Clicked += OnDetailsClicked;
        _cancel.Clicked += OnCancelClicked;
        _close.Clicked += OnCloseClicked;
        _copyPage.Clicked += OnCopyPageClicked;
        _openPage.Clicked += OnOpenPageClicked;

        var texts = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { _text, _secondLine, _progress }
        };
        var buttons = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Children = { _install, _later, _details, _cancel, _copyPage, _openPage, _close }
        };
        // A Star column for the texts and an Auto column for the buttons, so the texts take
        // whatever space the buttons leave.
        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        grid.Add(texts, 0, 0);
        grid.Add(buttons, 1, 0);

        _root.Content = grid;
        Content = _root;
        // Both the border and the view itself stay hidden until a snapshot or a local hint makes
        // them visible.
        IsVisible = false;
    }

    /// <summary>
    /// Raised on a Details click; the card does nothing else for that click.
    /// </summary>
    public event Action? DetailsRequested;

    private readonly Border _root;
    private readonly Label _text;
    private readonly Label _secondLine;
    private readonly ProgressBar _progress;
    private readonly Button _install;
    private readonly Button _later;
    private readonly Button _details;
    private readonly Button _cancel;
    private readonly Button _close;
    private readonly Button _copyPage;
    private readonly Button _openPage;
    private UpdateService? _service;
    private ILogger? _logger;
    /// <summary>
    /// Mode of the last snapshot that Show drew; Close uses it to decide what closing means.
    /// </summary>
    private UpdateBarMode _mode;
    /// <summary>
    /// Hint set by Cancel. While it is non-null, Show ignores snapshots and shows only this text
    /// with Close.
    /// </summary>
    private string? _localText;
    /// <summary>
    /// Set by an Install click and cleared by any Show whose mode is not Offer; while it is set,
    /// Show disables Install.
    /// </summary>
    private bool _installClicked;

    // Закрытая портативная карточка не возвращается при каждой проверке, пока нет новой версии.
    private static bool s_portableClosed;
    private static DateTimeOffset? s_portableClosedFor;

    public void Attach(UpdateService service, string idPrefix, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(idPrefix);

        // Detaching first keeps a second Attach from leaving the earlier service subscribed or
        // subscribing twice.
        Detach();
        _service = service;
        _logger = logger;
        // ??= only fills ids not already set, so re-attaching with another prefix keeps the first
        // ids. MAUI allows AutomationId to be set only once.
        AutomationId ??= $"{idPrefix}.UpdateBar";
        _text.AutomationId ??= $"{idPrefix}.UpdateBarText";
        _secondLine.AutomationId ??= $"{idPrefix}.UpdateBarSecondLine";
        _install.AutomationId ??= $"{idPrefix}.UpdateBarInstall";
        _later.AutomationId ??= $"{idPrefix}.UpdateBarLater";
        _details.AutomationId ??= $"{idPrefix}.UpdateBarDetails";
        _progress.AutomationId ??= $"{idPrefix}.UpdateBarProgress";
        _cancel.AutomationId ??= $"{idPrefix}.UpdateBarCancel";
        _close.AutomationId ??= $"{idPrefix}.UpdateBarClose";
        _copyPage.AutomationId ??= $"{idPrefix}.UpdateBarCopyPage";
        _openPage.AutomationId ??= $"{idPrefix}.UpdateBarOpenPage";
        service.Changed += OnChanged;
        // Drawn right away, so the card shows the current state without waiting for the next
        // Changed.
        Show(service.Snapshot);
    }

    public void Detach()
    {
        if (_service is not null)
        {
            _service.Changed -= OnChanged;
            _service = null;
        }

        // Hides the card but does not touch _localText or the portable flag.
        _root.IsVisible = false;
        IsVisible = false;
    }

    private void OnChanged(UpdateSnapshot snapshot) => Show(snapshot);

    /// <summary>Рисует карточку по снимку службы (таблица решений UpdateBarModel). Локальная подсказка
    /// (после «Отмена») держится до «Закрыть»; закрытая портативная карточка больше не показывается.</summary>
    private void Show(UpdateSnapshot snapshot)
    {
        // _mode is not updated on this path, so it still holds the mode from before the hint.
        if (_localText is not null)
        {
            ApplyLocalMessage(_localText);
            return;
        }

        var model = UpdateBarModel.From(snapshot);
        // Once closed, Portable is treated as Hidden by every instance, because the flag is
        // static.
        if (model.Mode == UpdateBarMode.Portable && s_portableClosed)
            model = UpdateBarModel.Hidden;

        _mode = model.Mode;
        // Кнопка «Установить» не нажимается второй раз, пока предложение на экране.
        if (model.Mode != UpdateBarMode.Offer)
            _installClicked = false;

        if (model.Mode == UpdateBarMode.Hidden)
        {
            _root.IsVisible = false;
            IsVisible = false;
            return;
        }

        _text.Text = model.Text;
        // The same text goes to the screen-reader description.
        SemanticProperties.SetDescription(_text, model.Text);
        SetOptional(_secondLine, model.SecondLine);
        _progress.IsVisible = model.Progress is not null;
        // A null Progress hides the bar and resets its value to 0.
        _progress.Progress = model.Progress ?? 0;
        _install.IsVisible = model.ShowInstall;
        _install.IsEnabled = !_installClicked;
        _later.IsVisible = model.ShowLater;
        _details.IsVisible = model.ShowDetails;
        _cancel.IsVisible = model.ShowCancel;
        _close.IsVisible = model.ShowClose;
        _copyPage.IsVisible = model.ShowPageButtons;
        _openPage.IsVisible = model.ShowPageButtons;
        _root.IsVisible = true;
        IsVisible = true;
    }

    /// <summary>Локальная подсказка: заменяет карточку целиком, оставляя только кнопку закрытия.</summary>
    private void ApplyLocalMessage(string text)
    {
        _text.Text = text;
        SemanticProperties.SetDescription(_text, text);
        SetOptional(_secondLine, null);
        _progress.IsVisible = false;
        _install.IsVisible = false;
        _later.IsVisible = false;
        _details.IsVisible = false;
        _cancel.IsVisible = false;
        _copyPage.IsVisible = false;
        _openPage.IsVisible = false;
        _close.IsVisible = true;
        _root.IsVisible = true;
        IsVisible = true;
    }

    private static void SetOptional(Label label, string? text)
    {
        label.Text = text ?? string.Empty;
        label.IsVisible = !string.IsNullOrEmpty(text);
    }

    private async void OnInstallClicked(object? sender, EventArgs e)
    {
        var service = _service;
        if (service is null)
            return;

        // The flag disables Install only on the next Show, and only while the mode stays Offer.
        _installClicked = true;
        await UpdateUi.InstallNowAsync(service, _logger);
    }

    private void OnLaterClicked(object? sender, EventArgs e) => _service?.Later();

    private void OnDetailsClicked(object? sender, EventArgs e) => DetailsRequested?.Invoke();

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        var service = _service;
        if (service is null)
            return;

        // The hint is stored before the download is sent to the background, so any Show triggered
        // in the meantime draws the hint instead of the snapshot.
        _localText = UpdateText.CancelledHint(null);
        service.SendDownloadToBackground();
        // Перерисовываем по текущему снимку.
        Show(service.Snapshot);
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        var service = _service;
        if (service is null)
            return;

        // In priority order, Close drops the local hint, records that the portable card was
        // closed, or dismisses the notice; in other modes it only redraws.
        if (_localText is not null)
        {
            _localText = null;
        }
        else if (_mode == UpdateBarMode.Portable)
        {
            s_portableClosed = true;
            s_portableClosedFor = service.Snapshot.LastSuccessfulCheck;
        }
        else if (_mode == UpdateBarMode.Notice)
        {
            service.DismissNotice();
        }

        // After the hint is cleared, the redraw shows the snapshot again, or hides the card if the
        // mode now resolves to Hidden.
        Show(service.Snapshot);
    }

    /// <summary>
    /// Copy Page and Open Page go through UpdateUi without checking _service, so they act even when
    /// no service is attached.
    /// </summary>
    private async void OnCopyPageClicked(object? sender, EventArgs e)
        => await UpdateUi.CopyPageAsync(_copyPage, _logger);

    private void OnOpenPageClicked(object? sender, EventArgs e)
        => UpdateUi.OpenPage(_logger);
}
