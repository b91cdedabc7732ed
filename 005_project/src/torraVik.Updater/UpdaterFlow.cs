/*
 * Runs one update from start to finish. A background task opens and hashes the installer while the
 * app is awaited, and then other copies of the app, system shutdown and an optional skip countdown
 * are checked before msiexec or a fake install runs. Execute returns an outcome, Run writes it to
 * the result file, and Finish releases the instance lock and decides whether to show a final
 * screen or start the app again. Flags set during the run (_msiexecStarted, _slowInstall) feed
 * Run's error mapping and ShouldRelaunch, and each step is logged by name so the log alone shows
 * how far the update got.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace torraVik.Updater
{
    /// <summary>
    /// Сам процесс обновления. Каждый исход записывается в журнал и в файл результата, после
    /// чего программа при необходимости запускается заново.
    /// </summary>
    internal sealed class UpdaterFlow
    {
        /// <summary>
        /// Relaunch tries to start the app this many times, pausing only between attempts.
        /// </summary>
        private const int RelaunchAttempts = 3;
        /// <summary>
        /// msiexec exit codes that mean success needing a restart; for either one, Finish shows the
        /// reboot screen instead of relaunching.
        /// </summary>
        private const int RebootRequiredCode = 3010;
        private const int RestartInitiatedCode = 1641;
        /// <summary>
        /// Win32 error codes read from the low 16 bits of an IOException HResult; either one means
        /// another process holds the installer, so it is retried rather than failed.
        /// </summary>
        private const int SharingViolationCode = 32;
        private const int LockViolationCode = 33;
        private const string SkipArgument = "--skip-pending-update";
        /// <summary>
        /// Set before relaunch only for a fake plan that carries RelaunchVersion and only after
        /// exit code 0.
        /// </summary>
        private const string DevVersionVariable = "TALVETEC_DEV_APP_VERSION";

        private readonly InstallPlan _plan;
        private readonly UpdaterLog _log;
        private readonly IUpdaterSystem _system;
        private readonly IUpdaterView _view;
        private readonly IUpdaterInstance _instance;
        private readonly UpdaterTimeouts _timeouts;
        /// <summary>
        /// Manual-reset and never reset, so a skip requested at any time after construction stays
        /// set and ends the countdown on its first tick.
        /// </summary>
        private readonly ManualResetEvent _skipRequested = new ManualResetEvent(false);

        /// <summary>
        /// Set once msiexec has actually started; Run uses it to map an unexpected exception to
        /// Timeout instead of MsiexecNotStarted.
        /// </summary>
        private bool _msiexecStarted;
        /// <summary>
        /// Set when msiexec outlives its timeout; after that, ShouldRelaunch relaunches only on an
        /// activation request.
        /// </summary>
        private bool _slowInstall;
        private DateTime _started = DateTime.UtcNow;

        public UpdaterFlow(InstallPlan plan, UpdaterLog log, IUpdaterSystem system, IUpdaterView view,
                           IUpdaterInstance instance, UpdaterTimeouts timeouts = null)
        {
            _plan = plan;
            _log = log;
            _system = system;
            _view = view;
            _instance = instance;
            _timeouts = timeouts ?? new UpdaterTimeouts();
            // A skip request only sets the event; CountdownSkipped is what reacts to it.
            _view.SkipRequested += () => _skipRequested.Set();
        }

        /// <summary>Выполняет обновление, записывает результат и возвращает исход.</summary>
        public UpdaterOutcome Run()
        {
            // Reset here so the result's start time covers this run rather than the object's
            // construction.
            _started = DateTime.UtcNow;
            int? exitCode = null;
            _log.Write("start", "mode=" + _plan.Mode + " target=" + _plan.TargetVersion + " current=" + _plan.CurrentVersion);
            UpdaterOutcome outcome;
            try
            {
                _view.ShowWaiting();
                outcome = Execute(out exitCode);
            }
            catch (Exception e)
            {
                _log.Write("unhandled", e.GetType().Name + " hresult=0x" + e.HResult.ToString("x8", CultureInfo.InvariantCulture));
                // An exception after msiexec started leaves its result unknown and is reported as
                // Timeout; earlier exceptions count as not started.
                outcome = _msiexecStarted ? UpdaterOutcome.Timeout : UpdaterOutcome.MsiexecNotStarted;
                exitCode = null;
            }
            // The result is written before Finish so it exists even if relaunching fails or
            // throws.
            WriteResult(outcome, exitCode);
            try
            {
                // Failures in Finish are only logged; the outcome already written is still
                // returned.
                Finish(outcome, exitCode);
            }
            catch (Exception e)
            {
                _log.Write("finish-failed", e.GetType().Name);
            }
            return outcome;
        }

        private void WriteResult(UpdaterOutcome outcome, int? msiExitCode)
        {
            // Called at the end of Run and possibly earlier from AwaitSlowInstall; the later call
            // overwrites the file at ResultPath.
            InstallResult result = new InstallResult(_plan.TargetVersion, _plan.Mode, outcome,
                msiExitCode, _started, DateTime.UtcNow);
            try
            {
                result.WriteAtomic(_plan.ResultPath);
                _log.Write("result", "outcome=" + outcome + (msiExitCode.HasValue ? " msi=" + msiExitCode.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));
            }
            catch (Exception e)
            {
                // A failed write is logged and otherwise ignored, so the update still finishes and
                // may relaunch.
                _log.Write("result-failed", e.GetType().Name);
            }
        }

        private UpdaterOutcome Execute(out int? msiExitCode)
        {
            msiExitCode = null;
            // Verification runs on the thread pool while this thread waits for the app, so hashing
            // a large package overlaps with the app's shutdown.
            System.Threading.Tasks.Task<VerifiedInstaller> verification = System.Threading.Tasks.Task.Run(() => OpenAndVerifyInstaller());
            // Проверка пакета идёт параллельно с ожиданием закрытия приложения.
            bool appExited;
            // If the wait throws or the app stays open, the verification task may still be running
            // and will own an open stream; DisposeWhenReady closes it later instead of blocking
            // here.
            try
            {
                appExited = WaitForAppExit();
            }
            catch
            {
                DisposeWhenReady(verification);
                throw;
            }
            if (!appExited)
            {
                DisposeWhenReady(verification);
                return UpdaterOutcome.AppDidNotExit;
            }
            // The installing screen appears before waiting for verification, which may still be
            // hashing.
            _view.ShowInstalling(_plan.TargetVersion);
            // OpenAndVerifyInstaller catches its own errors, so this normally yields a
            // VerifiedInstaller; GetResult would rethrow any other exception directly into Run's
            // catch.
            VerifiedInstaller verified = verification.GetAwaiter().GetResult();
            if (verified.Busy)
            {
                verified.Dispose();
                // Пакет занят другим процессом: проверка повторяется.
                verified = ReopenBusyInstaller();
            }
            // The stream stays open with FileShare.Read through the remaining checks and the whole
            // install, so the verified package cannot be rewritten before msiexec reads it.
            using (verified)
            {
                // A null stream means verification failed; the file is deleted only when its size
                // or hash was wrong.
                if (verified.Stream == null)
                {
                    DeleteMismatchedInstaller(verified);
                    return UpdaterOutcome.VerifyFailed;
                }
                // Each early return below skips msiexec, and the using block still closes the
                // verified stream.
                if (!WaitForOtherInstances())
                {
                    return UpdaterOutcome.OtherInstance;
                }
                if (_system.IsShuttingDown())
                {
                    _log.Write("shutting-down", string.Empty);
                    return UpdaterOutcome.ShuttingDown;
                }
                // The countdown runs only for startup-mode plans with a positive SkipSeconds;
                // other plans install straight away.
                if (_plan.Mode == InstallMode.Startup && _plan.SkipSeconds > 0 && CountdownSkipped())
                {
                    return UpdaterOutcome.Skipped;
                }
                return Install(out msiExitCode);
            }
        }

        /// <summary>
        /// Attaches a continuation instead of waiting, so Execute returns at once; a faulted or
        /// cancelled task produces no VerifiedInstaller and nothing to close.
        /// </summary>
        private static void DisposeWhenReady(System.Threading.Tasks.Task<VerifiedInstaller> verification)
        {
            // Дескриптор закрывается по завершении фоновой проверки, иначе он утечёт.
            verification.ContinueWith(task => task.Result.Dispose(),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        private void Finish(UpdaterOutcome outcome, int? msiExitCode)
        {
            // Release comes first because it stops listening and takes a final look at the
            // activation event, so the ActivateRequested read next includes a request that arrived
            // at the last moment.
            _instance.Release();
            bool activated = _instance.ActivateRequested;
            string version = _plan.TargetVersion;
            // A skipped update always restarts the app with SkipArgument, bypassing
            // ShouldRelaunch.
            if (outcome == UpdaterOutcome.Skipped)
            {
                if (!Relaunch(SkipArgument, withDevVersion: false))
                {
                    _view.ShowFinal(UpdaterFinalKind.LaunchFailed, version);
                }
                return;
            }
            // After a timeout msiexec may still be running, so the app is not started; only the
            // timeout screen is shown.
            if (outcome == UpdaterOutcome.Timeout)
            {
                _view.ShowFinal(UpdaterFinalKind.Timeout, version);
                return;
            }
            // Both restart codes end here with the reboot screen, and the app is not relaunched.
            if (outcome == UpdaterOutcome.MsiexecExited
                && (msiExitCode == RestartInitiatedCode || msiExitCode == RebootRequiredCode))
            {
                _view.ShowFinal(UpdaterFinalKind.RebootRequired, version);
                return;
            }
            if (!ShouldRelaunch(outcome, activated))
            {
                return;
            }
            // Only exit code 0 from a finished install enables the dev version variable; any other
            // relaunch goes without it.
            bool installed = outcome == UpdaterOutcome.MsiexecExited && msiExitCode == 0;
            if (!Relaunch(string.Empty, withDevVersion: installed))
            {
                _view.ShowFinal(UpdaterFinalKind.RelaunchFailed, version);
            }
        }

        /// <summary>
        /// Программа не запускается заново, если она не закрылась, уже запущена другая её копия
        /// или система завершает работу. После долгой установки запуск нужен только по запросу.
        /// </summary>
        internal bool ShouldRelaunch(UpdaterOutcome outcome, bool activated)
        {
            if (outcome == UpdaterOutcome.AppDidNotExit
                || outcome == UpdaterOutcome.OtherInstance
                || outcome == UpdaterOutcome.ShuttingDown)
            {
                return false;
            }
            // Example: a normal install with RelaunchAlways false and no activation gives false,
            // and with RelaunchAlways true gives true. After a slow install, RelaunchAlways is
            // ignored and only activated counts.
            return _slowInstall ? activated : (_plan.RelaunchAlways || activated);
        }

        private bool WaitForAppExit()
        {
            AppOpenStatus status = _system.OpenApp(_plan.AppProcessId, _plan.AppStartTimeUtcTicks,
                out IAppProcess app, out string openDetail);
            // Gone counts as exited because there is nothing to wait for, Failed aborts the
            // update, and any other status returns a handle to wait on.
            switch (status)
            {
                case AppOpenStatus.Gone:
                    _log.Write("app-gone", openDetail);
                    return true;
                case AppOpenStatus.Failed:
                    _log.Write("app-wait-failed", openDetail);
                    return false;
            }
            // The handle is disposed whether or not the app exits in time.
            using (app)
            {
                if (app.WaitForExit(_timeouts.AppExit))
                {
                    _log.Write("app-exited", string.Empty);
                    return true;
                }
            }
            // The timeout is logged as whole seconds, with the fraction truncated.
            _log.Write("app-did-not-exit", "seconds=" + ((int)_timeouts.AppExit.TotalSeconds).ToString(CultureInfo.InvariantCulture));
            return false;
        }

        private bool WaitForOtherInstances()
        {
            // The count is taken before the deadline check, so at least one count happens even
            // with a zero timeout; the loop ends as soon as a count reaches zero.
            DateTime deadline = _system.UtcNow + _timeouts.OtherInstances;
            while (true)
            {
                int count = _system.CountOtherInstances(_plan.InstallFolder, _plan.AppExe);
                if (count == 0)
                {
                    return true;
                }
                if (_system.UtcNow >= deadline)
                {
                    _log.Write("other-instance", "count=" + count.ToString(CultureInfo.InvariantCulture));
                    return false;
                }
                _system.Wait(null, _timeouts.OtherInstancesPoll);
            }
        }

        private bool CountdownSkipped()
        {
            bool skipped = false;
            // Example: SkipSeconds 5 shows 5, 4, 3, 2 and 1, each for up to one second. An
            // already-set event returns at once and ends the loop on the first tick.
            for (int left = _plan.SkipSeconds; left > 0; left--)
            {
                _view.ShowSkipCountdown(left);
                if (_system.Wait(_skipRequested, TimeSpan.FromSeconds(1)))
                {
                    skipped = true;
                    break;
                }
            }
            // The skip UI is hidden in both cases before logging.
            _view.HideSkip();
            _log.Write(skipped ? "skipped" : "skip-expired", string.Empty);
            return skipped;
        }

        private UpdaterOutcome Install(out int? exitCode)
        {
            exitCode = null;
            // A fake plan never starts msiexec and leaves _msiexecStarted false; it waits Seconds
            // and reports its ExitCode as if msiexec had exited.
            FakeInstall fake = _plan.Fake;
            if (fake != null)
            {
                _log.Write("fake-install", "seconds=" + fake.Seconds.ToString(CultureInfo.InvariantCulture)
                    + " code=" + fake.ExitCode.ToString(CultureInfo.InvariantCulture));
                _system.Wait(null, TimeSpan.FromSeconds(fake.Seconds));
                exitCode = fake.ExitCode;
                return UpdaterOutcome.MsiexecExited;
            }
            IInstallerProcess process;
            // Any exception from starting msiexec becomes MsiexecNotStarted, since nothing has run
            // yet.
            try
            {
                process = _system.StartMsiexec(MsiexecArguments(), _plan.UpdatesFolder);
            }
            catch (Exception e)
            {
                _log.Write("msiexec-not-started", e.GetType().Name);
                return UpdaterOutcome.MsiexecNotStarted;
            }
            // Set only after a successful start, so Run's catch classifies later exceptions as
            // Timeout.
            _msiexecStarted = true;
            using (process)
            {
                _log.Write("msiexec-started", "pid=" + process.Id.ToString(CultureInfo.InvariantCulture));
                // False means msiexec is still running after _timeouts.Msiexec; the update keeps
                // waiting and gives up only if the system is shutting down.
                if (!process.WaitForExit(_timeouts.Msiexec))
                {
                    _log.Write("msiexec-timeout", "minutes=" + ((int)_timeouts.Msiexec.TotalMinutes).ToString(CultureInfo.InvariantCulture));
                    if (!AwaitSlowInstall(process))
                    {
                        return UpdaterOutcome.Timeout;
                    }
                }
                // Reached either on an exit in time or on a late exit seen by AwaitSlowInstall.
                exitCode = process.ExitCode;
                _log.Write("msiexec-exited", "code=" + process.ExitCode.ToString(CultureInfo.InvariantCulture));
                return UpdaterOutcome.MsiexecExited;
            }
        }

        /// <summary>
        /// После истечения срока ожидание установки не обрывается: оно идёт до завершения MSI
        /// или до завершения работы системы.
        /// </summary>
        private bool AwaitSlowInstall(IInstallerProcess process)
        {
            // This changes ShouldRelaunch for the rest of the run.
            _slowInstall = true;
            // Результат пишем сразу; после MSI он будет перезаписан настоящим исходом.
            WriteResult(UpdaterOutcome.Timeout, null);
            _view.ShowSlowInstall();
            // The do-while polls at least once before the first shutdown check, and each poll
            // waits up to MsiexecPoll.
            do
            {
                if (process.WaitForExit(_timeouts.MsiexecPoll))
                {
                    _log.Write("msiexec-exited-late", string.Empty);
                    return true;
                }
            }
            while (!_system.IsShuttingDown());
            // False makes Install return Timeout, which Finish turns into the timeout screen
            // without a relaunch.
            _log.Write("shutting-down", "wait-msiexec");
            return false;
        }

        internal string MsiexecArguments()
        {
            // Standard msiexec switches: /i installs the package, /qn shows no UI, /norestart
            // leaves any reboot to Finish's screen, and /l*v writes a verbose log. Both paths are
            // quoted so spaces survive, and TALVETEC_UPDATE=1 is passed to the package as a
            // property.
            return "/i \"" + _plan.InstallerPath + "\" /qn /norestart /l*v \"" + _plan.MsiLogPath + "\" TALVETEC_UPDATE=1";
        }

        private bool Relaunch(string arguments, bool withDevVersion)
        {
            // The environment is changed only for a fake plan with RelaunchVersion; otherwise it
            // is left untouched.
            if (withDevVersion)
            {
                string version = _plan.Fake?.RelaunchVersion;
                if (version != null)
                {
                    _system.SetEnvironmentVariable(DevVersionVariable, version);
                }
            }
            // Example: if all three starts fail, the log gets three relaunch-failed lines, two
            // RelaunchPause waits happen, and the result is false.
            for (int attempt = 1; attempt <= RelaunchAttempts; attempt++)
            {
                if (_system.StartApp(_plan.AppExe, arguments, _plan.InstallFolder, out string detail))
                {
                    _log.Write("relaunched", "attempt=" + attempt.ToString(CultureInfo.InvariantCulture));
                    return true;
                }
                _log.Write("relaunch-failed", "attempt=" + attempt.ToString(CultureInfo.InvariantCulture) + " " + detail);
                if (attempt < RelaunchAttempts)
                {
                    _system.Wait(null, _timeouts.RelaunchPause);
                }
            }
            return false;
        }

        private VerifiedInstaller OpenAndVerifyInstaller()
        {
            // Only the file name goes into the log, never the full path.
            string name = SafeName(_plan.InstallerPath);
            FileStream stream;
            try
            {
                // FileShare.Read не даёт изменить пакет, пока он открыт для проверки и установки.
                stream = new FileStream(_plan.InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e)
            {
                // The low 16 bits of HResult hold the Win32 error; a sharing or lock violation
                // returns Busy so Execute retries instead of failing.
                if (e is IOException)
                {
                    int code = e.HResult & 0xFFFF;
                    if (code == SharingViolationCode || code == LockViolationCode)
                    {
                        _log.Write("verify-busy", name);
                        return new VerifiedInstaller(null, false, busy: true);
                    }
                }
                _log.Write("verify-failed", name + " " + e.GetType().Name);
                // Other open errors are failures without Mismatch, so the file is left in place.
                return new VerifiedInstaller(null, false);
            }
            try
            {
                // Size is compared first, so a file of the wrong size is never hashed; on a full
                // match the open stream is handed over and kept.
                if (stream.Length == _plan.InstallerSize && Sha256Matches(stream))
                {
                    _log.Write("verified", name);
                    return new VerifiedInstaller(stream, false);
                }
                _log.Write("verify-failed", name + " размер или SHA-256 не совпали");
                stream.Dispose();
                // Mismatch is set only here, where the file opened but its size or content
                // differs; this is what lets Execute delete it.
                return new VerifiedInstaller(null, true);
            }
            catch (Exception e)
            {
                _log.Write("verify-failed", name + " " + e.GetType().Name);
                stream.Dispose();
                // Errors while reading close the stream and are not treated as a mismatch.
                return new VerifiedInstaller(null, false);
            }
        }

        /// <summary>
        /// Повторяет проверку занятого пакета с паузами; если он так и остался занят, проверка
        /// считается неудачной.
        /// </summary>
        private VerifiedInstaller ReopenBusyInstaller()
        {
            // Starts as busy so the loop runs at least once when VerifyRetries is positive; with
            // zero retries the result is a plain failure.
            VerifiedInstaller verified = new VerifiedInstaller(null, false, busy: true);
            // Example: with VerifyRetries 3 there are up to three pause-and-retry rounds, stopping
            // early once a result is not busy.
            for (int attempt = 1; attempt <= _timeouts.VerifyRetries && verified.Busy; attempt++)
            {
                _system.Wait(null, _timeouts.VerifyRetryPause);
                verified = OpenAndVerifyInstaller();
                _log.Write("verify-retry", "attempt=" + attempt.ToString(CultureInfo.InvariantCulture));
            }
            // A file still busy after all retries becomes a failure without Mismatch, so it is not
            // deleted.
            return verified.Busy ? new VerifiedInstaller(null, false) : verified;
        }

        private void DeleteMismatchedInstaller(VerifiedInstaller verified)
        {
            if (!verified.Mismatch)
            {
                // Удаляется только пакет, не прошедший проверку размера или хеша.
                return;
            }
            try
            {
                File.Delete(_plan.InstallerPath);
                _log.Write("installer-deleted", SafeName(_plan.InstallerPath));
            }
            catch (Exception e)
            {
                // A failed delete is only logged; the outcome stays VerifyFailed.
                _log.Write("delete-failed", SafeName(_plan.InstallerPath) + " " + e.GetType().Name);
            }
        }

        private static string SafeName(string path)
        {
            try
            {
                // Path.GetFileName can throw ArgumentException for invalid path characters, and
                // "?" then stands in the log.
                return Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                return "?";
            }
        }

        private bool Sha256Matches(FileStream stream)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Hashing reads from the current position, which is 0 on a freshly opened stream,
                // so the whole file is hashed.
                hash = sha.ComputeHash(stream);
            }
            StringBuilder builder = new StringBuilder(64);
            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            // The hash is built as lowercase hex and compared ordinally, so InstallerSha256 must
            // be 64 lowercase hex characters to match.
            return string.Equals(builder.ToString(), _plan.InstallerSha256, StringComparison.Ordinal);
        }

        /// <summary>
        /// A set Stream means verified and held open. A null Stream with Mismatch means wrong size
        /// or hash, with Busy means locked by another process, and with neither means any other
        /// failure.
        /// </summary>
        private sealed class VerifiedInstaller : IDisposable
        {
            public VerifiedInstaller(FileStream stream, bool mismatch, bool busy = false)
            {
                Stream = stream;
                Mismatch = mismatch;
                Busy = busy;
            }

            public FileStream Stream { get; }
            public bool Mismatch { get; }
            public bool Busy { get; }

            /// <summary>
            /// Does nothing when Stream is null, so every result can be disposed the same way.
            /// </summary>
            public void Dispose()
            {
                Stream?.Dispose();
            }
        }
    }
}
