/*
 * Declares two plain enums, one of outcome codes and one of three modes, with no logic.
 */
using System.Threading;

namespace torraVik.Updater
{
    internal enum UpdaterOutcome
    {
        /// <summary>
        /// Being first, this member has value zero, so default(UpdaterOutcome) is MsiexecExited.
        /// </summary>
        MsiexecExited,
        Skipped,
        AppDidNotExit,
        OtherInstance,
        ShuttingDown,
        VerifyFailed,
        Timeout,
        MsiexecNotStarted
    }

    internal enum InstallMode
    {
        Now,
        Close,
        Startup
    }
}
