using System;
using System.Runtime.InteropServices;

namespace WebcamControl
{
    internal static partial class Native
    {
        // An HRESULT as text: the code in hex with the system's message for it.
        public static string HrText(int hr)
        {
            Exception ex = Marshal.GetExceptionForHR(hr);
            return "0x" + hr.ToString("X8") + (ex != null ? ": " + ex.Message : "");
        }
    }
}
