/*
 * Decides whether two paths name the same file by opening each one and comparing the volume serial
 * number and the 64-bit file index from GetFileInformationByHandle. AreSame calls TryRead for each
 * path. If either path cannot be opened or queried, the answer is false, so an unreachable path
 * never matches.
 */
using System;

namespace torraVik.Updater
{
    static class FileIdentity
    {
        const uint FileReadAttributes = 0x80;
        const uint FileShareAll = 0x7;
        const uint OpenExisting = 3;
        /// <summary>
        /// Backup semantics lets CreateFileW open directories as well as files.
        /// </summary>
        const uint FileFlagBackupSemantics = 0x02000000;

        /// <summary>
        /// Проверяет, что два пути указывают на один и тот же файл (без привязки к регистру и слэшам).
        /// </summary>
        public static bool AreSame(string first, string second)
        {
            NativeMethods.ByHandleFileInformation firstInformation;
            NativeMethods.ByHandleFileInformation secondInformation;
            // Short-circuit evaluation means the second path is never opened when the first fails.
            return TryRead(first, out firstInformation)
                && TryRead(second, out secondInformation)
                && firstInformation.VolumeSerialNumber == secondInformation.VolumeSerialNumber
                && firstInformation.FileIndexHigh == secondInformation.FileIndexHigh
                && firstInformation.FileIndexLow == secondInformation.FileIndexLow;
        }

        static bool TryRead(string path, out NativeMethods.ByHandleFileInformation information)
        {
            // Assigned up front so the out value stays default when the handle is invalid and the
            // query is skipped.
            information = default(NativeMethods.ByHandleFileInformation);
            using (var handle = NativeMethods.CreateFileW(path, FileReadAttributes,
                FileShareAll, IntPtr.Zero, OpenExisting,
                FileFlagBackupSemantics, IntPtr.Zero))
            {
                return !handle.IsInvalid && NativeMethods.GetFileInformationByHandle(handle, out information);
            }
        }
    }
}
