using System.Runtime.InteropServices;

namespace torraVik.Windows.Processes;

/// <summary>
/// Немедленное завершение рабочего процесса с кодом: на Windows — <c>TerminateProcess</c> текущего процесса, без
/// отсоединения DLL, где зависшие нативные потоки движка могли бы задержать выход; вне Windows — средствами
/// среды выполнения (<see cref="Environment.Exit"/>).
/// </summary>
public static partial class ImmediateExit
{
    /// <summary>Завершает процесс с указанным кодом.</summary>
    public static Action<int> Now { get; } = Exit;

    private static void Exit(int exitCode)
    {
        Console.Out.Flush();
        Console.Error.Flush();
        if (OperatingSystem.IsWindows())
        {
            TerminateProcess(GetCurrentProcess(), unchecked((uint)exitCode));
        }

        Environment.Exit(exitCode);
    }

    [LibraryImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool TerminateProcess(nint process, uint exitCode);
}
