/*
 * Imitates the filter graph, its video window and the capture graph builder: RenderStream records
 * the camera as Source, and Run and Stop take and release a lock file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WebcamControl
{
    // Stand-in for DirectShow's filter graph manager and its video renderer.
    // The renderer's window is a plain child control of its owner, painted with
    // a test pattern and the format the camera sends.
    internal class StubFilterGraph : IGraphBuilder, IMediaControl, IVideoWindow
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_SHARING_VIOLATION = unchecked((int)0x80070020);

        private List<IBaseFilter> filters = new List<IBaseFilter>();
        public StubCamera Source;           // the camera RenderStream connected to the renderer
        private VideoWindow video;
        private FileStream inUse;           // held while running: one app at a time, as with a real camera

        public bool Holds(object filter) { return filters.Contains(filter as IBaseFilter); }

        public int AddFilter(IBaseFilter filter, string name)
        {
            if (filter == null || filters.Contains(filter)) return E_INVALIDARG;
            filters.Add(filter);
            return 0;
        }

        public int RemoveFilter(IBaseFilter filter)
        {
            if (filter == Source) Source = null;
            return filters.Remove(filter) ? 0 : E_INVALIDARG;
        }

        public int Run()
        {
            if (Source == null) return E_UNEXPECTED;
            if (inUse == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Source.ValuesPath));
                // Exclusive camera use is imitated with a lock file beside Source.ValuesPath; a
                // real graph creates no such file.
                try { inUse = new FileStream(Source.ValuesPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { return E_SHARING_VIOLATION; }
            }
            if (video != null) video.Invalidate();
            return 0;
        }

        /// <summary>
        /// Pausing is not supported in this stub, whereas a real graph manager pauses the graph.
        /// </summary>
        public int Pause() { return E_NOTIMPL; }

        public int Stop()
        {
            if (inUse != null) { inUse.Dispose(); inUse = null; }
            if (video != null) video.Invalidate();
            return 0;
        }

        public int put_Owner(IntPtr owner)
        {
            if (video != null) { video.Dispose(); video = null; }
            if (owner == IntPtr.Zero) return 0;
            Control host = Control.FromHandle(owner);
            // Only a Windows Forms control's handle is accepted as owner here, whereas a real
            // video window accepts any window handle.
            if (host == null) return E_INVALIDARG;
            video = new VideoWindow(this);
            video.Visible = false;
            host.Controls.Add(video);
            video.BringToFront();
            return 0;
        }

        public int put_Visible(int visible)
        {
            if (video == null) return E_UNEXPECTED;
            video.Visible = visible != 0;
            return 0;
        }

        public int SetWindowPosition(int left, int top, int width, int height)
        {
            if (video == null) return E_UNEXPECTED;
            video.Bounds = new Rectangle(left, top, width, height);
            return 0;
        }

        public int put_WindowStyle(int style) { return 0; }     // always a child window here
        public int put_MessageDrain(IntPtr drain) { return 0; } // a child control gets its own input

        public int put_Caption(string caption) { return E_NOTIMPL; }
        public int get_Caption(out string caption) { caption = null; return E_NOTIMPL; }
        public int get_WindowStyle(out int style) { style = 0; return E_NOTIMPL; }
        public int put_WindowStyleEx(int style) { return E_NOTIMPL; }
        public int get_WindowStyleEx(out int style) { style = 0; return E_NOTIMPL; }
        public int put_AutoShow(int autoShow) { return E_NOTIMPL; }
        public int get_AutoShow(out int autoShow) { autoShow = 0; return E_NOTIMPL; }
        public int put_WindowState(int state) { return E_NOTIMPL; }
        public int get_WindowState(out int state) { state = 0; return E_NOTIMPL; }
        public int put_BackgroundPalette(int palette) { return E_NOTIMPL; }
        public int get_BackgroundPalette(out int palette) { palette = 0; return E_NOTIMPL; }
        public int get_Visible(out int visible) { visible = 0; return E_NOTIMPL; }
        public int put_Left(int left) { return E_NOTIMPL; }
        public int get_Left(out int left) { left = 0; return E_NOTIMPL; }
        public int put_Width(int width) { return E_NOTIMPL; }
        public int get_Width(out int width) { width = 0; return E_NOTIMPL; }
        public int put_Top(int top) { return E_NOTIMPL; }
        public int get_Top(out int top) { top = 0; return E_NOTIMPL; }
        public int put_Height(int height) { return E_NOTIMPL; }
        public int get_Height(out int height) { height = 0; return E_NOTIMPL; }
        public int get_Owner(out IntPtr owner) { owner = IntPtr.Zero; return E_NOTIMPL; }
        public int get_MessageDrain(out IntPtr drain) { drain = IntPtr.Zero; return E_NOTIMPL; }
        public int get_BorderColor(out int color) { color = 0; return E_NOTIMPL; }
        public int put_BorderColor(int color) { return E_NOTIMPL; }
        public int get_FullScreenMode(out int fullScreen) { fullScreen = 0; return E_NOTIMPL; }
        public int put_FullScreenMode(int fullScreen) { return E_NOTIMPL; }
        public int SetWindowForeground(int focus) { return E_NOTIMPL; }
        public int NotifyOwnerMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam) { return E_NOTIMPL; }

        private class VideoWindow : Control
        {
            private static readonly Color[] Bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue };
            private StubFilterGraph graph;

            public VideoWindow(StubFilterGraph graph) { this.graph = graph; DoubleBuffered = true; }

            protected override void OnPaint(PaintEventArgs e)
            {
                for (int i = 0; i < Bars.Length; i++)
                    using (Brush b = new SolidBrush(Bars[i]))
                        e.Graphics.FillRectangle(b, Width * i / Bars.Length, 0, Width / Bars.Length + 1, Height * 2 / 3);
                e.Graphics.FillRectangle(Brushes.Black, 0, Height * 2 / 3, Width, Height);
                string text = graph.Source == null ? "" : graph.Source.Describe() + (graph.inUse == null ? "\n(stopped)" : "");
                e.Graphics.DrawString(text, Font, Brushes.White, 8, Height * 2 / 3 + 8);
            }
        }
    }

    // Stand-in for DirectShow's capture graph builder.
    internal class StubCaptureGraphBuilder : ICaptureGraphBuilder2
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private StubFilterGraph graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            this.graph = graph as StubFilterGraph;
            return this.graph != null ? 0 : E_INVALIDARG;
        }

        public int GetFiltergraph(out IGraphBuilder graph)
        {
            graph = this.graph;
            return graph != null ? 0 : E_UNEXPECTED;
        }

        public int SetOutputFileName(ref Guid type, string file, out IBaseFilter mux, out IntPtr sink)
        {
            mux = null; sink = IntPtr.Zero;
            return E_NOTIMPL;
        }

        public int FindInterface(Guid category, Guid type, IBaseFilter filter, ref Guid riid, out object found)
        {
            // Only the given filter itself is asked for IAMStreamConfig; the real builder also
            // searches the filter's pins and neighbouring filters.
            found = riid == typeof(IAMStreamConfig).GUID ? filter as IAMStreamConfig : null;
            return found != null ? 0 : E_NOINTERFACE;
        }

        // Connects the camera to the renderer.
        public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            // Category, type, compressor and renderer are ignored here; the real builder connects
            // pins and adds a default renderer when none is given.
            if (graph == null) return E_UNEXPECTED;
            StubCamera camera = source as StubCamera;
            if (camera == null || !graph.Holds(camera)) return E_INVALIDARG;
            graph.Source = camera;
            return 0;
        }
    }
}
