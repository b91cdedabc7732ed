using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Оконные операции WinUI над окном MAUI: перехват закрытия, размер и место в рабочей области,
/// «поверх всех окон». Размеры — в DIP, пересчитываются по DPI монитора окна.
/// Пока у окна нет обработчика (окно не создано), операции бросают <see cref="InvalidOperationException"/>.
/// </summary>
public static class WindowChrome
{
    /// <summary>
    /// Закрытие окна (крестик, Alt+F4) сначала спрашивает <paramref name="canClose"/>: окно закрывается,
    /// только когда ответ — <see langword="true"/>. Повторное нажатие, пока вопрос открыт, не задаёт второй вопрос.
    /// </summary>
    public static void InterceptClose(this MauiWindow window, Func<Task<bool>> canClose)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(canClose);
        var appWindow = AppWindowOf(window);
        var asking = false;
        var allowed = false;
        appWindow.Closing += async (_, args) =>
        {
            if (allowed)
            {
                return;
            }

            // Ответ асинхронный: закрытие отменяется сразу, а по согласию окно закрывается заново.
            args.Cancel = true;
            if (asking)
            {
                return;
            }

            asking = true;
            try
            {
                if (!await canClose())
                {
                    return;
                }

                allowed = true;
                if (Microsoft.Maui.Controls.Application.Current is { } application)
                {
                    application.CloseWindow(window);
                }
                else
                {
                    NativeOf(window).Close();
                }
            }
            finally
            {
                asking = false;
            }
        };
    }

    /// <summary>Ставит окно поверх всех окон или снимает это.</summary>
    public static void SetAlwaysOnTop(MauiWindow window, bool onTop)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (AppWindowOf(window).Presenter is not OverlappedPresenter presenter)
        {
            throw new InvalidOperationException("Окно без перекрываемого представления: «поверх всех окон» недоступно.");
        }

        presenter.IsAlwaysOnTop = onTop;
    }

    /// <summary>Рабочая область монитора окна (без панели задач), в DIP.</summary>
    public static (double Width, double Height) WorkAreaDip(MauiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var appWindow = AppWindowOf(window);
        var scale = ScaleOf(window);
        var work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        return (work.Width / scale, work.Height / scale);
    }

    /// <summary>
    /// Задаёт размер окна в DIP (не больше рабочей области). <paramref name="persisted"/> — окно остаётся
    /// на своём месте и лишь вдвигается в рабочую область; иначе ставится по центру рабочей области.
    /// </summary>
    public static void Place(MauiWindow window, double widthDip, double heightDip, bool persisted)
    {
        ArgumentNullException.ThrowIfNull(window);
        var appWindow = AppWindowOf(window);
        var scale = ScaleOf(window);
        var work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var width = Math.Min((int)Math.Round(widthDip * scale), work.Width);
        var height = Math.Min((int)Math.Round(heightDip * scale), work.Height);
        int x;
        int y;
        if (persisted)
        {
            var current = appWindow.Position;
            x = Math.Clamp(current.X, work.X, work.X + work.Width - width);
            y = Math.Clamp(current.Y, work.Y, work.Y + work.Height - height);
        }
        else
        {
            x = work.X + (work.Width - width) / 2;
            y = work.Y + (work.Height - height) / 2;
        }

        appWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    /// <summary>
    /// Кнопки заголовка (свернуть, развернуть, закрыть) в цветах темы: фон панели, текст, наведение.
    /// Окно без обработчика пропускается — цвета применятся, когда тема сменится в следующий раз.
    /// </summary>
    public static void ApplyTitleBar(this MauiWindow window, Func<string, Microsoft.Maui.Graphics.Color> themeColor)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(themeColor);
        if (window.Handler is null)
        {
            return;
        }

        var titleBar = AppWindowOf(window).TitleBar;
        var panel = Native(themeColor("PanelColor"));
        var text = Native(themeColor("TextColor"));
        titleBar.ButtonBackgroundColor = panel;
        titleBar.ButtonForegroundColor = text;
        titleBar.ButtonInactiveBackgroundColor = panel;
        titleBar.ButtonInactiveForegroundColor = Native(themeColor("MutedColor"));
        titleBar.ButtonHoverBackgroundColor = Native(themeColor("HoverColor"));
        titleBar.ButtonHoverForegroundColor = text;
        titleBar.ButtonPressedBackgroundColor = Native(themeColor("SelColor"));
        titleBar.ButtonPressedForegroundColor = text;
    }

    /// <summary>Разворачивает свёрнутое окно и выводит его на передний план.</summary>
    /// <returns><see langword="false"/>, когда окна ещё нет или Windows не отдала ему передний план.</returns>
    public static bool BringToFront(this MauiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.Handler is null)
        {
            return false;
        }

        var appWindow = AppWindowOf(window);
        if (appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }

        appWindow.Show();
        return SetForegroundWindow(HandleOf(window));
    }

    private static global::Windows.UI.Color Native(Microsoft.Maui.Graphics.Color color)
    {
        color.ToRgba(out var red, out var green, out var blue, out var alpha);
        return global::Windows.UI.Color.FromArgb(alpha, red, green, blue);
    }

    /// <summary>Окно WinUI под окном MAUI.</summary>
    internal static Microsoft.UI.Xaml.Window NativeOf(MauiWindow window) =>
        window.Handler?.PlatformView as Microsoft.UI.Xaml.Window
        ?? throw new InvalidOperationException("Окно ещё не создано.");

    /// <summary>Дескриптор окна Win32.</summary>
    internal static nint HandleOf(MauiWindow window) =>
        WinRT.Interop.WindowNative.GetWindowHandle(NativeOf(window));

    /// <summary><see cref="AppWindow"/> окна MAUI.</summary>
    internal static AppWindow AppWindowOf(MauiWindow window) =>
        AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(HandleOf(window)));

    private static double ScaleOf(MauiWindow window)
    {
        var dpi = GetDpiForWindow(HandleOf(window));
        return dpi == 0 ? 1d : dpi / 96d;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint window);
}
