/*
 * Declares the user32 and oleaut32 imports as extern members of the partial Native class, so
 * callers reach them as Native.SetWindowPos and the like, next to Native.HrText.
 */
using System;
using System.Runtime.InteropServices;

namespace WebcamControl
{
    // Win32 functions (Windows builds only; stubs/ stands in for them elsewhere).
    internal static partial class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, int flags);

        /// <summary>
        /// objects is passed by ref, so a single COM object goes out as a one-element array;
        /// objectCount must then be 1.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int OleCreatePropertyFrame(IntPtr owner, int x, int y,
            [MarshalAs(UnmanagedType.LPWStr)] string caption, int objectCount,
            [MarshalAs(UnmanagedType.Interface, ArraySubType = UnmanagedType.IUnknown)] ref object objects,
            int pageCount, IntPtr pageClsids, int lcid, int reserved, IntPtr reservedPtr);
    }
}
