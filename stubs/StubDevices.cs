/*
 * Lists StubCamera's names as video input devices, each as a moniker whose property bag gives
 * FriendlyName and DevicePath and which binds to a StubCamera filter.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WebcamControl
{
    // Stand-in for DirectShow's system device enumerator: the video input
    // category lists the stand-in cameras of StubCamera.
    internal class StubDeviceEnum : ICreateDevEnum
    {
        public int CreateClassEnumerator(ref Guid category, out IEnumMoniker enumerator, int flags)
        {
            enumerator = null;
            if (category != DsGuids.VideoInputDeviceCategory) return 1;   // S_FALSE: nothing in it
            enumerator = new StubMonikerEnum();
            return 0;
        }
    }

    internal class StubMonikerEnum : IEnumMoniker
    {
        private int next;

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int n = 0;
            while (n < celt && next < StubCamera.Names.Length) rgelt[n++] = new StubMoniker(next++);
            if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, n);
            return n == celt ? 0 : 1;
        }

        public int Skip(int celt)
        {
            next += celt;
            return next <= StubCamera.Names.Length ? 0 : 1;
        }

        public void Reset() { next = 0; }

        public void Clone(out IEnumMoniker ppenum)
        {
            StubMonikerEnum e = new StubMonikerEnum();
            e.next = next;
            ppenum = e;
        }
    }

    // A device's moniker, and its property bag (FriendlyName, DevicePath).
    internal class StubMoniker : IMoniker, IPropertyBag
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private int camera;

        public StubMoniker(int camera) { this.camera = camera; }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            // Only IBaseFilter can be bound in this stub, whereas a real device moniker hands out
            // any interface the created filter supports.
            if (riidResult != typeof(IBaseFilter).GUID) throw new COMException("No such interface", E_NOINTERFACE);
            ppvResult = new StubCamera(camera);
        }

        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj)
        {
            if (riid != typeof(IPropertyBag).GUID) throw new COMException("No such interface", E_NOINTERFACE);
            ppvObj = this;
        }

        public int Read(string name, out object value, IntPtr errorLog)
        {
            value = name == "FriendlyName" ? StubCamera.Names[camera] : name == "DevicePath" ? StubCamera.Paths[camera] : null;
            return value != null ? 0 : E_INVALIDARG;
        }

        public int Write(string name, ref object value) { return E_NOTIMPL; }

        /// <summary>
        /// These IMoniker members throw NotImplementedException in this stub, unlike a real device
        /// moniker, which implements them, for example GetDisplayName giving a display name.
        /// </summary>
        public void GetClassID(out Guid pClassID) { throw new NotImplementedException(); }
        public int IsDirty() { throw new NotImplementedException(); }
        public void Load(IStream pStm) { throw new NotImplementedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotImplementedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotImplementedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotImplementedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotImplementedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotImplementedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotImplementedException(); }
        public void Hash(out int pdwHash) { throw new NotImplementedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotImplementedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) { throw new NotImplementedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotImplementedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotImplementedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotImplementedException(); }
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) { throw new NotImplementedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotImplementedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotImplementedException(); }
    }
}
