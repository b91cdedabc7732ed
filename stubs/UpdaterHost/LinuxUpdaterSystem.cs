// Заглушка вместо хозяина программы обновления на Windows: вызовов kernel32 и user32 (OpenProcess,
// GetProcessTimes, WaitForSingleObject, QueryFullProcessImageNameW, CreateProcessW, GetSystemMetrics)
// и Windows Installer (msiexec.exe из System32). UpdaterHost.CreateDefault выбирает её только вне Windows.
// Программу ждём опросом /proc/<pid>/stat: Process.WaitForExit в Mono для чужого процесса возвращается
// сразу. msiexec — сценарий stubs/UpdaterHost/msiexec: путь из TORRAVIK_MSIEXEC, иначе msiexec из PATH.
// Время, ожидание, запуск программы и переменные окружения — те же, что у UpdaterSystem.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace torraVik.Updater
{
    sealed class LinuxUpdaterSystem : IUpdaterSystem
    {
        const string AppProcessName = "torraVik.MauiApp";
        const string MsiexecVariable = "TORRAVIK_MSIEXEC";
        const string ExitCodeFileVariable = "MSIEXEC_STUB_EXIT_FILE";
        static readonly TimeSpan ExitPoll = TimeSpan.FromMilliseconds(100);

        readonly UpdaterSystem _portable = new UpdaterSystem();

        public DateTime UtcNow
        {
            get { return _portable.UtcNow; }
        }

        public bool Wait(WaitHandle signal, TimeSpan timeout)
        {
            return _portable.Wait(signal, timeout);
        }

        public AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail)
        {
            process = null;
            detail = string.Empty;
            long actual;
            try
            {
                using (var app = Process.GetProcessById(pid))
                {
                    actual = app.StartTime.ToUniversalTime().Ticks;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                detail = "процесса нет";
                return AppOpenStatus.Gone;
            }
            catch (Win32Exception e)
            {
                detail = "StartTime code=" + e.NativeErrorCode.ToString(CultureInfo.InvariantCulture);
                return AppOpenStatus.Failed;
            }

            var startToken = StartToken(pid);
            if (startToken == null)
            {
                detail = "процесса нет";
                return AppOpenStatus.Gone;
            }

            if (!StartTimes.Matches(actual, startTimeUtcTicks))
            {
                detail = "PID занят другим процессом";
                return AppOpenStatus.Gone;
            }

            process = new AppProcess(pid, startToken);
            return AppOpenStatus.Running;
        }

        // Время запуска из /proc/<pid>/stat (поле 22); null — процесса нет или он уже зомби.
        static string StartToken(int pid)
        {
            string stat;
            try
            {
                stat = File.ReadAllText("/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/stat");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }

            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return fields.Length < 20 || fields[0] == "Z" || fields[0] == "X" ? null : fields[19];
        }

        // Копии программы: процессы, у которых сам файл или файл, отданный интерпретатору
        // (mono, dotnet, sh), называется torraVik.MauiApp и лежит в папке установки.
        public int CountOtherInstances(string installFolder, string appExe)
        {
            int own;
            using (var current = Process.GetCurrentProcess())
            {
                own = current.Id;
            }

            var folder = InstallPlanReader.EnsureTrailingSeparator(installFolder);
            var count = 0;
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(directory), out pid) || pid == own)
                {
                    continue;
                }

                string[] arguments;
                try
                {
                    arguments = File.ReadAllText(directory + "/cmdline").Split('\0');
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    continue;
                }

                for (var i = 0; i < Math.Min(2, arguments.Length); i++)
                {
                    var name = Path.GetFileName(arguments[i]);
                    if (arguments[i].StartsWith(folder, StringComparison.Ordinal)
                        && (name == AppProcessName || name.StartsWith(AppProcessName + ".", StringComparison.Ordinal)))
                    {
                        count++;
                        break;
                    }
                }
            }

            return count;
        }

        public bool IsShuttingDown()
        {
            return false;
        }

        public IInstallerProcess StartMsiexec(string arguments, string workingDirectory)
        {
            var msiexec = Environment.GetEnvironmentVariable(MsiexecVariable);
            var info = new ProcessStartInfo(string.IsNullOrEmpty(msiexec) ? "msiexec" : msiexec, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory
            };
            // Код выхода в Linux — 8 бит (3010 дошёл бы как 194): полный код сценарий пишет сюда.
            var exitCodeFile = Path.Combine(Path.GetTempPath(),
                "torraVik-msiexec-" + Guid.NewGuid().ToString("N") + ".exitcode");
            info.EnvironmentVariables[ExitCodeFileVariable] = exitCodeFile;
            return new InstallerProcess(Process.Start(info), exitCodeFile);
        }

        public bool StartApp(string exe, string arguments, string workingDirectory, out string detail)
        {
            return _portable.StartApp(exe, arguments, workingDirectory, out detail);
        }

        public void SetEnvironmentVariable(string name, string value)
        {
            _portable.SetEnvironmentVariable(name, value);
        }

        sealed class AppProcess : IAppProcess
        {
            readonly int _pid;
            readonly string _startToken;

            public AppProcess(int pid, string startToken)
            {
                _pid = pid;
                _startToken = startToken;
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                var clock = Stopwatch.StartNew();
                while (StartToken(_pid) == _startToken)
                {
                    if (clock.Elapsed >= timeout)
                    {
                        return false;
                    }

                    Thread.Sleep(ExitPoll);
                }

                return true;
            }

            public void Dispose()
            {
            }
        }

        sealed class InstallerProcess : IInstallerProcess
        {
            readonly Process _process;
            readonly string _exitCodeFile;

            public InstallerProcess(Process process, string exitCodeFile)
            {
                _process = process;
                _exitCodeFile = exitCodeFile;
            }

            public int Id
            {
                get { return _process.Id; }
            }

            public int ExitCode
            {
                get
                {
                    int code;
                    return File.Exists(_exitCodeFile)
                        && int.TryParse(File.ReadAllText(_exitCodeFile).Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out code)
                        ? code
                        : _process.ExitCode;
                }
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                return _process.WaitForExit((int)Math.Min(Math.Max(0, timeout.TotalMilliseconds), int.MaxValue));
            }

            public void Dispose()
            {
                _process.Dispose();
                File.Delete(_exitCodeFile);
            }
        }
    }
}
