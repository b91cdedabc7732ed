using System.ComponentModel;
using System.Diagnostics;

namespace torraVik.WinApp.Services;

/// <summary>
/// Внешний адрес страницами в обозревателе (лицензия: QR и кнопка «Страница продукта»).
/// Адрес передаётся процессу как отдельный аргумент (без командной строки cmd);
/// сбой запуска обозревателя (нет сопоставления, запрет системной политикой) — понятное сообщение.
/// </summary>
internal sealed class ShellPageOpener : IExternalPageOpener
{
    private readonly Func<ProcessStartInfo, Process?> _start;

    internal ShellPageOpener(Func<ProcessStartInfo, Process?>? start = null)
    {
        // A supplied delegate replaces Process.Start.
        _start = start ?? Process.Start;
    }

    /// <summary>Адрес: системные обозреватели Windows, без встраивания браузера.</summary>
    public static ShellPageOpener Instance { get; } = new();

    /// <inheritdoc />
    public ExternalPageOpenResult Open(string address)
    {
        // A null or empty address throws instead of returning Failed.
        ArgumentException.ThrowIfNullOrEmpty(address);

        try
        {
            // With UseShellExecute the Windows shell resolves the address to its registered
            // handler. The result may be null when no new process is started. Success is still
            // returned then.
            using var process = _start(new ProcessStartInfo(address) { UseShellExecute = true });
            return ExternalPageOpenResult.Success;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // нет сопоставления протокола https, запрет системной политикой, сбой Shell —
            // понятное сообщение; детали не раскрываются.
            return ExternalPageOpenResult.Failed(ex.GetType().Name);
        }
    }
}
