/*
 * Kernel32 error-mode imports and bit flags, with library lookup limited to System32.
 */
using System.Runtime.InteropServices;

namespace torraVik.WinApp.WinUI;

internal static partial class ErrorModeNative
{
  internal const uint SEM_FAILCRITICALERRORS = 0x0001;
  internal const uint SEM_NOGPFAULTERRORBOX = 0x0002;
  internal const uint SEM_NOOPENFILEERRORBOX = 0x8000;

  [LibraryImport("kernel32.dll")]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  internal static partial uint GetErrorMode();

  /// <summary>
  /// Returns the prior mode; OR flags onto the value from GetErrorMode to keep the existing bits.
  /// </summary>
  [LibraryImport("kernel32.dll")]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  internal static partial uint SetErrorMode(uint mode);
}
