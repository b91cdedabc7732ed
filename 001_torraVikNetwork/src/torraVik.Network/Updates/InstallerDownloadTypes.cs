/*
 * Immutable records holding a download's progress snapshot and its final state, error, status code
 * and path.
 */
using System;

namespace torraVik.Network.Updates;

public sealed record InstallerDownloadProgress(
    long ReceivedBytes,
    long TotalBytes,
    double BytesPerSecond,
    TimeSpan? Remaining,
    string Source);

/// <summary>
/// RequiredFreeBytes is zero unless the caller sets it.
/// </summary>
public sealed record InstallerDownloadResult(
    InstallerDownloadState State,
    InstallerDownloadError Error,
    int? HttpStatus,
    string? FilePath,
    long RequiredFreeBytes = 0);
