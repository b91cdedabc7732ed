/*
 * Groups the enumerations for update channels, file kinds, check results, notices, install timing
 * and updater outcomes; all members take implicit values numbered from zero.
 */
namespace torraVik.Core.Update;

public enum UpdateChannel
{
    Beta,
    Stable
}

/// <summary>
/// Has the same member names and values as UpdateTarget but is a distinct type, so converting
/// between them needs an explicit cast or mapping.
/// </summary>
public enum UpdateFileKind
{
    Msi,
    Portable
}

public enum UpdateTarget
{
    Msi,
    Portable
}

public enum UpdateCheckOutcome { Latest, Available, NotConfirmed }

public enum UpdateNoticeKind
{
    Updated,
    Failed,
    Interrupted,
    NoMoreAttempts,
    RebootRequired,
    Corrupted
}

public enum ExitIntent { Normal, Now }
public enum InstallMode { Now, Close, Startup }

public enum StartupAction { None, Launch }

public enum CheckFailure { None, Offline, SourcesUnavailable, NotConfirmed }

public enum InstallerFileState { Missing, Present, SizeMismatch }

public enum InstallFailureKind { Failed, Interrupted, Timeout, LaunchFailed }

public enum UpdaterOutcome
{
    MsiexecExited,
    Skipped,
    AppDidNotExit,
    OtherInstance,
    ShuttingDown,
    VerifyFailed,
    Timeout,
    MsiexecNotStarted
}
