/*
 * Runs a DirectShow preview of a camera filter inside a Windows Forms control. Open builds the
 * filter graph, adds the camera and, if the camera's capture pin exposes stream configuration,
 * reads its capability list into Formats. SelectFormat can then apply one of those entries by its
 * caps index. Start renders the preview pin, makes the video window a child of the host control,
 * reads back the active format and runs the graph. Fit letterboxes that window in the host, and
 * Dispose stops and releases everything in reverse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebcamControl
{
    // ------------------------------------------------------------------
    // DirectShow preview graph.
    //
    //   camera filter -> [IAMStreamConfig: choose format] -> video renderer
    //   (the renderer's video window is parented inside our panel)
    // ------------------------------------------------------------------
    internal class PreviewGraph : IDisposable
    {
        /// <summary>
        /// Win32 window styles that Start combines so the video window becomes a child of the host
        /// that clips its siblings and children; OATrue and OAFalse are the -1/0 booleans the video
        /// window interface takes.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int OATrue = -1;
        private const int OAFalse = 0;

        private IGraphBuilder graph;
        private ICaptureGraphBuilder2 builder;
        private IMediaControl control;
        private IVideoWindow window;
        private IAMStreamConfig config;
        private IBaseFilter filter;
        private Control host;
        /// <summary>
        /// Deduplicated and sorted by EnumerateFormats; each entry keeps its original caps index so
        /// SelectFormat can apply it later.
        /// </summary>
        public List<FormatInfo> Formats = new List<FormatInfo>();
        /// <summary>
        /// Set by Start from the active format; while either is zero, Fit stretches the video over
        /// the whole host.
        /// </summary>
        public int VideoW, VideoH;
        public bool Running;

        public PreviewGraph(IBaseFilter f, Control hostControl) { filter = f; host = hostControl; }

        public void Open()
        {
            graph = (IGraphBuilder)Activator.CreateInstance(Type.GetTypeFromCLSID(DsGuids.FilterGraph));
            builder = (ICaptureGraphBuilder2)Activator.CreateInstance(Type.GetTypeFromCLSID(DsGuids.CaptureGraphBuilder2));
            // Binds the capture builder to this graph so the later FindInterface and RenderStream
            // calls operate on it.
            builder.SetFiltergraph(graph);

            int hr = graph.AddFilter(filter, "Camera");
            if (hr < 0) throw new COMException("AddFilter failed: " + Native.HrText(hr), hr);

            object cfgObj;
            var riid = DsGuids.IID_IAMStreamConfig;
            // Looks for the stream-config interface on the camera's video capture pin; on any
            // result other than 0, config stays null, Formats stays empty, SelectFormat returns
            // false and CurrentFormat returns null.
            hr = builder.FindInterface(
                DsGuids.PinCategoryCapture, DsGuids.MediaTypeVideo,
                filter, ref riid, out cfgObj);
            if (hr == 0)
            {
                config = cfgObj as IAMStreamConfig;
                EnumerateFormats();
            }
        }

        private void EnumerateFormats()
        {
            Formats.Clear();
            int count, size;
            // If the capability count cannot be read, Formats is left empty.
            if (config.GetNumberOfCapabilities(out count, out size) != 0)
                return;

            // One buffer of the reported caps size is reused for every index; the minimum of 8
            // keeps the allocation from being zero-sized.
            IntPtr caps = Marshal.AllocCoTaskMem(Math.Max(size, 8));
            try
            {
                var seen = new Dictionary<string, bool>();
                for (int i = 0; i < count; i++)
                {
                    IntPtr pmt;
                    int hr = config.GetStreamCaps(i, out pmt, caps);
                    if (hr != 0 || pmt == IntPtr.Zero) continue;
                    FormatInfo fi = Describe(pmt);
                    fi.Index = i;
                    // Describe has already copied the values it needs, so the media type and its
                    // format block are freed right away.
                    FreeMediaType(pmt);
                    // Width stays 0 when the format block is missing or of an unrecognised type,
                    // so such entries are dropped.
                    if (fi.Width <= 0) continue;

                    string key = fi.ToString();
                    // When several caps indices share the same string form, only the first index
                    // is kept.
                    if (seen.ContainsKey(key)) continue;
                    seen[key] = true;
                    Formats.Add(fi);
                }
            }
            finally { Marshal.FreeCoTaskMem(caps); }

            // Orders the list by width and then height (largest first), then by subtype name in
            // ordinal order, then by frame rate (highest first).
            Formats.Sort(delegate(FormatInfo x, FormatInfo y)
            {
                int c = y.Width.CompareTo(x.Width); if (c != 0) return c;
                c = y.Height.CompareTo(x.Height); if (c != 0) return c;
                c = string.CompareOrdinal(x.Subtype, y.Subtype); if (c != 0) return c;
                return y.Fps.CompareTo(x.Fps);
            });
        }

        // Read width/height/fps out of an AM_MEDIA_TYPE.
        private static FormatInfo Describe(IntPtr pmt)
        {
            var mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            var fi = new FormatInfo();
            fi.Subtype = SubtypeName(mt.subType);

            long avg = 0;
            if (mt.pbFormat != IntPtr.Zero)
            {
                // The size check ensures the block is long enough for the reads below; +4 and +8
                // within the bitmap header are its width and height fields.
                if (mt.formatType == DsGuids.FormatVideoInfo && mt.cbFormat >= 88)
                {
                    // VIDEOINFOHEADER: AvgTimePerFrame offset 40, bmiHeader offset 48
                    avg = Marshal.ReadInt64(mt.pbFormat, 40);
                    fi.Width = Marshal.ReadInt32(mt.pbFormat, 48 + 4);
                    // Top-down bitmaps report a negative height, so only its magnitude is kept.
                    fi.Height = Math.Abs(Marshal.ReadInt32(mt.pbFormat, 48 + 8));
                }
                else if (mt.formatType == DsGuids.FormatVideoInfo2 && mt.cbFormat >= 112)
                {
                    // VIDEOINFOHEADER2: AvgTimePerFrame offset 40, bmiHeader offset 72
                    avg = Marshal.ReadInt64(mt.pbFormat, 40);
                    fi.Width = Marshal.ReadInt32(mt.pbFormat, 72 + 4);
                    fi.Height = Math.Abs(Marshal.ReadInt32(mt.pbFormat, 72 + 8));
                }
            }
            // AvgTimePerFrame is in 100 ns units: 333333 gives 10000000 / 333333 ≈ 30.0 fps, and a
            // zero or missing value leaves Fps at 0.
            if (avg > 0) fi.Fps = 10000000.0 / avg;
            return fi;
        }

        private static string SubtypeName(Guid g)
        {
            byte[] b = g.ToByteArray();
            // ToByteArray stores the GUID's first field little-endian, so on a little-endian
            // machine this yields that field as written in the GUID.
            uint first = BitConverter.ToUInt32(b, 0);
            // MEDIASUBTYPE_RGB* share data1 = 0xE436EB7x
            if (first == 0xE436EB7D) return "RGB24";
            if (first == 0xE436EB7E) return "RGB32";
            if (first == 0xE436EB7B) return "RGB565";
            if (first == 0xE436EB7C) return "RGB555";

            // When bytes 4 to 15 match this fixed pattern, the first four bytes are read as ASCII
            // and returned, trimmed, if all four are printable.
            bool tail = b[4] == 0 && b[5] == 0 && b[6] == 0x10 && b[7] == 0 &&
                        b[8] == 0x80 && b[9] == 0 && b[10] == 0 && b[11] == 0xAA &&
                        b[12] == 0 && b[13] == 0x38 && b[14] == 0x9B && b[15] == 0x71;
            if (tail)
            {
                string four = System.Text.Encoding.ASCII.GetString(b, 0, 4);
                bool printable = true;
                foreach (char c in four) if (c < 32 || c > 126) printable = false;
                if (printable) return four.Trim();
            }
            // Otherwise the name falls back to the first eight hex digits of the GUID in upper
            // case.
            return g.ToString().Substring(0, 8).ToUpperInvariant();
        }

        private static void FreeMediaType(IntPtr pmt)
        {
            // Frees the three parts of a media type: the format block, the optional COM reference
            // and the structure itself.
            if (pmt == IntPtr.Zero) return;
            var mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            if (mt.cbFormat > 0 && mt.pbFormat != IntPtr.Zero) Marshal.FreeCoTaskMem(mt.pbFormat);
            if (mt.pUnk != IntPtr.Zero) Marshal.Release(mt.pUnk);
            Marshal.FreeCoTaskMem(pmt);
        }

        /// <summary>
        /// Fetches the media type for the given caps index again and passes it to SetFormat;
        /// returns true only if SetFormat returns 0.
        /// </summary>
        public bool SelectFormat(int capsIndex)
        {
            if (config == null || capsIndex < 0) return false;
            int count, size;
            if (config.GetNumberOfCapabilities(out count, out size) != 0) return false;

            IntPtr caps = Marshal.AllocCoTaskMem(Math.Max(size, 8));
            try
            {
                IntPtr pmt;
                if (config.GetStreamCaps(capsIndex, out pmt, caps) != 0
                    || pmt == IntPtr.Zero) return false;
                int hr = config.SetFormat(pmt);
                FreeMediaType(pmt);
                return hr == 0;
            }
            finally { Marshal.FreeCoTaskMem(caps); }
        }

        public void Start()
        {
            // Connects the camera's preview pin to a renderer chosen by the capture builder,
            // because both the intermediate filter and the sink are null.
            int hr = builder.RenderStream(
                DsGuids.PinCategoryPreview, DsGuids.MediaTypeVideo,
                filter, null, null);
            if (hr < 0) throw new COMException("RenderStream failed: " + Native.HrText(hr), hr);

            // Both interfaces are obtained by casting the graph object itself, so no separate
            // objects are created.
            control = (IMediaControl)graph;
            window = (IVideoWindow)graph;

            window.put_Owner(host.Handle);
            window.put_WindowStyle(WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN);
            // Forwards keyboard and mouse messages from the video window to the host control.
            window.put_MessageDrain(host.Handle);

            // The format is read after rendering, so VideoW/VideoH reflect whatever format the pin
            // actually connected with, including one chosen through SelectFormat.
            FormatInfo fi = CurrentFormat();
            if (fi != null) { VideoW = fi.Width; VideoH = fi.Height; }
            // The window is positioned before Run and made visible only after Run succeeds.
            Fit();

            hr = control.Run();
            if (hr < 0) throw new COMException("Run failed: " + Native.HrText(hr), hr);
            window.put_Visible(OATrue);
            Running = true;
        }

        public FormatInfo CurrentFormat()
        {
            if (config == null) return null;
            IntPtr pmt;
            if (config.GetFormat(out pmt) == 0 && pmt != IntPtr.Zero)
            {
                FormatInfo fi = Describe(pmt);
                FreeMediaType(pmt);
                return fi;
            }
            return null;
        }

        /// <summary>
        /// Keeps the video's aspect ratio inside the host: with an 800x400 host and 640x480 video
        /// the aspect is 1.333, the host ratio 2 is larger, so w = 533 and left = 133 (pillarbox);
        /// otherwise the height is reduced and the window is centred vertically.
        /// </summary>
        public void Fit()
        {
            if (window == null) return;
            int hostW = host.ClientSize.Width, hostH = host.ClientSize.Height;
            // A host smaller than 2 pixels in either direction, as when minimised, leaves the
            // window where it is.
            if (hostW < 2 || hostH < 2) return;

            int w = hostW, h = hostH, left = 0, top = 0;
            if (VideoW > 0 && VideoH > 0)
            {
                double aspect = (double)VideoW / VideoH;
                if ((double)hostW / hostH > aspect)
                {
                    // host is wider than video: pillarbox
                    w = (int)(hostH * aspect);
                    left = (hostW - w) / 2;
                }
                else
                {
                    // host is taller than video: letterbox
                    h = (int)(hostW / aspect);
                    top = (hostH - h) / 2;
                }
            }
            window.SetWindowPosition(left, top, w, h);
        }

        /// <summary>
        /// Stops the graph, hides and detaches the video window and removes the camera before any
        /// COM objects are released; failures in these steps are ignored so cleanup continues.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (control != null) control.Stop();
                if (window != null)
                {
                    window.put_Visible(OAFalse);
                    window.put_Owner(IntPtr.Zero);
                }
                if (graph != null && filter != null) graph.RemoveFilter(filter);
            }
            catch { }

            if (config != null) { try { Marshal.ReleaseComObject(config); } catch { } config = null; }
            if (builder != null) { try { Marshal.ReleaseComObject(builder); } catch { } builder = null; }
            if (graph != null) { try { Marshal.ReleaseComObject(graph); } catch { } graph = null; }
            // control and window are the graph object under other interfaces, so they are only
            // cleared, not released separately.
            control = null; window = null;
            Running = false;
        }
    }
}
