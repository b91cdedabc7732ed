/*
 * Entry point of the updater. It routes unhandled UI-thread and app-domain exceptions to the
 * active log, sets up WinForms rendering, then returns the exit code from UpdaterApp.Run with the
 * default host.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace torraVik.Updater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // CatchException makes WinForms raise ThreadException for UI-thread exceptions instead
            // of showing its default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => LogUnhandled("ui-exception", e.Exception);
            AppDomain.CurrentDomain.UnhandledException +=
                (_, e) => LogUnhandled("unhandled-domain", e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            return UpdaterApp.Run(args, UpdaterHost.CreateDefault());
        }

        // В уже открытый лог пишем лишь тип сбоя и HResult, без текста ошибки.
        private static void LogUnhandled(string name, Exception exception)
        {
            // When no log is open yet, nothing is written. HResult -2147024891 is written as
            // 0x80070005.
            UpdaterApp.ActiveLog?.Write(name,
                exception == null ? "?" : exception.GetType().Name + " hresult=0x" + exception.HResult.ToString("x8", CultureInfo.InvariantCulture));
        }
    }
}
