/*
 * Static handlers for the update banner and card. Install delegates to UpdateService with an exit
 * callback. Copy puts the download page address on the clipboard and briefly shows a copied label.
 * Open hands the page and install kind to the launcher. Install and copy log failures instead of
 * rethrowing.
 */
using torraVik.Network.Updates;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace torraVik.WinApp.Controls;

/// <summary>
/// Действия баннера и карточки обновления: установка по запросу пользователя, копирование адреса страницы загрузки
/// и открытие этой страницы.
/// </summary>
internal static class UpdateUi
{
  /// <summary>
  /// The copied label stays for this long before the finally block restores it.
  /// </summary>
  private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(2);

  public static async Task InstallNowAsync(UpdateService service, ILogger? logger)
  {
    ArgumentNullException.ThrowIfNull(service);

    try
    {
      // Passes RequestExitAsync, which asks the running App to exit, or completes at once when
      // Application.Current is not App.
      await service.InstallNowAsync(RequestExitAsync);
    }
    catch (Exception error)
    {
      logger?.LogError(error, "Обновление: «Установить сейчас» не выполнена");
    }
  }

  public static async Task CopyPageAsync(Button button, ILogger? logger)
  {
    ArgumentNullException.ThrowIfNull(button);

    try
    {
      await Clipboard.Default.SetTextAsync(UpdateSources.DownloadPage.AbsoluteUri);
      button.Text = AppResources.Update_PageCopied;
      await Task.Delay(CopiedFor);
    }
    catch (Exception error)
    {
      logger?.LogWarning("Обновление: адрес страницы загрузки не скопирован ({ErrorType})", error.GetType().Name);
    }
    finally
    {
      // Runs after success or failure, so the button always returns to its copy label.
      button.Text = AppResources.Update_CopyPage;
    }
  }

  public static void OpenPage(ILogger? logger) =>
    DownloadPageLauncher.Open(UpdateSources.DownloadPage, StartupContext.Install.Kind, logger);

  /// <summary>Завершение приложения, которое запрашивает обновление перед установкой.</summary>
  private static Task RequestExitAsync() =>
    Application.Current is App app ? app.RequestExitAsync() : Task.CompletedTask;
}
