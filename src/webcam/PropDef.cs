/*
 * Describes the adjustable camera properties as one fixed table. Each entry pairs an interface
 * kind with the DirectShow property id passed to GetRange, Get and Set, a display name that also
 * keys the lines of profile files, and a tooltip text.
 */
namespace WebcamControl
{
    internal enum PropKind { VideoProcAmp, CameraControl }

    // One adjustable property: IAMVideoProcAmp or IAMCameraControl, by DirectShow id.
    internal class PropDef
    {
        public PropKind Kind;
        public int Id;
        public string Name;
        public string Hint;     // tooltip

        public PropDef(PropKind kind, int id, string name, string hint) { Kind = kind; Id = id; Name = name; Hint = hint; }

        /// <summary>
        /// Ids restart at 0 for each kind, so Kind and Id together identify a property: id 0 is
        /// Brightness for VideoProcAmp but Pan for CameraControl. Renaming an entry orphans profile
        /// lines saved under the old name, since Profiles.Apply matches by Name, and this order is
        /// the order Save writes lines in.
        /// </summary>
        public static readonly PropDef[] All = new PropDef[] {
            new PropDef(PropKind.VideoProcAmp, 0, "Brightness", "Overall lightness of the picture"),
            new PropDef(PropKind.VideoProcAmp, 1, "Contrast", "Difference between light and dark areas"),
            new PropDef(PropKind.VideoProcAmp, 2, "Hue", "Shifts all colours around the colour wheel"),
            new PropDef(PropKind.VideoProcAmp, 3, "Saturation", "Colour intensity (low = greyish)"),
            new PropDef(PropKind.VideoProcAmp, 4, "Sharpness", "Edge enhancement"),
            new PropDef(PropKind.VideoProcAmp, 5, "Gamma", "Brightness of the mid-tones"),
            new PropDef(PropKind.VideoProcAmp, 6, "Color enable", "Colour (1) or black and white (0)"),
            new PropDef(PropKind.VideoProcAmp, 7, "White balance", "Colour temperature in kelvin"),
            new PropDef(PropKind.VideoProcAmp, 8, "Backlight compensation", "Brightens subjects in front of a bright background"),
            new PropDef(PropKind.VideoProcAmp, 9, "Gain", "Signal amplification (brighter, but noisier)"),
            new PropDef(PropKind.CameraControl, 0, "Pan", "Turns the view left or right"),
            new PropDef(PropKind.CameraControl, 1, "Tilt", "Turns the view up or down"),
            new PropDef(PropKind.CameraControl, 2, "Roll", "Rotates the picture"),
            new PropDef(PropKind.CameraControl, 3, "Zoom", "Optical or digital zoom"),
            new PropDef(PropKind.CameraControl, 4, "Exposure", "Exposure time (log2 seconds: -6 = 1/64 s)"),
            new PropDef(PropKind.CameraControl, 5, "Iris", "Lens aperture"),
            new PropDef(PropKind.CameraControl, 6, "Focus", "Focus distance"),
        };
    }
}
