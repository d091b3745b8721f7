/*
 * Lists the video input devices through the DirectShow system device enumerator, reading each
 * device's friendly name and device path from its property bag. The moniker is kept so Bind can
 * later create the device's capture filter; Bind works only on instances from Enumerate, because
 * only Enumerate sets the moniker.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WebcamControl
{
    // One video input device, as the system device enumerator lists it.
    internal class CamDevice
    {
        public string Name;     // friendly name
        public string Key;      // device path: stable across runs
        private IMoniker moniker;

        public static List<CamDevice> Enumerate()
        {
            List<CamDevice> list = new List<CamDevice>();
            ICreateDevEnum devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(DsGuids.SystemDeviceEnum));
            Guid category = DsGuids.VideoInputDeviceCategory;
            IEnumMoniker em;
            // S_FALSE (1) and no enumerator when the category is empty
            if (devEnum.CreateClassEnumerator(ref category, out em, 0) != 0 || em == null) return list;
            IMoniker[] one = new IMoniker[1];
            // Monikers are fetched one at a time into a one-element array, and the slot is cleared
            // after each, so a Next that leaves it empty ends the loop.
            while (em.Next(1, one, IntPtr.Zero) == 0 && one[0] != null)
            {
                CamDevice d = new CamDevice();
                d.moniker = one[0];
                object bagObj;
                Guid bagId = typeof(IPropertyBag).GUID;
                d.moniker.BindToStorage(null, null, ref bagId, out bagObj);
                IPropertyBag bag = (IPropertyBag)bagObj;
                d.Name = ReadString(bag, "FriendlyName");
                // A device without a DevicePath falls back to its friendly name as Key, so Key
                // need not be unique across devices.
                d.Key = ReadString(bag, "DevicePath") ?? d.Name;
                list.Add(d);
                one[0] = null;
            }
            return list;
        }

        private static string ReadString(IPropertyBag bag, string name)
        {
            object v;
            return bag.Read(name, out v, IntPtr.Zero) == 0 ? v as string : null;
        }

        // The device's capture filter.
        public IBaseFilter Bind()
        {
            object o;
            Guid iid = typeof(IBaseFilter).GUID;
            moniker.BindToObject(null, null, ref iid, out o);
            return (IBaseFilter)o;
        }

        public override string ToString() { return Name; }
    }
}
