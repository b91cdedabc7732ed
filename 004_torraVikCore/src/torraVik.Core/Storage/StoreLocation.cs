namespace torraVik.Core.Storage;

/// <summary>
/// Decides what kind of location a store path points at.
/// </summary>
internal static class StoreLocation
{
    /// <summary>
    /// True for UNC (<c>\\server\share</c>, <c>//server/share</c>), including the
    /// \\?\UNC\ (and //?/UNC/) long-path form. Device paths such as <c>\\?\C:\...</c>
    /// are not UNC.
    /// </summary>
    public static bool IsUncPath(string path)
    {
        if (path.Length < 2 || !IsSeparator(path[0]) || !IsSeparator(path[1]))
        {
            return false;
        }

        // \\?\... / \\.\...: only UNC when the namespace that follows is "UNC".
        bool devicePrefix = path.Length >= 4 && path[2] is '.' or '?';

        return !devicePrefix
            || !IsSeparator(path[3])
            || (path.AsSpan(4).StartsWith("UNC".AsSpan(), StringComparison.OrdinalIgnoreCase)
                && (path.Length == 7 || (path.Length > 7 && IsSeparator(path[7]))));
    }

    /// <summary>
    /// True when <paramref name="fullPath"/>'s root volume is a mapped network drive.
    /// Always false off Windows.
    /// </summary>
    public static bool IsNetworkDrive(string fullPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            string? root = Path.GetPathRoot(fullPath);
            return !string.IsNullOrEmpty(root)
                && new System.IO.DriveInfo(root).DriveType == System.IO.DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException)
        {
            // A volume that cannot be probed is reported as "not a network drive"
            // rather than failing the caller.
            return false;
        }
    }

    private static bool IsSeparator(char c) => c is '/' or '\\';
}
