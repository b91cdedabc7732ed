using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace torraVik.Updater
{
    /// <summary>
    /// Имена межпроцессных примитивов обновления собраны в одном месте.
    /// Имя мьютекса включает хеш папки установки, чтобы установка в другую папку
    /// не упиралась в чужую блокировку.
    /// </summary>
    internal static class UpdaterNames
    {
        private const uint LcmapUppercase = 0x200;

        public static string Mutex(string installFolder)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(NormalizeFolder(installFolder)));
            }
            StringBuilder builder = new StringBuilder(16);
            for (int i = 0; i < 8; i++)
            {
                builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return "Local\\torraVik.Updater." + builder;
        }

        /// <summary>
        /// Короткая и длинная формы одной папки и разный регистр букв дают одно и то же имя.
        /// </summary>
        internal static string NormalizeFolder(string installFolder)
        {
            string full = Path.GetFullPath(installFolder);
            try
            {
                return UpperInvariantBySystem(InstallPaths.ToLongForm(full).TrimEnd('\\'));
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // Вне Windows функций kernel32 нет: путь как есть, верхний регистр — ToUpperInvariant.
                return full.TrimEnd('\\').ToUpperInvariant();
            }
        }

        /// <summary>
        /// Переводит строку в верхний регистр средствами системы; при отказе системы
        /// используется ToUpperInvariant.
        /// </summary>
        internal static string UpperInvariantBySystem(string text)
        {
            if (text.Length == 0)
            {
                return text;
            }
            StringBuilder result = new StringBuilder(text.Length);
            int written = NativeMethods.LCMapStringEx(string.Empty, LcmapUppercase,
                text, text.Length, result, result.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (written != text.Length)
            {
                return text.ToUpperInvariant();
            }
            return result.ToString(0, written);
        }

        /// <summary>
        /// Имя события, которым повторный запуск просит показать уже идущее обновление.
        /// </summary>
        public static string Activate(string installFolder)
        {
            return Mutex(installFolder) + ".Activate";
        }
    }
}
