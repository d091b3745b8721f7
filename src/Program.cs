/*
 * Entry point: reads a few switch pairs from the command line, then either applies a saved profile
 * without a window and returns an exit code, or runs the main form with an optional screenshot
 * path and device name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebcamControl
{
    internal static class Program
    {
        // RenriDor.exe [--device "name"] [--screenshot out.png] [--apply "profile name"]
        [STAThread]
        private static int Main(string[] args)
        {
            string screenshot = null, deviceName = null, apply = null;
            // Stopping one short of the end means each switch read has a value after it, which ++i
            // then skips; a trailing switch without a value and unknown words are ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--screenshot") screenshot = args[++i];
                else if (args[i] == "--device") deviceName = args[++i];
                else if (args[i] == "--apply") apply = args[++i];
            }
            // With --apply, --screenshot is ignored and no window is created.
            if (apply != null) return ApplyProfile(apply, deviceName);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(screenshot, deviceName));
            return 0;
        }

        // --apply: no window; every camera (or the named one) that has the
        // profile gets its values. 0 when at least one camera took it.
        internal static int ApplyProfile(string name, string deviceName)
        {
            int done = 0;
            try
            {
                foreach (CamDevice d in CamDevice.Enumerate())
                {
                    if (deviceName != null && !string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Checking first keeps a missing profile from reaching Profiles.Apply, whose
                    // ReadAllLines would throw into the outer catch and stop the remaining cameras
                    // too.
                    if (!File.Exists(Profiles.FilePath(d.Name, name)))
                    {
                        Console.WriteLine(d.Name + ": no profile \"" + name + "\"");
                        continue;
                    }
                    IBaseFilter filter = d.Bind();
                    int rejected;
                    int applied = Profiles.Apply(d.Name, name, new PropAccess(filter), out rejected);
                    try { Marshal.FinalReleaseComObject(filter); } catch { }
                    Console.WriteLine(d.Name + ": " + applied + " settings applied, " + rejected + " rejected");
                    if (applied > 0) done++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not apply profile: " + ex.Message);
            }
            // Returns 1 when no camera took any value, including when no device matched the name
            // or enumeration threw.
            return done > 0 ? 0 : 1;
        }
    }
}
