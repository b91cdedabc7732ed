/*
 * Decides when the support banner on the calls page is shown and handles its buttons. Every event
 * that can change its inputs calls RenderSupportBanner, which passes the current flags to
 * SupportBannerPolicy. Those events are store state, recording phase, settings, notices and the
 * visibility of the other bars. RefreshSupportAsync rereads the two flags that need the store or
 * the support service. A shared generation counter lets the close and support buttons cancel out
 * any refresh still in flight. If the support page does not open, a failure bar is shown with a
 * copy button.
 */
using System;
using torraVik.Core.Storage;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

public partial class CallsPage
{
  /// <summary>
  /// Starts as true, so the banner stays hidden until a refresh reads the real hidden state.
  /// </summary>
  private bool _supportHidden = true;

  /// <summary>
  /// Подписки и обработчики плашки поддержки: отделены от остального окна только для размера
  /// файлов — это одна и та же страница, та же жизнь, те же правила.
  /// </summary>
  private void InitializeSupport()
  {
    _support = _services.GetRequiredService<SupportService>();
    _store.StateChanged += _ => RenderSupportBanner();
    _recording.PhaseChanged += _ => RenderSupportBanner();
    _settings.Changed += _ => RenderSupportBanner();
    _notices.Changed += _ => RenderSupportBanner();
    foreach (var bar in new VisualElement[]
    {
      UpdateBarControl, SettingsResetBorder, ModelsBorder, StoreErrorBorder, NoticeBorder, SupportFailed,
    })
      bar.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(IsVisible)) RenderSupportBanner(); };
  }

  /// <summary>
  /// Перечитывает то, от чего зависит плашка поддержки: есть ли сохранённые созвоны и, при
  /// <paramref name="recheckPeriod"/>, не кончился ли срок скрытия (эта проверка может записать настройки).
  /// Запоздавший ответ (после крестика или новой проверки) не применяется.
  /// </summary>
  private async Task RefreshSupportAsync(bool recheckPeriod)
  {
    var support = _support;
    var store = _store.Store;
    if (support is null || store is null || _store.State.Status != AppStoreStatus.Ready)
    {
      RenderSupportBanner();
      return;
    }

    // The generation is taken before the awaits. If another refresh or a banner button increments
    // it meanwhile, the check below drops these results.
    var generation = ++_supportGeneration;
    try
    {
      var hasSaved = await store.HasSavedSessionsAsync(CancellationToken.None);
      // Without recheckPeriod, the last known hidden flag is reused, which skips the service call
      // that may write settings.
      var hidden = recheckPeriod ? await support.IsBannerHiddenAsync(CancellationToken.None) : _supportHidden;
      if (generation != _supportGeneration)
      {
        return;
      }

      _hasSavedSessions = hasSaved;
      _supportHidden = hidden;
      RenderSupportBanner();
    }
    catch (Exception ex) when (ex is SessionStoreException or ObjectDisposedException or IOException)
    {
      _logger.LogWarning("Окно «Созвоны»: состояние плашки поддержки не прочитано ({ErrorType})", ex.GetType().Name);
    }
  }

  /// <summary>
  /// A current notice counts as a visible bar alongside the listed elements, so the banner yields
  /// to it too.
  /// </summary>
  private bool OtherBarVisible() =>
    UpdateBarControl.IsVisible || SettingsResetBorder.IsVisible || ModelsBorder.IsVisible
    || StoreErrorBorder.IsVisible || NoticeBorder.IsVisible || _notices.Current != null
    || SupportFailed.IsVisible;

  private void RenderSupportBanner()
  {
    bool ready = _store.State.Status == AppStoreStatus.Ready;
    SupportBanner.IsVisible = SupportBannerPolicy.ShouldShow(new SupportBannerInputs(
      SupportBannerPolicy.SetupDone(_settings.Current, "2026.10-beta1"), ready, _hasSavedSessions,
      _supportHidden, _recording.Phase, OtherBarVisible(), ExitStarted));
  }

  /// <summary>Крестик: плашка скрывается, срок скрытия записывается.</summary>
  private async void OnSupportBannerCloseClicked(object? sender, EventArgs e)
  {
    _supportGeneration++; // запоздавший ответ проверки не должен вернуть плашку
    _supportHidden = true;
    RenderSupportBanner();
    try
    {
      await _support!.HideBannerAsync(default);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Окно «Созвоны»: срок скрытия плашки поддержки не записан");
    }
  }

  private async void OnSupportBannerSupportClicked(object? sender, EventArgs e)
  {
    // The button stays disabled while the page opens, so repeated clicks cannot start parallel
    // opens. The banner is hidden and the generation bumped, just as with the close button.
    SupportBannerButton.IsEnabled = false;
    _supportGeneration++;
    _supportHidden = true;
    RenderSupportBanner();
    try
    {
      var result = await _support!.OpenPageAsync(SupportPlace.Banner, default);
      if (!result.Opened) ShowSupportFailure();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Окно «Созвоны»: поддержка проекта — открытие страницы не удалось");
      ShowSupportFailure();
    }
    finally { SupportBannerButton.IsEnabled = true; }
  }

  private void ShowSupportFailure()
  {
    SupportFailedLabel.Text = SupportText.OpenFailed(_support!.Address, null);
    SupportFailed.IsVisible = true;
  }

  private async void OnSupportCopyClicked(object? sender, EventArgs e)
  {
    try { await SupportUi.CopyAddressAsync(SupportCopyButton, _support!.Address); }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Окно «Созвоны»: копирование адреса страницы поддержки не удалось");
    }
  }

  private void OnSupportFailedCloseClicked(object? sender, EventArgs e) =>
    SupportFailed.IsVisible = false;
}
