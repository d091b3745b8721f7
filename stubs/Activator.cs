using System;

namespace WebcamControl
{
    // Stand-in for COM activation by CLSID (no ole32 or DirectShow off Windows):
    // found before System.Activator inside this namespace, it hands out the
    // stand-in filter graph, capture graph builder and system device enumerator.
    internal static class Activator
    {
        public static object CreateInstance(Type type)
        {
            // Unlike System.Activator, these CLSIDs yield local objects, not COM ones.
            if (type.GUID == DsGuids.FilterGraph) return new StubFilterGraph();
            if (type.GUID == DsGuids.CaptureGraphBuilder2) return new StubCaptureGraphBuilder();
            if (type.GUID == DsGuids.SystemDeviceEnum) return new StubDeviceEnum();
            return System.Activator.CreateInstance(type);
        }
    }
}
