using System;
using Microsoft.Win32.SafeHandles;

namespace SC.Common.Win32
{
    /// <summary>
    /// Access token handle from <see cref="APIs.Advapi32.OpenProcessToken"/>. On this machine it stands for the
    /// running process and holds no operating-system handle, so releasing it frees nothing.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }
}
