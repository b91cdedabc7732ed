/*
 * Declares the final outcomes the updater can report, and the view contract it drives: waiting,
 * installing, slow-install and skip-countdown screens, a final result, and one event for the
 * user's skip request.
 */
using System;

namespace torraVik.Updater
{
    internal enum UpdaterFinalKind
    {
        RebootRequired,
        RelaunchFailed,
        LaunchFailed,
        Timeout
    }

    /// <summary>UI callbacks used by the updater.</summary>
    internal interface IUpdaterView
    {
        event Action SkipRequested;
        void Run(Action work);
        void ShowWaiting();
        void ShowInstalling(string targetVersion);
        void ShowSlowInstall();
        void ShowSkipCountdown(int secondsLeft);
        void HideSkip();
        void ShowForeground();
        void ShowFinal(UpdaterFinalKind kind, string targetVersion);
    }
}
