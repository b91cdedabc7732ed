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
    /// Истина, когда система уже завершает сеанс.
    /// </summary>
    public static bool IsShuttingDown() => GetSystemMetrics(SmShuttingDown) != 0;

    // SM_SHUTTINGDOWN из winuser.h
    private const int SmShuttingDown = 0x2000;
}
