/*
 * Helpers for the tests. NewConfig points XDG_CONFIG_HOME at a new temporary folder, and Open
 * shows a MainForm and lets it start. Get and Call reach private fields and methods by reflection,
 * Find looks up controls by their visible text, and Dialog answers modal dialogs from a timer.
 * Parallel runs are disabled because the environment variable, Application.OpenForms and the
 * clipboard are shared by the whole process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebcamControl.Tests
{
    // Runs the program's own window in a fresh settings folder (ApplicationData
    // points at a temporary folder, so the user's settings and cameras are not touched).
    internal static class Ui
    {
        /// <summary>
        /// The cameras' names as enumerated: index 0 is Hd and index 1 is Basic.
        /// </summary>
        public const string Hd = "QuaroDex Stand-in HD Camera", Basic = "Stand-in Basic Camera";

        public static string NewConfig(bool welcome)
        {
            // A new GUID for each call, so no test sees another test's settings or profiles.
            string dir = Path.Combine(Path.GetTempPath(), "renridor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "WebcamControl"));
            // With welcome off, the settings file holds welcome=0; with welcome on, there is no
            // file at all.
            if (!welcome) File.WriteAllText(Path.Combine(dir, "WebcamControl", "settings.txt"), "welcome=0\n");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static MainForm Open(string device)
        {
            MainForm f = new MainForm(null, device);
            f.Show();
            // The 300 ms of pumped messages lets the form's startup work run before the test looks
            // at it.
            Pump(300);
            return f;
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // do-while runs DoEvents at least once, even when ms is 0.
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        public static T Get<T>(object o, string field)
        {
            // A misspelt field name makes GetField return null, so the call fails with a
            // NullReferenceException.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Call(object o, string method, params object[] args)
        {
            // Used for protected handlers such as OnClick.
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        public static string Status(MainForm f) { return Get<ToolStripStatusLabel>(f, "statusLabel").Text; }

        public static PropRow Row(MainForm f, string name)
        {
            foreach (PropRow r in Get<System.Collections.Generic.List<PropRow>>(f, "rows")) if (r.Def.Name == name) return r;
            return null;
        }

        public static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                // "&" mnemonic markers are dropped, so "&Save" matches "Save". The search goes
                // depth first and returns the first match.
                if (c is T && c.Text.Replace("&", "") == text) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        // Runs act; the first modal dialog it opens is handed to answer (null:
        // click "OK"). Returns the dialog's message, or null when none opened.
        public static string Dialog(Action act, Action<Form> answer)
        {
            // act blocks inside a modal dialog's own message loop, and the UI-thread timer keeps
            // firing there every 100 ms to find the dialog and close it.
            string seen = null;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                foreach (Form d in Application.OpenForms)
                {
                    // The main form is not modal, so only dialogs are answered.
                    if (!d.Modal) continue;
                    t.Stop();
                    // A form that keeps its message in a private msgbox_text field yields that
                    // text; any other form yields its title.
                    FieldInfo text = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    seen = text != null ? (string)text.GetValue(d) : d.Text;
                    if (answer != null) answer(d);
                    else Click(d, "OK");
                    return;
                }
            };
            t.Start();
            act();
            // The pump gives a dialog opened after act returns the chance to be seen before the
            // timer stops.
            Pump(300);
            t.Stop();
            return seen;
        }

        public static void Click(Control c, string button)
        {
            Find<Button>(c, button).PerformClick();
        }

        public static PropAccess Camera(int index)
        {
            // Each call binds the camera anew, so values are read from the device rather than
            // through the form's objects.
            return new PropAccess(CamDevice.Enumerate()[index].Bind());
        }

        public static int Value(int camera, string name)
        {
            int v, fl;
            foreach (PropDef d in PropDef.All)
                if (d.Name == name) { Assert.Equal(0, Camera(camera).Get(d, out v, out fl)); return v; }
            throw new ArgumentException(name);
        }
    }
}
