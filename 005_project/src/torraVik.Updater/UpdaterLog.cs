/*
 * Appends timestamped lines to a single log file and keeps it bounded: before each append, a file
 * over 256 KiB is cut to its last 128 KiB, starting at the first complete line. A null path turns
 * logging off, and every error is swallowed so logging never stops the update. The lock serializes
 * writers within one process only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace torraVik.Updater
{
    /// <summary>
    /// Журнал обновления: один файл на все запуски, ограниченный по размеру.
    /// Пути в журнал не пишутся: для разбора достаточно имени файла установки и кода MSI.
    /// </summary>
    internal sealed class UpdaterLog
    {
        internal const int MaxBytes = 256 * 1024;
        internal const int KeepBytes = 128 * 1024;

        private readonly string _path;
        private readonly object _gate = new object();

        public UpdaterLog(string path) { _path = path; }

        public void Write(string name, string details = "")
        {
            if (_path == null)
            {
                return;
            }
            try
            {
                // Each line is a UTC timestamp with milliseconds, then the name and any details,
                // ending with a bare LF.
                string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                    + " " + name + (details.Length == 0 ? string.Empty : " " + details) + "\n";
                lock (_gate)
                {
                    Truncate(_path);
                    // UTF-8 without a BOM, so appends never insert a byte order mark in the middle
                    // of the file.
                    File.AppendAllText(_path, line, new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
                // Журнал не должен мешать обновлению.
            }
        }

        internal static void Truncate(string path)
        {
            FileInfo info = new FileInfo(path);
            // Example: a 300 KiB file exceeds MaxBytes (262144 bytes) and is cut, while a 200 KiB
            // file is left alone.
            if (!info.Exists || info.Length <= MaxBytes)
            {
                return;
            }
            byte[] keep = new byte[KeepBytes];
            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                source.Seek(-KeepBytes, SeekOrigin.End);
                int read = 0;
                // Read can return fewer bytes than asked, so the loop runs until KeepBytes are
                // read or the file ends.
                while (read < keep.Length)
                {
                    int n = source.Read(keep, read, keep.Length - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }
            }
            // The kept tail usually starts mid-line, so bytes up to the first LF are dropped to
            // keep whole lines; with no LF, all bytes are kept.
            int start = Array.IndexOf(keep, (byte)'\n');
            start = start < 0 ? 0 : start + 1;
            // FileMode.Create overwrites the file with only the kept bytes.
            using (FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                target.Write(keep, start, keep.Length - start);
            }
        }
    }
}
