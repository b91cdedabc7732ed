/*
 * Runs one update end to end and returns its exit code. The steps are: take the --plan argument,
 * read and validate the plan, open the log, switch the current directory to the updates folder,
 * then take the single-instance object for the install folder. Finally it creates the view and
 * runs UpdaterFlow inside it. If the window fails before the work starts, the flow is run again
 * without a window. HeadlessView and NoInstance stand in when no window or no instance object is
 * available.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace torraVik.Updater
{
    internal static class UpdaterApp
    {
        public const int ExitOk = 0;
        public const int ExitUnexpected = 1;
        public const int ExitBadPlan = 2;
        public const int ExitAlreadyRunning = 3;

        /// <summary>
        /// Assigned once the plan is valid. Because the field is volatile, reads on other threads
        /// see the latest assignment.
        /// </summary>
        internal static volatile UpdaterLog ActiveLog;

        public static int Run(string[] args, UpdaterHost host)
        {
            UpdaterLog log = null;
            try
            {
                string planPath = ParsePlanPath(args);
                if (string.IsNullOrWhiteSpace(planPath))
                {
                    return ExitBadPlan;
                }

                string error;
                string updaterLogPath;
                InstallPlan plan = InstallPlanReader.TryRead(planPath, out error, out updaterLogPath);
                if (plan == null)
                {
                    // Лог только при известном пути: иначе пришлось бы писать куда попало.
                    new UpdaterLog(updaterLogPath).Write("bad-plan", error ?? string.Empty);
                    return ExitBadPlan;
                }

                log = new UpdaterLog(plan.UpdaterLogPath);
                ActiveLog = log;
                UseUpdatesAsCurrentDirectory(plan, log);

                IUpdaterView view = null;
                // The activation callback reads view when it is invoked, not when it is created.
                // An activation that arrives before CreateView returns does nothing; a later one
                // brings the window forward.
                IUpdaterInstance instance = AcquireInstance(plan, () =>
                {
                    IUpdaterView current = view;
                    current?.ShowForeground();
                }, log, out bool alreadyRunning);
                // Returns before the try/finally below, so Release is never called on the null
                // instance.
                if (alreadyRunning)
                {
                    return ExitAlreadyRunning;
                }

                try
                {
                    view = CreateView(host, plan, log);
                    bool workStarted = false;
                    UpdaterFlow flow = new UpdaterFlow(plan, log, host.System, view, instance, host.Timeouts);
                    try
                    {
                        // workStarted becomes true as the first step of the work delegate.
                        // Exceptions raised after that are not caught by the filter and fall
                        // through to the outer handler as ExitUnexpected.
                        view.Run(() =>
                        {
                            workStarted = true;
                            flow.Run();
                        });
                    }
                    catch (Exception ex) when (!workStarted && !(view is HeadlessView))
                    {
                        // Окно не поднялось до работы — дальше идём тихо: обновление важнее окна.
                        log.Write("window-failed", ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("x8", CultureInfo.InvariantCulture));
                        // A fresh flow is created because the first one holds the failed window
                        // view.
                        view = new HeadlessView();
                        new UpdaterFlow(plan, log, host.System, view, instance, host.Timeouts).Run();
                    }
                }
                finally
                {
                    // Runs even when the flow throws, so the instance object is released before
                    // the outer handler returns ExitUnexpected.
                    instance.Release();
                }

                return ExitOk;
            }
            catch (Exception ex)
            {
                // If the failure happens before the log exists, log is null and nothing is
                // written.
                log?.Write("unhandled", ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("x8", CultureInfo.InvariantCulture));
                return ExitUnexpected;
            }
        }

        // Второй экземпляр обновления сдаётся; имя владельца, если известно, уходит в лог.
        private static IUpdaterInstance AcquireInstance(InstallPlan plan, Action onActivate,
            UpdaterLog log, out bool alreadyRunning)
        {
            alreadyRunning = false;
            try
            {
                string owner;
                // A null result means another owner holds the install folder, and owner then names
                // that holder for the log.
                UpdaterInstance instance = UpdaterInstance.TryAcquire(plan.InstallFolder, onActivate, out owner);
                if (instance == null)
                {
                    log.Write("already-running", owner);
                    alreadyRunning = true;
                    return null;
                }
                if (owner.Length > 0)
                {
                    log.Write("instance", owner);
                }
                return instance;
            }
            catch (Exception ex) when (ex is System.Threading.WaitHandleCannotBeOpenedException
                || ex is System.IO.IOException || ex is ArgumentException || ex is NotSupportedException)
            {
                // Объект экземпляра недоступен: обновление не теряем и работаем без владения.
                log.Write("instance-unavailable", ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("x8", CultureInfo.InvariantCulture));
                // With NoInstance the flow still runs; it just never receives an activation
                // request.
                return new NoInstance();
            }
        }

        // Сбой создания окна не обрывает обновление.
        private static IUpdaterView CreateView(UpdaterHost host, InstallPlan plan, UpdaterLog log)
        {
            try
            {
                return host.CreateView(UpdaterText.For(plan.Language));
            }
            catch (Exception ex)
            {
                log.Write("window-failed", ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("x8", CultureInfo.InvariantCulture));
                return new HeadlessView();
            }
        }

        private static string ParsePlanPath(string[] args)
        {
            string path = null;
            // Stopping at i + 1 < Length ignores a trailing "--plan" that has no value. The last
            // pair wins: for ["--plan", "a", "--plan", "b"] the result is "b".
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "--plan", StringComparison.Ordinal))
                {
                    path = args[i + 1];
                }
            }
            return path;
        }

        private static void UseUpdatesAsCurrentDirectory(InstallPlan plan, UpdaterLog log)
        {
            try
            {
                // A failure is only logged, and the update continues in the previous current
                // directory.
                Directory.SetCurrentDirectory(plan.UpdatesFolder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                log.Write("current-directory-failed", ex.GetType().Name);
            }
        }
    }

    // Тихий вид: нет окна — обновление всё равно идёт. Отмена недоступна.
    internal sealed class HeadlessView : IUpdaterView
    {
        /// <summary>
        /// Handlers are discarded, so SkipRequested never fires.
        /// </summary>
        public event Action SkipRequested { add { } remove { } }
        /// <summary>
        /// Runs the work synchronously on the calling thread, with no message loop.
        /// </summary>
        public void Run(Action work) { work(); }
        public void ShowWaiting() { }
        public void ShowInstalling(string targetVersion) { }
        public void ShowSlowInstall() { }
        public void ShowSkipCountdown(int secondsLeft) { }
        public void HideSkip() { }
        public void ShowForeground() { }
        public void ShowFinal(UpdaterFinalKind kind, string targetVersion) { }
    }

    // Работа без объекта экземпляра: активация не приходит, освобождать нечего.
    internal sealed class NoInstance : IUpdaterInstance
    {
        public bool ActivateRequested { get { return false; } }
        public void Release() { }
    }
}
