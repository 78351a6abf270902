using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SC.Common.Win32
{
    /// <summary>
    /// Unmanaged memory holding one struct, for API calls that fill a buffer; freed on dispose.
    /// </summary>
    public sealed class SafeStructHandle<T> : SafeHandleZeroOrMinusOneIsInvalid where T : struct
    {
        /// <summary>
        /// Allocates the buffer and copies the value into it.
        /// </summary>
        public SafeStructHandle(T initialValue)
            : base(true)
        {
            ByteLength = Marshal.SizeOf(typeof(T));
            SetHandle(Marshal.AllocHGlobal(ByteLength));
            Marshal.StructureToPtr(initialValue, handle, false);
        }

        /// <summary>
        /// Size of the buffer in bytes.
        /// </summary>
        public int ByteLength { get; private set; }

        /// <summary>
        /// The struct now in the buffer.
        /// </summary>
        public T GetValue()
        {
            return (T)Marshal.PtrToStructure(handle, typeof(T));
        }

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
