using torraVik.WinApp.WinUI;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace torraVik.WinApp.Services;

/// <summary>Подключение главного окна MAUI: передний план и мигание кнопки — через <see cref="WindowAttention"/>.</summary>
public sealed partial class MainWindowState
{
    /// <summary>Подключает главное окно; <paramref name="shownSessionId"/> — созвон, открытый на его странице.</summary>
    public void Attach(MauiWindow window, Func<long?> shownSessionId)
    {
        ArgumentNullException.ThrowIfNull(window);
        Attach(() => WindowAttention.IsForeground(window), shownSessionId, () => WindowAttention.RequestAttention(window));
    }
}
