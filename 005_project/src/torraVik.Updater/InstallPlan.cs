/*
 * Reads a JSON install plan from disk and checks every field before any update work starts.
 * TryRead opens and deserializes the file into the private DTO classes, then passes the result to
 * Validate. Validate stops at the first rule that fails and returns null with a Russian error
 * message. When every rule passes, it builds an InstallPlan. The path rules require all six paths
 * to be absolute, require the MSI log, result and updater log to share the installer's directory,
 * and require the executable to sit directly in the install folder.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace torraVik.Updater
{
    /// <summary>
    /// Filled by Validate: InstallFolder always ends with the directory separator, and
    /// InstallerSha256 is lowercase.
    /// </summary>
    internal sealed class InstallPlan
    {
        /// <summary>
        /// Validate rejects any other format value, including 0 from a plan with no "format"
        /// member.
        /// </summary>
        public const int CurrentFormat = 1;

        public InstallMode Mode { get; set; }
        public string Language { get; set; } = "en";

        public int AppProcessId { get; set; }
        public long AppStartTimeUtcTicks { get; set; }
        public string AppExe { get; set; } = string.Empty;
        public string InstallFolder { get; set; } = string.Empty;

        public string InstallerPath { get; set; } = string.Empty;
        public long InstallerSize { get; set; }
        public string InstallerSha256 { get; set; } = string.Empty;

        public string CurrentVersion { get; set; } = string.Empty;
        public string TargetVersion { get; set; } = string.Empty;

        public bool RelaunchAlways { get; set; }
        /// <summary>
        /// Validate accepts only 0 through 10 inclusive.
        /// </summary>
        public int SkipSeconds { get; set; }

        public string MsiLogPath { get; set; } = string.Empty;
        public string ResultPath { get; set; } = string.Empty;
        public string UpdaterLogPath { get; set; } = string.Empty;

        /// <summary>
        /// Null when the plan has no "fake" block.
        /// </summary>
        public FakeInstall Fake { get; set; }

        /// <summary>
        /// Recomputed from InstallerPath on each read; Validate guarantees that MsiLogPath,
        /// ResultPath and UpdaterLogPath share this directory.
        /// </summary>
        public string UpdatesFolder { get { return Path.GetDirectoryName(InstallerPath); } }
    }

    /// <summary>
    /// Values from the plan's optional fake block: Seconds lies in 0..MaxFakeSeconds and a blank
    /// RelaunchVersion becomes null.
    /// </summary>
    internal sealed class FakeInstall
    {
        public FakeInstall(int exitCode, int seconds, string relaunchVersion)
        {
            ExitCode = exitCode;
            Seconds = seconds;
            RelaunchVersion = relaunchVersion;
        }

        public int ExitCode { get; }
        public int Seconds { get; }
        public string RelaunchVersion { get; }
    }

    internal static class InstallPlanReader
    {
        private const int MaxFakeSeconds = 600;

        /// <summary>
        /// Returns null with error set on any failure. updaterLogPath is filled as soon as the plan
        /// deserializes and its updaterLog is absolute, even if Validate later rejects the plan, so
        /// the caller can still log the rejection.
        /// </summary>
        public static InstallPlan TryRead(string path, out string error, out string updaterLogPath)
        {
            error = null;
            updaterLogPath = null;

            PlanDto dto;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A document that deserializes to null reaches the empty-plan check below
                    // instead of throwing.
                    dto = new DataContractJsonSerializer(typeof(PlanDto)).ReadObject(stream) as PlanDto;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the error, not its message.
                error = "план не читается: " + ex.GetType().Name;
                return null;
            }
            if (dto == null)
            {
                error = "план пуст";
                return null;
            }

            updaterLogPath = IsAbsolute(dto.UpdaterLog) ? dto.UpdaterLog : null;

            try
            {
                // The Path calls inside Validate can throw these on malformed paths; here they
                // become a plan error instead of escaping to the caller.
                return Validate(dto, out error);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                error = "путь в плане недопустим: " + ex.GetType().Name;
                return null;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure wins. For example, a plan with a
        /// wrong format and a bad mode reports only the format.
        /// </summary>
        private static InstallPlan Validate(PlanDto dto, out string error)
        {
            error = null;

            if (dto.Format != InstallPlan.CurrentFormat)
            {
                error = "формат плана не " + InstallPlan.CurrentFormat + ": " + dto.Format;
                return null;
            }

            InstallMode mode;
            // Matching is exact and case-sensitive: "Now" or a missing mode falls to the default
            // branch.
            switch (dto.Mode)
            {
                case "now": mode = InstallMode.Now; break;
                case "close": mode = InstallMode.Close; break;
                case "startup": mode = InstallMode.Startup; break;
                default: error = "mode не now, close или startup"; return null;
            }

            if (dto.Language != "ru" && dto.Language != "en")
            {
                error = "language не ru или en";
                return null;
            }

            // Fallback objects make a missing "app" or "installer" block fail the numeric checks
            // below rather than throw a NullReferenceException.
            AppDto app = dto.App ?? new AppDto();
            InstallerDto inst = dto.Installer ?? new InstallerDto();

            if (app.Pid <= 0 || app.StartTimeUtcTicks <= 0)
            {
                error = "app.pid или app.startTimeUtcTicks не по правилам";
                return null;
            }
            if (dto.SkipSeconds < 0 || dto.SkipSeconds > 10)
            {
                error = "skipSeconds вне 0…10";
                return null;
            }
            // The size must be positive. The hash must be 64 hex digits in either case; it is
            // lowercased when the plan is built.
            if (inst.Size <= 0 || !IsSha256(inst.Sha256))
            {
                error = "installer.size или installer.sha256 не по правилам";
                return null;
            }
            if (string.IsNullOrWhiteSpace(dto.TargetVersion) || string.IsNullOrWhiteSpace(dto.CurrentVersion))
            {
                error = "currentVersion или targetVersion пусты";
                return null;
            }

            FakeInstall fake = null;
            if (dto.Fake != null)
            {
                if (dto.Fake.Seconds < 0 || dto.Fake.Seconds > MaxFakeSeconds)
                {
                    error = "fake.seconds вне 0…" + MaxFakeSeconds;
                    return null;
                }
                fake = new FakeInstall(
                    dto.Fake.ExitCode,
                    dto.Fake.Seconds,
                    string.IsNullOrWhiteSpace(dto.Fake.RelaunchVersion) ? null : dto.Fake.RelaunchVersion);
            }

            // updaterLog is checked again here, although TryRead already read it, because every
            // path must pass for the plan to be accepted.
            string[] paths = new[] { app.Exe, app.InstallFolder, inst.Path, dto.MsiLog, dto.Result, dto.UpdaterLog };
            foreach (string candidate in paths)
            {
                if (!IsAbsolute(candidate))
                {
                    error = "путь в плане не абсолютный";
                    return null;
                }
            }

            // Updates, MSI-log, result и updater-log живут в одном каталоге.
            string updatesFolder = Path.GetDirectoryName(inst.Path);
            foreach (string sibling in new[] { dto.MsiLog, dto.Result, dto.UpdaterLog })
            {
                if (!string.Equals(
                    Path.GetDirectoryName(sibling), updatesFolder, StringComparison.OrdinalIgnoreCase))
                {
                    error = "installer.path, msiLog, result, updaterLog не в одном каталоге";
                    return null;
                }
            }

            // Example: installFolder C:\App becomes C:\App\. Exe C:\App\x.exe gives directory
            // C:\App, normalized to C:\App\, which matches. Exe C:\App\bin\x.exe does not match,
            // so only direct children pass.
            string folder = EnsureTrailingSeparator(app.InstallFolder);
            if (!string.Equals(
                EnsureTrailingSeparator(Path.GetDirectoryName(app.Exe)),
                folder,
                StringComparison.OrdinalIgnoreCase))
            {
                error = "app.exe не в app.installFolder";
                return null;
            }

            return new InstallPlan
            {
                Mode = mode,
                Language = dto.Language,
                AppProcessId = app.Pid,
                AppStartTimeUtcTicks = app.StartTimeUtcTicks,
                AppExe = app.Exe,
                InstallFolder = folder,
                InstallerPath = inst.Path,
                InstallerSize = inst.Size,
                InstallerSha256 = inst.Sha256.ToLowerInvariant(),
                CurrentVersion = dto.CurrentVersion,
                TargetVersion = dto.TargetVersion,
                RelaunchAlways = dto.RelaunchAlways,
                SkipSeconds = dto.SkipSeconds,
                MsiLogPath = dto.MsiLog,
                ResultPath = dto.Result,
                UpdaterLogPath = dto.UpdaterLog,
                Fake = fake,
            };
        }

        internal static string EnsureTrailingSeparator(string folder)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            // Only Path.DirectorySeparatorChar counts; the ordinal check adds the separator once
            // and leaves an already-terminated folder unchanged.
            return folder.EndsWith(separator, StringComparison.Ordinal) ? folder : folder + separator;
        }

        // Абсолютный путь с буквой диска (на Windows) или от корня (на других ОС).
        internal static bool IsAbsolute(string value)
        {
            // On Windows the value needs at least four characters in the form X:\…, so UNC paths,
            // "\x" and a bare "C:\" are rejected. The first character is not checked to be a
            // letter. On other systems only the rooted check below applies.
            if (string.IsNullOrWhiteSpace(value)
                || (Path.DirectorySeparatorChar == '\\' && (value.Length < 4 || value[1] != ':' || value[2] != '\\')))
            {
                return false;
            }
            try
            {
                // A rooting check that throws ArgumentException on invalid characters counts as
                // not absolute.
                return Path.IsPathRooted(value);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Exactly 64 characters, each accepted by Uri.IsHexDigit (0-9, a-f, A-F).
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        // Контракт v1: неизвестные поля игнорируются.
        [DataContract]
        private sealed class PlanDto
        {
            /// <summary>
            /// DataContractJsonSerializer creates these DTOs without running constructors. The
            /// property initializers therefore apply only to DTOs built with new, such as the
            /// fallbacks in Validate, and a member missing from the JSON stays null or 0.
            /// </summary>
            [DataMember(Name = "format")] public int Format { get; set; }
            [DataMember(Name = "mode")] public string Mode { get; set; } = string.Empty;
            [DataMember(Name = "language")] public string Language { get; set; } = string.Empty;
            [DataMember(Name = "app")] public AppDto App { get; set; }
            [DataMember(Name = "installer")] public InstallerDto Installer { get; set; }
            [DataMember(Name = "currentVersion")] public string CurrentVersion { get; set; } = string.Empty;
            [DataMember(Name = "targetVersion")] public string TargetVersion { get; set; } = string.Empty;
            [DataMember(Name = "relaunchAlways")] public bool RelaunchAlways { get; set; }
            [DataMember(Name = "skipSeconds")] public int SkipSeconds { get; set; }
            [DataMember(Name = "msiLog")] public string MsiLog { get; set; } = string.Empty;
            [DataMember(Name = "result")] public string Result { get; set; } = string.Empty;
            [DataMember(Name = "updaterLog")] public string UpdaterLog { get; set; } = string.Empty;
            /// <summary>
            /// Null when absent, which leaves InstallPlan.Fake null.
            /// </summary>
            [DataMember(Name = "fake")] public FakeDto Fake { get; set; }
        }

        [DataContract]
        private sealed class AppDto
        {
            [DataMember(Name = "pid")] public int Pid { get; set; }
            [DataMember(Name = "startTimeUtcTicks")] public long StartTimeUtcTicks { get; set; }
            [DataMember(Name = "exe")] public string Exe { get; set; } = string.Empty;
            [DataMember(Name = "installFolder")] public string InstallFolder { get; set; } = string.Empty;
        }

        [DataContract]
        private sealed class InstallerDto
        {
            [DataMember(Name = "path")] public string Path { get; set; } = string.Empty;
            [DataMember(Name = "size")] public long Size { get; set; }
            [DataMember(Name = "sha256")] public string Sha256 { get; set; } = string.Empty;
        }

        [DataContract]
        private sealed class FakeDto
        {
            [DataMember(Name = "exitCode")] public int ExitCode { get; set; }
            [DataMember(Name = "seconds")] public int Seconds { get; set; }
            [DataMember(Name = "relaunchVersion")] public string RelaunchVersion { get; set; }
        }
    }
}
