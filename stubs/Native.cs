using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebcamControl
{
    // Stand-ins for the Win32 functions of src/NativeWin32.cs (user32, oleaut32),
    // which the build leaves out off Windows.
    internal static partial class Native
    {
        // Mono's X11 windows have no z-order or activation to change here.
        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int flags)
        {
            return Control.FromHandle(hWnd) != null;
        }

        // Copies the window's area of the screen into the device context
        // (Mono's DrawToBitmap leaves child controls out).
        public static bool PrintWindow(IntPtr hWnd, IntPtr hdc, int flags)
        {
            Control c = Control.FromHandle(hWnd);
            if (c == null) return false;
            c.Refresh();
            Rectangle r = c.RectangleToScreen(c.ClientRectangle);
            using (Graphics g = Graphics.FromHdc(hdc))
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return true;
        }

        // A plain modal dialog titled with the caption, naming the property pages.
        public static int OleCreatePropertyFrame(IntPtr owner, int x, int y, string caption, int objectCount,
            ref object objects, int pageCount, IntPtr pageClsids, int lcid, int reserved, IntPtr reservedPtr)
        {
            string text = "Property pages of this camera's driver:\n";
            byte[] id = new byte[16];
            for (int i = 0; i < pageCount; i++)
            {
                Marshal.Copy(new IntPtr(pageClsids.ToInt64() + 16 * i), id, 0, 16);
                text += "\n" + new Guid(id).ToString("B");
            }
            MessageBox.Show(Control.FromHandle(owner), text, caption);
            return 0;
        }
    }
}
