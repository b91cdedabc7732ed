/*
 * Two SafeHandle wrappers that close their handle through NativeMethods.CloseHandle when released.
 * SafeKernelHandle treats both 0 and -1 as invalid, while SafeFileIdentityHandle treats only -1 as
 * invalid.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace torraVik.Updater
{
    internal sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKernelHandle() : base(true) { }

        /// <summary>
        /// Takes ownership of an existing raw handle, which is then closed on dispose or
        /// finalization.
        /// </summary>
        public SafeKernelHandle(IntPtr existing) : base(true)
        {
            SetHandle(existing);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }

    internal sealed class SafeFileIdentityHandle : SafeHandleMinusOneIsInvalid
    {
        public SafeFileIdentityHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }
}
