/*
 * Exposes the platform theme, a write-only user theme, merged dictionaries, a theme-change event
 * and UI-thread dispatch.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Services;

internal interface IThemeHost
{
  AppTheme PlatformTheme { get; }

  AppTheme UserTheme { set; }

  ICollection<ResourceDictionary> MergedDictionaries { get; }

  event EventHandler? PlatformThemeChanged;

  void RunOnUiThread(Action action);
}
