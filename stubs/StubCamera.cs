/*
 * Implements the filter and property interfaces for two cameras from static tables of property
 * ranges, capture formats and property page IDs, chosen by the camera number given to the
 * constructor. Property values persist in a text file per camera, and format requests are answered
 * with media types built in CoTaskMem memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WebcamControl
{
    // Stand-in for a webcam: its DirectShow capture filter and its driver.
    // Two cameras: an HD one with image and camera-control properties and a
    // property page, and a basic one with image properties only. A camera keeps
    // its values in a small file (read on Get, written on Set), so a change made
    // by another process is seen here, as with a real device.
    internal class StubCamera : IBaseFilter, IAMVideoProcAmp, IAMCameraControl, IAMStreamConfig, ISpecifyPropertyPages
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_POINTER = unchecked((int)0x80004003);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_PROP_ID_UNSUPPORTED = unchecked((int)0x80070490);
        private const int Auto = 1, Manual = 2;

        public static readonly string[] Names = { "QuaroDex Stand-in HD Camera", "Stand-in Basic Camera" };
        public static readonly string[] Paths = { @"\\?\stub#vid_0001&pid_0001#hd#{65e8773d-8f56-11d0-a3b9-00a0c9223196}",
            @"\\?\stub#vid_0001&pid_0002#basic#{65e8773d-8f56-11d0-a3b9-00a0c9223196}" };
        private static readonly string[] FourCC = { "MJPG", "YUY2" };

        // kind (0 VideoProcAmp, 1 CameraControl), id, min, max, step, default, caps
        private static readonly int[][][] AllProps = {
            new int[][] {
                new int[] { 0, 0, -64, 64, 1, 0, Manual }, new int[] { 0, 1, 0, 100, 1, 50, Manual },
                new int[] { 0, 2, -180, 180, 1, 0, Manual }, new int[] { 0, 3, 0, 100, 1, 64, Manual },
                new int[] { 0, 4, 0, 7, 1, 3, Manual }, new int[] { 0, 5, 72, 500, 1, 100, Manual },
                new int[] { 0, 7, 2800, 6500, 10, 4600, Auto | Manual }, new int[] { 0, 8, 0, 2, 1, 1, Manual },
                new int[] { 0, 9, 0, 100, 1, 0, Manual },
                new int[] { 1, 0, -180, 180, 1, 0, Manual }, new int[] { 1, 1, -180, 180, 1, 0, Manual },
                new int[] { 1, 3, 100, 400, 10, 100, Manual }, new int[] { 1, 4, -13, -1, 1, -6, Auto | Manual },
                new int[] { 1, 6, 0, 250, 5, 30, Auto | Manual } },
            new int[][] {
                new int[] { 0, 0, 0, 255, 1, 128, Manual }, new int[] { 0, 1, 0, 255, 1, 32, Manual },
                new int[] { 0, 3, 0, 255, 1, 64, Manual }, new int[] { 0, 4, 0, 255, 1, 24, Manual },
                new int[] { 0, 5, 100, 300, 1, 100, Manual }, new int[] { 0, 6, 0, 1, 1, 1, Manual },
                new int[] { 0, 9, 0, 255, 1, 0, Manual } } };

        // FourCC index, width, height, fps, 1 when described by VIDEOINFOHEADER2
        private static readonly int[][][] AllFormats = {
            new int[][] { new int[] { 0, 1920, 1080, 30, 0 }, new int[] { 0, 1280, 720, 30, 0 },
                new int[] { 1, 640, 480, 30, 0 }, new int[] { 1, 640, 480, 30, 0 }, new int[] { 1, 320, 240, 15, 1 } },
            new int[][] { new int[] { 1, 640, 480, 30, 0 }, new int[] { 1, 320, 240, 30, 0 } } };

        // the driver's property page: CLSID_VideoProcAmpPropertyPage
        private static readonly Guid[][] AllPages = { new Guid[] { new Guid("71f96464-78f3-11d0-a18c-00a0c9118956") }, new Guid[0] };

        private int camera;
        private int current;    // caps index of the current format

        public StubCamera(int camera) { this.camera = camera; }

        public string ValuesPath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RenriDor stand-in cameras"), "camera" + camera + ".txt");
            }
        }

        private int[] Find(int kind, int id)
        {
            foreach (int[] p in AllProps[camera]) if (p[0] == kind && p[1] == id) return p;
            return null;
        }

        private int GetRange(int kind, int id, out int min, out int max, out int step, out int def, out int caps)
        {
            int[] p = Find(kind, id);
            min = max = step = def = caps = 0;
            if (p == null) return E_PROP_ID_UNSUPPORTED;
            min = p[2]; max = p[3]; step = p[4]; def = p[5]; caps = p[6];
            return 0;
        }

        private int Get(int kind, int id, out int value, out int flags)
        {
            int[] p = Find(kind, id);
            value = flags = 0;
            if (p == null) return E_PROP_ID_UNSUPPORTED;
            value = p[5];
            flags = (p[6] & Auto) != 0 ? Auto : Manual;
            try
            {
                if (!File.Exists(ValuesPath)) return 0;
                foreach (string line in File.ReadAllLines(ValuesPath))
                {
                    string[] f = line.Split('=', ',');
                    if (f.Length == 4 && f[0] == kind.ToString() && f[1] == id.ToString())
                    {
                        value = int.Parse(f[2]);
                        flags = int.Parse(f[3]);
                    }
                }
            }
            catch (Exception) { return E_FAIL; }   // being written by another process
            return 0;
        }

        private int Set(int kind, int id, int value, int flags)
        {
            int[] p = Find(kind, id);
            if (p == null) return E_PROP_ID_UNSUPPORTED;
            if (value < p[2] || value > p[3] || ((flags & Auto) != 0 && (p[6] & Auto) == 0)) return E_INVALIDARG;
            List<string> lines = new List<string>();
            if (File.Exists(ValuesPath))
                foreach (string line in File.ReadAllLines(ValuesPath))
                    if (!line.StartsWith(kind + "," + id + "=")) lines.Add(line);
            lines.Add(kind + "," + id + "=" + value + "," + ((flags & Auto) != 0 ? Auto : Manual));
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesPath));
            File.WriteAllLines(ValuesPath, lines.ToArray());
            return 0;
        }

        int IAMVideoProcAmp.GetRange(int prop, out int min, out int max, out int step, out int def, out int caps) { return GetRange(0, prop, out min, out max, out step, out def, out caps); }
        int IAMVideoProcAmp.Set(int prop, int value, int flags) { return Set(0, prop, value, flags); }
        int IAMVideoProcAmp.Get(int prop, out int value, out int flags) { return Get(0, prop, out value, out flags); }
        int IAMCameraControl.GetRange(int prop, out int min, out int max, out int step, out int def, out int caps) { return GetRange(1, prop, out min, out max, out step, out def, out caps); }
        int IAMCameraControl.Set(int prop, int value, int flags) { return Set(1, prop, value, flags); }
        int IAMCameraControl.Get(int prop, out int value, out int flags) { return Get(1, prop, out value, out flags); }

        // ---- formats: AM_MEDIA_TYPE with VIDEOINFOHEADER(2), in CoTaskMem ----

        private static Guid Subtype(int[] f)
        {
            return new Guid(BitConverter.ToInt32(Encoding.ASCII.GetBytes(FourCC[f[0]]), 0), 0, 0x10, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71);
        }

        private static byte[] Header(int[] f)
        {
            byte[] b = new byte[f[4] != 0 ? 112 : 88];
            int bmi = f[4] != 0 ? 72 : 48;                                  // BITMAPINFOHEADER
            BitConverter.GetBytes(10000000L / f[3]).CopyTo(b, 40);         // AvgTimePerFrame
            BitConverter.GetBytes(40).CopyTo(b, bmi);
            BitConverter.GetBytes(f[1]).CopyTo(b, bmi + 4);
            BitConverter.GetBytes(f[2]).CopyTo(b, bmi + 8);
            BitConverter.GetBytes((short)1).CopyTo(b, bmi + 12);
            BitConverter.GetBytes((short)(f[0] == 0 ? 24 : 16)).CopyTo(b, bmi + 14);
            Encoding.ASCII.GetBytes(FourCC[f[0]]).CopyTo(b, bmi + 16);
            return b;
        }

        private static IntPtr MediaType(int[] f)
        {
            byte[] header = Header(f);
            AMMediaType mt = new AMMediaType();
            mt.majorType = DsGuids.MediaTypeVideo;
            mt.subType = Subtype(f);
            mt.fixedSizeSamples = f[0] != 0;
            mt.temporalCompression = false;
            mt.sampleSize = f[1] * f[2] * 2;
            mt.formatType = f[4] != 0 ? DsGuids.FormatVideoInfo2 : DsGuids.FormatVideoInfo;
            mt.cbFormat = header.Length;
            mt.pbFormat = Marshal.AllocCoTaskMem(header.Length);
            Marshal.Copy(header, 0, mt.pbFormat, header.Length);
            IntPtr pmt = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AMMediaType)));
            Marshal.StructureToPtr(mt, pmt, false);
            return pmt;
        }

        public int SetFormat(IntPtr pmt)
        {
            if (pmt == IntPtr.Zero) return E_POINTER;
            AMMediaType mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            byte[] header = new byte[mt.cbFormat];
            if (mt.pbFormat != IntPtr.Zero) Marshal.Copy(mt.pbFormat, header, 0, header.Length);
            int[][] formats = AllFormats[camera];
            for (int i = 0; i < formats.Length; i++)
            {
                if (Subtype(formats[i]) == mt.subType
                    && Convert.ToBase64String(Header(formats[i])) == Convert.ToBase64String(header))
                {
                    current = i;
                    return 0;
                }
            }
            return E_INVALIDARG;
        }

        public int GetFormat(out IntPtr pmt)
        {
            pmt = MediaType(AllFormats[camera][current]);
            return 0;
        }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = AllFormats[camera].Length;
            size = 128;     // VIDEO_STREAM_CONFIG_CAPS
            return 0;
        }

        /// <summary>
        /// The caps pointer is ignored and nothing is written to it, unlike IAMStreamConfig on a
        /// real device, which fills a VIDEO_STREAM_CONFIG_CAPS there; callers get only the media
        /// type here.
        /// </summary>
        public int GetStreamCaps(int index, out IntPtr pmt, IntPtr caps)
        {
            pmt = IntPtr.Zero;
            if (index < 0 || index >= AllFormats[camera].Length) return 1;     // S_FALSE
            pmt = MediaType(AllFormats[camera][index]);
            return 0;
        }

        // What the renderer shows.
        public string Describe()
        {
            int[] f = AllFormats[camera][current];
            return Names[camera] + "\n" + f[1] + " x " + f[2] + "  " + FourCC[f[0]] + "  " + f[3] + " fps";
        }

        public int GetPages(out CAUUID pages)
        {
            Guid[] ids = AllPages[camera];
            pages.cElems = ids.Length;
            pages.pElems = IntPtr.Zero;
            if (ids.Length == 0) return 0;
            pages.pElems = Marshal.AllocCoTaskMem(16 * ids.Length);
            for (int i = 0; i < ids.Length; i++)
                Marshal.Copy(ids[i].ToByteArray(), 0, new IntPtr(pages.pElems.ToInt64() + 16 * i), 16);
            return 0;
        }
    }
}
