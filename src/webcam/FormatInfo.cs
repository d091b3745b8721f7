namespace WebcamControl
{
    // One capture format of the camera (a GetStreamCaps entry).
    internal class FormatInfo
    {
        public int Index;       // caps index
        public int Width, Height;
        public string Subtype;
        public double Fps;

        public override string ToString()
        {
            return Width + " x " + Height + "  " + Subtype + (Fps > 0 ? "  " + Fps.ToString("0.##") + " fps" : "");
        }
    }
}
