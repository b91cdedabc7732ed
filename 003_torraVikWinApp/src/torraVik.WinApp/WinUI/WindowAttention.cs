using System.Runtime.InteropServices;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace torraVik.WinApp.WinUI;

/// <summary>Передний план окна и мигание его кнопки на панели задач (user32).</summary>
public static class WindowAttention
{
    private const uint FlashTray = 0x2;
    private const uint FlashUntilForeground = 0xC;

    /// <summary>Окно сейчас на переднем плане.</summary>
    public static bool IsForeground(MauiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return window.Handler is not null && WindowChrome.HandleOf(window) == GetForegroundWindow();
    }

    /// <summary>Мигает кнопкой окна на панели задач, пока окно не выйдет на передний план; фокус не отбирает.</summary>
    public static void RequestAttention(MauiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = WindowChrome.HandleOf(window),
            Flags = FlashTray | FlashUntilForeground,
        };
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
