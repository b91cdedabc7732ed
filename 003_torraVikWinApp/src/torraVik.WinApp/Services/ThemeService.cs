/*
 * Applies the user's light, dark or system theme choice to a MAUI application by swapping a color
 * resource dictionary. IThemeHost wraps the application, and ApplicationThemeHost is the real
 * adapter. Attach must run first and only once, because it stores the host, subscribes to platform
 * changes and applies the initial choice. Apply and platform changes both end in Refresh on the UI
 * thread, which raises ThemeApplied only when the effective theme changes.
 */
using torraVik.Core.Settings;
using torraVik.WinApp.Resources.Styles;

namespace torraVik.WinApp.Services;

/// <summary>Доступ к теме и ресурсам приложения, независимый от платформы.</summary>
internal interface IThemeHost
{
    event EventHandler PlatformThemeChanged;

    AppTheme PlatformTheme { get; }

    AppTheme UserTheme { set; }

    ICollection<ResourceDictionary> MergedDictionaries { get; }

    void RunOnUiThread(Action action);
}

/// <summary>Применяет выбранную тему к приложению после привязки через Attach.</summary>
public sealed class ThemeService : IThemeApplier
{
    private IThemeHost? _host;
    private ThemeChoice _choice;
    /// <summary>
    /// This starts as AppTheme.Unspecified, which Resolve never returns, so the first Refresh
    /// always installs a color dictionary.
    /// </summary>
    private AppTheme _applied;

    public event EventHandler<AppTheme>? ThemeApplied;

    /// <summary>Последний примененный выбор пользователя.</summary>
    public ThemeChoice Choice => _choice;

    public AppTheme Effective => _applied;

    public void Attach(Microsoft.Maui.Controls.Application application, ThemeChoice choice) =>
        Attach(new ApplicationThemeHost(application), choice);

    internal void Attach(IThemeHost host, ThemeChoice choice)
    {
        ArgumentNullException.ThrowIfNull(host);
        // A second Attach throws instead of replacing the host or subscribing twice.
        if (_host is not null)
        {
            throw new InvalidOperationException("ThemeService уже подключена к приложению.");
        }

        _host = host;
        host.PlatformThemeChanged += OnPlatformThemeChanged;
        Apply(choice);
    }

    public void Apply(ThemeChoice choice)
    {
        IThemeHost host = _host ?? throw new InvalidOperationException("ThemeService не подключена: вызовите Attach.");
        host.RunOnUiThread(() =>
        {
            // Choice updates only when this action runs, so after a call from a background thread
            // it may lag until the dispatcher reaches the action.
            _choice = choice;
            host.UserTheme = UserThemeFor(choice);
            Refresh(host);
        });
    }

    internal static AppTheme UserThemeFor(ThemeChoice choice) => choice switch
    {
        ThemeChoice.Light => AppTheme.Light,
        ThemeChoice.Dark => AppTheme.Dark,
        // При системном выборе пользовательская тема не задается, и ведет платформа.
        _ => AppTheme.Unspecified,
    };

    /// <summary>
    /// Any choice other than Light or Dark follows the platform, and an Unspecified platform theme
    /// yields Light, so the result is always Light or Dark.
    /// </summary>
    internal static AppTheme Resolve(ThemeChoice choice, AppTheme platformTheme) => choice switch
    {
        ThemeChoice.Light => AppTheme.Light,
        ThemeChoice.Dark => AppTheme.Dark,
        _ => platformTheme == AppTheme.Dark ? AppTheme.Dark : AppTheme.Light,
    };

    private void OnPlatformThemeChanged(object? sender, EventArgs e)
    {
        // Смена системной темы применяется на UI-потоке.
        if (_host is { } host)
        {
            host.RunOnUiThread(() => Refresh(host));
        }
    }

    private void Refresh(IThemeHost host)
    {
        AppTheme effective = Resolve(_choice, host.PlatformTheme);
        // For example, with choice Dark, a platform switch from Light to Dark still resolves to
        // Dark, so nothing is swapped and no event fires.
        if (effective == _applied)
        {
            return;
        }

        ICollection<ResourceDictionary> dictionaries = host.MergedDictionaries;
        // The matches are copied to a list first because removing items while enumerating the
        // collection would fail. Every light or dark dictionary is removed, and other dictionaries
        // stay.
        foreach (ResourceDictionary dictionary in dictionaries
                     .Where(dictionary => dictionary is DarkColors or LightColors)
                     .ToList())
        {
            dictionaries.Remove(dictionary);
        }

        dictionaries.Add(effective == AppTheme.Dark ? new DarkColors() : new LightColors());
        _applied = effective;
        ThemeApplied?.Invoke(this, effective);
    }
}

internal sealed class ApplicationThemeHost : IThemeHost
{
    private readonly Microsoft.Maui.Controls.Application _application;

    public ApplicationThemeHost(Microsoft.Maui.Controls.Application application)
    {
        ArgumentNullException.ThrowIfNull(application);
        _application = application;
        application.RequestedThemeChanged += (_, _) => PlatformThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? PlatformThemeChanged;

    public AppTheme PlatformTheme => _application.PlatformAppTheme;

    public AppTheme UserTheme
    {
        set => _application.UserAppTheme = value;
    }

    public ICollection<ResourceDictionary> MergedDictionaries => _application.Resources.MergedDictionaries;

    /// <summary>
    /// The action runs inline when the caller is already on the dispatcher's thread, and otherwise
    /// it is queued.
    /// </summary>
    public void RunOnUiThread(Action action)
    {
        if (_application.Dispatcher.IsDispatchRequired)
        {
            _application.Dispatcher.Dispatch(action);
        }
        else
        {
            action();
        }
    }
}
