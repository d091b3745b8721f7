/*
 * Wraps a capture filter's two property interfaces behind one GetRange, Get and Set that take a
 * PropDef and pick the interface by its Kind. A missing interface gives E_NOINTERFACE instead of
 * an exception, so callers treat an unsupported interface like an unsupported property: a non-zero
 * result.
 */
namespace WebcamControl
{
    // Reads and writes a camera's properties, routed by kind to the filter's
    // IAMVideoProcAmp or IAMCameraControl. Every call answers the HRESULT.
    internal class PropAccess
    {
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        private IAMVideoProcAmp amp;
        private IAMCameraControl cam;

        public PropAccess(IBaseFilter filter)
        {
            // The as casts query the COM object for each interface; either may be null when the
            // camera exposes only one set of controls.
            amp = filter as IAMVideoProcAmp;
            cam = filter as IAMCameraControl;
        }

        public int GetRange(PropDef d, out int min, out int max, out int step, out int def, out int caps)
        {
            // Outputs are zeroed first so they hold 0 on the E_NOINTERFACE path, where C# still
            // requires them assigned.
            min = max = step = def = caps = 0;
            if (d.Kind == PropKind.VideoProcAmp)
                return amp != null ? amp.GetRange(d.Id, out min, out max, out step, out def, out caps) : E_NOINTERFACE;
            return cam != null ? cam.GetRange(d.Id, out min, out max, out step, out def, out caps) : E_NOINTERFACE;
        }

        public int Get(PropDef d, out int value, out int flags)
        {
            value = flags = 0;
            if (d.Kind == PropKind.VideoProcAmp)
                return amp != null ? amp.Get(d.Id, out value, out flags) : E_NOINTERFACE;
            return cam != null ? cam.Get(d.Id, out value, out flags) : E_NOINTERFACE;
        }

        public int Set(PropDef d, int value, int flags)
        {
            if (d.Kind == PropKind.VideoProcAmp)
                return amp != null ? amp.Set(d.Id, value, flags) : E_NOINTERFACE;
            return cam != null ? cam.Set(d.Id, value, flags) : E_NOINTERFACE;
        }
    }
}
