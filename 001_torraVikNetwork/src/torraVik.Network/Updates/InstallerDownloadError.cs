/*
 * Kinds of installer download error, each with a fixed numeric value; None is zero, so an
 * unassigned value reads as None.
 */
namespace torraVik.Network.Updates;

public enum InstallerDownloadError
{
    None = 0,
    NetworkUnavailable = 1,
    HttpError = 2,
    Timeout = 3,
    HashMismatch = 4,
    DiskFull = 5,
    AccessDenied = 6,
    ProxyAuth = 7,
    TlsError = 8,
    IoError = 9,
    EmbeddedOperationFailed = 10,
}
