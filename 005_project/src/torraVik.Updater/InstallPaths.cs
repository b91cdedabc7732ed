using System;
using System.IO;
using System.Text;

namespace torraVik.Updater
{
    /// <summary>
    /// Общие правила разбора путей установки: сравнение путей независимо от того, записаны
    /// они в короткой или в длинной форме.
    /// </summary>
    internal static class InstallPaths
    {
        /// <summary>
        /// Both sides are normalized to long form, and the folder gets a trailing separator, so
        /// "C:\App" does not match "C:\Apple\x.exe". The comparison ignores case.
        /// </summary>
        public static bool IsInside(string imagePath, string installFolder)
        {
            string folder = InstallPlanReader.EnsureTrailingSeparator(Normalize(installFolder));
            return Normalize(imagePath).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(string path)
        {
            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // A path that GetFullPath rejects is still passed to long-form conversion instead
                // of failing the check.
                full = path;
            }
            return ToLongForm(full);
        }

        /// <summary>
        /// Тот же путь в длинной форме; при ошибке возвращается исходный путь.
        /// </summary>
        public static string ToLongForm(string path)
        {
            StringBuilder buffer = new StringBuilder(260);
            int length = NativeMethods.GetLongPathNameW(path, buffer, buffer.Capacity);
            // When the buffer is too small, the call returns the required size including the
            // terminating null, so the call is retried once with exactly that size.
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder(length);
                length = NativeMethods.GetLongPathNameW(path, buffer, buffer.Capacity);
            }
            // Zero means failure, for example a path that does not exist. A size still above
            // capacity means the path changed between the two calls. Both return the input
            // unchanged.
            if (length <= 0 || length > buffer.Capacity)
            {
                return path;
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Тот же путь в короткой форме; при ошибке возвращается исходный путь.
        /// </summary>
        public static string ToShortForm(string path)
        {
            StringBuilder buffer = new StringBuilder(260);
            int length = NativeMethods.GetShortPathNameW(path, buffer, buffer.Capacity);
            // Same two-call sizing as ToLongForm.
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder(length);
                length = NativeMethods.GetShortPathNameW(path, buffer, buffer.Capacity);
            }
            if (length <= 0 || length > buffer.Capacity)
            {
                return path;
            }
            return buffer.ToString();
        }
    }
}
