/*
 * Implements IUpdaterSystem over Win32 and System.Diagnostics. It checks that a recorded app
 * process (PID plus start time) is still the same process and waits on it, and counts app
 * instances in the current session. It also starts msiexec hidden while keeping its handle for the
 * exit code, starts the app through the shell, and reads the clock and shutdown state.
 * NativeProcess wraps CreateProcessW, first trying to break away from the updater's job and
 * retrying without breakaway on access denied. Handles returned by OpenApp and StartMsiexec belong
 * to the returned wrappers, which close them in Dispose.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace torraVik.Updater
{
    sealed class UpdaterSystem : IUpdaterSystem
    {
        const string AppProcessName = "torraVik.MauiApp";
        /// <summary>
        /// SYNCHRONIZE lets WaitForSingleObject wait on the handle. Limited query access is what
        /// GetProcessTimes and QueryFullProcessImageNameW need.
        /// </summary>
        const uint SynchronizeRight = 0x00100000;
        const uint ProcessQueryLimitedInformation = 0x00001000;
        /// <summary>
        /// OpenProcess failing with this code is taken to mean that no process has the PID.
        /// </summary>
        const int InvalidParameter = 87;
        const uint WaitObject0 = 0;
        const uint WaitTimeout = 258;
        const int SmShuttingDown = 0x2000;
        const uint CreateNoWindow = 0x08000000;
        /// <summary>
        /// Waits are capped one below uint.MaxValue (4294967294 ms) because 0xFFFFFFFF means
        /// INFINITE to WaitForSingleObject.
        /// </summary>
        const double MaxWaitMilliseconds = uint.MaxValue - 1d;

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public bool Wait(WaitHandle signal, TimeSpan timeout)
        {
            // Without a handle it only sleeps, for positive timeouts, and reports "not signalled".
            // A zero or negative timeout returns at once.
            if (signal == null)
            {
                if (timeout > TimeSpan.Zero)
                {
                    Thread.Sleep(timeout);
                }

                return false;
            }

            return signal.WaitOne(timeout);
        }

        /// <summary>
        /// Returns Running with an owning handle only when the PID opens and its creation time
        /// matches the recorded ticks. Every other path disposes the handle. A missing PID or a
        /// reused PID gives Gone, and any other failure gives Failed with the Win32 code in detail.
        /// </summary>
        public AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail)
        {
            process = null;
            detail = string.Empty;
            var handle = NativeMethods.OpenProcess(
                SynchronizeRight | ProcessQueryLimitedInformation, false, pid);
            if (handle.IsInvalid)
            {
                // The error is read straight after the failing call, before any other native call
                // can replace it.
                var openError = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (openError == InvalidParameter)
                {
                    detail = "процесса нет";
                    return AppOpenStatus.Gone;
                }

                detail = "OpenProcess code=" + openError.ToString(CultureInfo.InvariantCulture);
                return AppOpenStatus.Failed;
            }

            NativeMethods.FileTime created, exited, kernel, user;
            if (!NativeMethods.GetProcessTimes(handle, out created, out exited, out kernel, out user))
            {
                var timesError = Marshal.GetLastWin32Error();
                handle.Dispose();
                detail = "GetProcessTimes code=" + timesError.ToString(CultureInfo.InvariantCulture);
                return AppOpenStatus.Failed;
            }

            // FILETIME is converted to UTC DateTime ticks, the same unit as startTimeUtcTicks,
            // before StartTimes.Matches compares the two.
            var actual = DateTime.FromFileTimeUtc(created.ToInt64()).Ticks;
            if (!StartTimes.Matches(actual, startTimeUtcTicks))
            {
                handle.Dispose();
                detail = "PID занят другим процессом";
                return AppOpenStatus.Gone;
            }

            process = new AppProcess(handle);
            return AppOpenStatus.Running;
        }

        /// <summary>
        /// Counts processes named AppProcessName in this session whose image lies inside
        /// installFolder or is the same file as appExe. A process whose image cannot be read is
        /// still counted, so doubt leans toward "another instance runs".
        /// </summary>
        public int CountOtherInstances(string installFolder, string appExe)
        {
            int currentSession;
            using (var current = Process.GetCurrentProcess())
            {
                currentSession = current.SessionId;
            }

            var count = 0;
            foreach (var candidate in Process.GetProcessesByName(AppProcessName))
            {
                // Each Process returned by GetProcessesByName is disposed after inspection.
                using (candidate)
                {
                    try
                    {
                        if (candidate.SessionId != currentSession)
                        {
                            continue;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // SessionId throws when the candidate has already exited; such candidates
                        // are skipped.
                        continue;
                    }

                    string image;
                    var lookup = TryGetImagePath(candidate.Id, out image);
                    if (lookup == ImageLookup.Exited)
                    {
                        continue;
                    }

                    if (lookup == ImageLookup.Unknown)
                    {
                        count++;
                        continue;
                    }

                    // AreSame catches a match reached through a different spelling of the path,
                    // which the folder check may miss.
                    if (InstallPaths.IsInside(image, installFolder) || FileIdentity.AreSame(image, appExe))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        internal enum ImageLookup
        {
            Found,
            Exited,
            Unknown
        }

        /// <summary>
        /// Gives Exited when OpenProcess reports no such PID or when the handle is already
        /// signalled. It gives Unknown when opening fails for another reason, such as access
        /// denied, or when the name query fails. It gives Found with the full Win32 path otherwise.
        /// </summary>
        internal static ImageLookup TryGetImagePath(int pid, out string image)
        {
            image = null;
            using (var handle = NativeMethods.OpenProcess(
                SynchronizeRight | ProcessQueryLimitedInformation, false, pid))
            {
                if (handle.IsInvalid)
                {
                    return Marshal.GetLastWin32Error() == InvalidParameter
                        ? ImageLookup.Exited
                        : ImageLookup.Unknown;
                }

                // A zero-millisecond wait only polls: WAIT_OBJECT_0 means the process has already
                // ended while its PID still resolves.
                if (NativeMethods.WaitForSingleObject(handle, 0) == WaitObject0)
                {
                    return ImageLookup.Exited;
                }

                // 32768 characters covers an extended-length path. length goes in as the buffer
                // size and comes back as the number of characters written.
                var buffer = new StringBuilder(32768);
                var length = buffer.Capacity;
                if (!NativeMethods.QueryFullProcessImageNameW(handle, 0, buffer, ref length))
                {
                    return ImageLookup.Unknown;
                }

                image = buffer.ToString();
                return ImageLookup.Found;
            }
        }

        public bool IsShuttingDown()
        {
            // Nonzero while the session is shutting down.
            return NativeMethods.GetSystemMetrics(SmShuttingDown) != 0;
        }

        /// <summary>
        /// Owns the handle that OpenApp checked; Dispose closes it.
        /// </summary>
        sealed class AppProcess : IAppProcess
        {
            readonly SafeKernelHandle _handle;

            public AppProcess(SafeKernelHandle handle)
            {
                _handle = handle;
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                // Negative timeouts become a 0 ms poll, and large ones are capped. For example, 90
                // s becomes 90000 ms, and TimeSpan.MaxValue becomes 4294967294.
                var milliseconds = (uint)Math.Min(Math.Max(0, timeout.TotalMilliseconds),
                    MaxWaitMilliseconds);
                var result = NativeMethods.WaitForSingleObject(_handle, milliseconds);
                if (result == WaitObject0)
                {
                    return true;
                }

                if (result == WaitTimeout)
                {
                    return false;
                }

                // Any other result, such as WAIT_FAILED, is raised with the thread's last error.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            public void Dispose()
            {
                _handle.Dispose();
            }
        }

        internal static string MsiexecPath()
        {
            // Built from the system folder, so no PATH search decides which msiexec runs.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
        }

        public IInstallerProcess StartMsiexec(string arguments, string workingDirectory)
        {
            var application = MsiexecPath();
            int processId;
            // The full path is also repeated, quoted, as the first command-line token so msiexec
            // sees a conventional program name even if the path has spaces. CreateNoWindow hides
            // its console.
            var handle = NativeProcess.Start(application, "\"" + application + "\" " + arguments,
                workingDirectory, CreateNoWindow,
                out processId);
            return new InstallerProcess(handle, processId);
        }

        sealed class InstallerProcess : IInstallerProcess
        {
            readonly SafeKernelHandle _process;

            public InstallerProcess(SafeKernelHandle process, int id)
            {
                _process = process;
                Id = id;
            }

            public int Id
            {
                get;
                private set;
            }

            /// <summary>
            /// GetExitCodeProcess reports STILL_ACTIVE (259) while the installer runs, so read this
            /// after WaitForExit returns true. The uint is cast to int, so 0x80070005 becomes
            /// -2147024891.
            /// </summary>
            public int ExitCode
            {
                get
                {
                    uint exitCode;
                    if (!NativeMethods.GetExitCodeProcess(_process, out exitCode))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    return (int)exitCode;
                }
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                var milliseconds = (uint)Math.Min(Math.Max(0, timeout.TotalMilliseconds),
                    MaxWaitMilliseconds);
                var result = NativeMethods.WaitForSingleObject(_process, milliseconds);
                if (result == WaitObject0)
                {
                    return true;
                }

                if (result == WaitTimeout)
                {
                    return false;
                }

                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            public void Dispose()
            {
                _process.Dispose();
            }
        }

        /// <summary>
        /// Launches through the shell, reports success, and disposes the Process object at once. A
        /// null Process is also counted as success.
        /// </summary>
        public bool StartApp(string exe, string arguments, string workingDirectory, out string detail)
        {
            detail = string.Empty;
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(exe)
                {
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = workingDirectory
                }))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                var win32 = e as Win32Exception;
                // Only the exception type and native code are kept, for example "Win32Exception
                // code=2", never the message text.
                detail = e.GetType().Name + (win32 != null
                    ? " code=" + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture)
                    : string.Empty);
                return false;
            }
        }
        public void SetEnvironmentVariable(string name, string value)
        {
            // Changes this process's environment only. CreateProcessW is later called with a null
            // environment block, so msiexec started afterwards inherits it.
            Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
        }
    }

    enum AppOpenStatus
    {
        /// <summary>Процесс ещё виден; его хэндл безопасно передаётся вызывающему.</summary>
        Running,

        /// <summary>Этого процесса уже нет.</summary>
        Gone,

        /// <summary>Состояние процесса узнать нельзя.</summary>
        Failed
    }

    interface IAppProcess : IDisposable
    {
        bool WaitForExit(TimeSpan timeout);
    }

    interface IInstallerProcess : IDisposable
    {
        int Id { get; }

        bool WaitForExit(TimeSpan timeout);

        int ExitCode { get; }
    }

    interface IUpdaterInstance
    {
        bool ActivateRequested { get; }

        void Release();
    }

    /// <summary>
    /// Starts processes with CreateProcessW and hands back the process handle and ID. Failures
    /// surface as Win32Exception.
    /// </summary>
    static class NativeProcess
    {
        /// <summary>
        /// Asks for the child to leave any job the updater belongs to, so job limits on the updater
        /// do not apply to it.
        /// </summary>
        const uint CreateBreakawayFromJob = 0x01000000;
        const int AccessDenied = 5;
        const int MaxCommandLine = 32768;

        public static SafeKernelHandle Start(
            string applicationPath,
            string commandLine,
            string workingDirectory,
            uint creationFlags,
            out int processId)
        {
            // This overload discards whether breakaway was refused.
            bool breakawayRefused;
            return Start(applicationPath, commandLine, workingDirectory, creationFlags,
                out processId, out breakawayRefused);
        }

        public static SafeKernelHandle Start(
            string applicationPath,
            string commandLine,
            string workingDirectory,
            uint creationFlags,
            out int processId,
            out bool breakawayRefused)
        {
            breakawayRefused = false;
            NativeMethods.ProcessInformation info;
            int errorCode;
            if (TryCreate(applicationPath, commandLine, workingDirectory,
                creationFlags | CreateBreakawayFromJob, out info, out errorCode))
            {
                return Finish(info, out processId);
            }

            // Access denied is the only error that triggers a retry without breakaway; any other
            // error is thrown immediately. breakawayRefused tells the caller that the child stayed
            // in the job.
            if (errorCode != AccessDenied)
            {
                throw new Win32Exception(errorCode);
            }

            breakawayRefused = true;
            if (!TryCreate(applicationPath, commandLine, workingDirectory, creationFlags,
                out info, out errorCode))
            {
                throw new Win32Exception(errorCode);
            }

            return Finish(info, out processId);
        }

        static bool TryCreate(
            string applicationPath,
            string commandLine,
            string workingDirectory,
            uint creationFlags,
            out NativeMethods.ProcessInformation info,
            out int error)
        {
            // CreateProcessW requires Cb to hold the structure's size.
            var startup = new NativeMethods.StartupInfo
            {
                Cb = Marshal.SizeOf(typeof(NativeMethods.StartupInfo))
            };
            // CreateProcessW may write into the command-line buffer, so it gets a writable
            // StringBuilder. A 100-character line gets a capacity of 32768, and a 40000-character
            // line gets 40001.
            var buffer = new StringBuilder(commandLine,
                Math.Max(commandLine.Length + 1, MaxCommandLine));
            // Handles are not inherited, and a null environment block makes the child use the
            // updater's current environment.
            if (NativeMethods.CreateProcessW(applicationPath, buffer, IntPtr.Zero, IntPtr.Zero,
                false, creationFlags, IntPtr.Zero, workingDirectory, ref startup, out info))
            {
                error = 0;
                return true;
            }

            error = Marshal.GetLastWin32Error();
            return false;
        }

        static SafeKernelHandle Finish(NativeMethods.ProcessInformation info, out int processId)
        {
            // The primary thread handle is not needed and is closed here. The process handle is
            // wrapped so the caller owns and closes it.
            NativeMethods.CloseHandle(info.Thread);
            processId = info.ProcessId;
            return new SafeKernelHandle(info.Process);
        }
    }
}
