/*
 * Immutable records carrying update state: one snapshot combining check, offer, download,
 * disk-space and notice details, the smaller views nested in it, and a startup result.
 */
using torraVik.Core.Update;

namespace torraVik.WinApp.Services;

/// <summary>
/// The record enforces no link between its members, so any mix of null and set sections can be
/// built.
/// </summary>
public sealed record UpdateSnapshot(
    UpdateTarget? Target,
    bool Checking,
    DateTimeOffset? LastSuccessfulCheck,
    UpdateButtonResult? ButtonResult,
    UpdateOfferView? Offer,
    UpdateDownloadView? Download,
    UpdateSpaceShortage? NoSpace,
    ActivityKind? Busy,
    UpdateNotice? Notice,
    bool BarVisible,
    bool CanInstallNow,
    bool InstallSupported,
    bool AttemptsExhausted,
    IReadOnlyList<string> SourceHosts);

public sealed record UpdateOfferView(
    ProductVersion Version, long Size, string? Notes, bool NewEula, bool Downloaded);

public sealed record UpdateDownloadView(
    UpdateDownloadPhase Phase, bool Foreground, long ReceivedBytes, long TotalBytes);

/// <summary>
/// Both values are byte counts; the shortfall itself is not stored.
/// </summary>
public sealed record UpdateSpaceShortage(long RequiredBytes, long FreeBytes);

public sealed record StartupOutcome(
    bool Launched, UpdateState State, UpdateStateLoadStatus StateStatus);
