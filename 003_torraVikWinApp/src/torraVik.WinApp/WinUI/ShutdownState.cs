using System.Runtime.InteropServices;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Признак завершения сеанса Windows, считываемый через <c>GetSystemMetrics(SM_SHUTTINGDOWN)</c>.
/// </summary>
internal static partial class ShutdownState
{
    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    /// <summary>
    /// Истина, когда система уже завершает сеанс. Вне Windows сигнала завершения сеанса нет — всегда ложь.
    /// </summary>
    public static bool IsShuttingDown() => OperatingSystem.IsWindows() && GetSystemMetrics(SmShuttingDown) != 0;

    // SM_SHUTTINGDOWN из winuser.h
    private const int SmShuttingDown = 0x2000;
}
