/*
 * Kinds of model download error, each with a fixed numeric value; None is zero, so an unassigned
 * value defaults to None.
 */
namespace torraVik.Network.Models;

public enum ModelDownloadError
{
    None = 0,
    Offline = 1,
    HttpError = 2,
    Timeout = 3,
    HashMismatch = 4,
    DiskFull = 5,
    AccessDenied = 6,
    ProxyAuth = 7,
    TlsError = 8,
    DiskWrite = 9,
    ConnectionReset = 10,
}
