/*
 * Holds the wait limits, polling intervals and retry counts that Run passes to UpdaterFlow through
 * the host. Every value is settable, and the defaults apply when the host is created without its
 * own timeouts.
 */
using System;

namespace torraVik.Updater
{
    internal sealed class UpdaterTimeouts
    {
        public TimeSpan AppExit { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan OtherInstances { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan OtherInstancesPoll { get; set; } = TimeSpan.FromMilliseconds(250);
        public TimeSpan Msiexec { get; set; } = TimeSpan.FromMinutes(20);
        public TimeSpan MsiexecPoll { get; set; } = TimeSpan.FromSeconds(5);
        public int VerifyRetries { get; set; } = 5;
        public TimeSpan VerifyRetryPause { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan RelaunchPause { get; set; } = TimeSpan.FromSeconds(2);
    }
}
