/*
 * Records the outcome of one update run and writes it to disk as result.json. ToJson builds the
 * text by hand with a fixed field order, invariant number formatting and UTC timestamps.
 * WriteAtomic writes that text in full to a side file, then swaps it in over the target path.
 */
using System;
using System.Globalization;
using System.Text;
using System.IO;

namespace torraVik.Updater
{
    internal sealed class InstallResult
    {
        public InstallResult(string targetVersion, InstallMode mode, UpdaterOutcome outcome,
            int? msiExitCode, DateTime startedUtc, DateTime finishedUtc)
        {
            TargetVersion = targetVersion;
            Mode = mode;
            Outcome = outcome;
            MsiExitCode = msiExitCode;
            StartedUtc = startedUtc;
            FinishedUtc = finishedUtc;
        }

        public string TargetVersion { get; }
        public InstallMode Mode { get; }
        public UpdaterOutcome Outcome { get; }
        public int? MsiExitCode { get; }
        public DateTime StartedUtc { get; }
        public DateTime FinishedUtc { get; }

        /// <summary>
        /// Any leftover path + ".tmp" is overwritten, because FileMode.Create truncates it.
        /// </summary>
        public void WriteAtomic(string path)
        {
            string tmp = path + ".tmp";
            byte[] bytes = new UTF8Encoding(false).GetBytes(ToJson());
            using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes buffered bytes to the disk before the rename below.
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                try
                {
                    // If the target disappears between File.Exists and File.Replace, the
                    // FileNotFoundException falls back to a plain move. No backup file is kept.
                    File.Replace(tmp, path, null);
                }
                catch (FileNotFoundException)
                {
                    File.Move(tmp, path);
                }
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        // Контракт result.json v1: поля кладём строгим порядком
        // и инвариантным числовым форматом.
        internal string ToJson()
        {
            string mode;
            // Any Mode value outside Now and Close is written as "startup".
            switch (Mode)
            {
                case InstallMode.Now: mode = "now"; break;
                case InstallMode.Close: mode = "close"; break;
                default: mode = "startup"; break;
            }
            string outcome;
            // Any outcome not listed here is written as "msiexecNotStarted".
            switch (Outcome)
            {
                case UpdaterOutcome.MsiexecExited: outcome = "msiexecExited"; break;
                case UpdaterOutcome.Skipped: outcome = "skipped"; break;
                case UpdaterOutcome.AppDidNotExit: outcome = "appDidNotExit"; break;
                case UpdaterOutcome.OtherInstance: outcome = "otherInstance"; break;
                case UpdaterOutcome.ShuttingDown: outcome = "shuttingDown"; break;
                case UpdaterOutcome.VerifyFailed: outcome = "verifyFailed"; break;
                case UpdaterOutcome.Timeout: outcome = "timeout"; break;
                default: outcome = "msiexecNotStarted"; break;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{\n  \"format\": 1,\n");
            sb.Append("  \"targetVersion\": \"").Append(Escape(TargetVersion)).Append("\",\n");
            sb.Append("  \"mode\": \"").Append(mode).Append("\",\n");
            sb.Append("  \"outcome\": \"").Append(outcome).Append("\",\n");
            // When there is no exit code, the member is omitted entirely rather than written as
            // null.
            if (MsiExitCode.HasValue)
            {
                sb.Append("  \"msiExitCode\": ")
                    .Append(MsiExitCode.Value.ToString(CultureInfo.InvariantCulture))
                    .Append(",\n");
            }
            sb.Append("  \"startedAt\": \"").Append(Iso(StartedUtc)).Append("\",\n");
            // finishedAt is the last member, so it carries no trailing comma, and the text ends
            // with a newline.
            sb.Append("  \"finishedAt\": \"").Append(Iso(FinishedUtc)).Append("\"\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// The Kind of the DateTime is not checked and 'Z' is a literal, so callers must pass UTC
        /// values. Fractional seconds are dropped.
        /// </summary>
        private static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static string Escape(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < 0x20)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
