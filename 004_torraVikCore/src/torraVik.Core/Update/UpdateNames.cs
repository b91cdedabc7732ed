namespace torraVik.Core.Update;

/// <summary>
/// Wire names for state set.
/// </summary>
/// <remarks>
/// Encoding comes from names rather than ordinals, so that reordering an enum
/// can never change what is written to disk.
/// </remarks>
internal static class UpdateNames
{
    /// <summary>The name a channel is written as.</summary>
    public static string Of(UpdateChannel channel) => channel != UpdateChannel.Beta ? "stable" : "beta";

    /// <summary>Reads a channel name.</summary>
    public static bool TryChannel(string text, out UpdateChannel channel)
    {
        // The out value is always assigned: any text other than "stable", including null or a
        // mismatched case, yields Beta, so callers must check the return value before using it.
        channel = text == "stable" ? UpdateChannel.Stable : UpdateChannel.Beta;
        // Matching is exact and case-sensitive, so "Beta" or " beta" is rejected.
        return text is "beta" or "stable";
    }

    /// <summary>The name a launch mode is written as.</summary>
    public static string Of(InstallMode mode) => mode switch
    {
        InstallMode.Now => "now",
        InstallMode.Close => "close",
        _ => "startup",
    };

    /// <summary>Reads a launch mode name.</summary>
    public static bool TryMode(string text, out InstallMode mode)
    {
        // Unknown or null text falls through to Now; that value carries no meaning when the method
        // returns false.
        mode = text switch
        {
            "close" => InstallMode.Close,
            "startup" => InstallMode.Startup,
            _ => InstallMode.Now,
        };
        // This list must name every text the switch above maps, plus the name that reaches the
        // fallback.
        return text is "now" or "close" or "startup";
    }

    /// <summary>The name an install failure is written as.</summary>
    public static string Of(InstallFailureKind kind) => kind switch
    {
        InstallFailureKind.Failed => "failed",
        InstallFailureKind.Interrupted => "interrupted",
        InstallFailureKind.Timeout => "timeout",
        _ => "launchFailed",
    };

    /// <summary>Reads a failure kind name.</summary>
    public static bool TryFailureKind(string text, out InstallFailureKind kind)
    {
        // On unknown or null text the out value is Failed, and the return value is false.
        kind = text switch
        {
            "interrupted" => InstallFailureKind.Interrupted,
            "timeout" => InstallFailureKind.Timeout,
            "launchFailed" => InstallFailureKind.LaunchFailed,
            _ => InstallFailureKind.Failed,
        };
        // "failed" is listed here because the switch reaches Failed only through its fallback.
        return text is "failed" or "interrupted" or "timeout" or "launchFailed";
    }

    /// <summary>The name a notice is written as.</summary>
    public static string Of(UpdateNoticeKind kind) => kind switch
    {
        UpdateNoticeKind.Updated => "updated",
        UpdateNoticeKind.Failed => "failed",
        UpdateNoticeKind.Interrupted => "interrupted",
        UpdateNoticeKind.NoMoreAttempts => "noMoreAttempts",
        UpdateNoticeKind.RebootRequired => "rebootRequired",
        _ => "corrupted",
    };

    /// <summary>Reads a notice kind name.</summary>
    public static bool TryNoticeKind(string text, out UpdateNoticeKind kind)
    {
        // Unknown or null text yields Updated, the same value the literal "updated" gives.
        kind = text switch
        {
            "failed" => UpdateNoticeKind.Failed,
            "interrupted" => UpdateNoticeKind.Interrupted,
            "noMoreAttempts" => UpdateNoticeKind.NoMoreAttempts,
            "rebootRequired" => UpdateNoticeKind.RebootRequired,
            "corrupted" => UpdateNoticeKind.Corrupted,
            _ => UpdateNoticeKind.Updated,
        };
        // A name added to the writer needs a match here, or reading it back returns false.
        return text is "updated" or "failed" or "interrupted" or "noMoreAttempts" or "rebootRequired" or "corrupted";
    }

    /// <summary>The name an updater outcome is written as.</summary>
    public static string Of(UpdaterOutcome outcome) => outcome switch
    {
        UpdaterOutcome.MsiexecExited => "msiexecExited",
        UpdaterOutcome.Skipped => "skipped",
        UpdaterOutcome.AppDidNotExit => "appDidNotExit",
        UpdaterOutcome.OtherInstance => "otherInstance",
        UpdaterOutcome.ShuttingDown => "shuttingDown",
        UpdaterOutcome.VerifyFailed => "verifyFailed",
        UpdaterOutcome.Timeout => "timeout",
        _ => "msiexecNotStarted",
    };

    /// <summary>Reads an updater outcome name.</summary>
    public static bool TryOutcome(string text, out UpdaterOutcome outcome)
    {
        // "msiexecExited" is matched only by the fallback, so this list alone decides whether it
        // is accepted.
        outcome = text switch
        {
            "skipped" => UpdaterOutcome.Skipped,
            "appDidNotExit" => UpdaterOutcome.AppDidNotExit,
            "otherInstance" => UpdaterOutcome.OtherInstance,
            "shuttingDown" => UpdaterOutcome.ShuttingDown,
            "verifyFailed" => UpdaterOutcome.VerifyFailed,
            "timeout" => UpdaterOutcome.Timeout,
            "msiexecNotStarted" => UpdaterOutcome.MsiexecNotStarted,
            _ => UpdaterOutcome.MsiexecExited,
        };
        // The order of these names does not matter; membership does.
        return text is "msiexecExited" or "appDidNotExit" or "otherInstance" or "skipped"
            or "timeout" or "shuttingDown" or "verifyFailed" or "msiexecNotStarted";
    }
}
