/*
 * Declares the clock, signal wait, process lookup, instance counting, shutdown check, installer
 * and app launching, and environment-variable operations that the updater reaches through one
 * interface.
 */
using System;
using System.Threading;

namespace torraVik.Updater
{
    /// <summary>External behavior used by updater orchestration.</summary>
    internal interface IUpdaterSystem
    {
        DateTime UtcNow { get; }
        bool Wait(WaitHandle signal, TimeSpan timeout);
        /// <summary>
        /// The process is identified by its id together with its start time in UTC ticks, and the
        /// status, process handle and detail text all come back through the return value and out
        /// parameters.
        /// </summary>
        AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process,
            out string detail);
        int CountOtherInstances(string installFolder, string appExe);
        bool IsShuttingDown();
        IInstallerProcess StartMsiexec(string arguments, string workingDirectory);
        bool StartApp(string exe, string arguments, string workingDirectory, out string detail);
        void SetEnvironmentVariable(string name, string value);
    }
}
