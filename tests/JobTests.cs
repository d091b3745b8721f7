/*
 * Drives the program end to end through its main window, one test per job. Each test makes a fresh
 * settings folder with Ui.NewConfig and opens a MainForm with Ui.Open. It then acts on buttons
 * found by their text and on private fields read through reflection. Results are checked in the
 * status label, in dialogs answered by Ui.Dialog, in files under the settings folder, and in
 * values read back from the camera through a separate PropAccess. Camera 0 is Ui.Hd and camera 1
 * is Ui.Basic, so the expected row counts (14 and 7) depend on which camera is current.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WebcamControl.Tests
{
    // One test a job of shared/JOBS.md, through the program's own window and classes.
    public class JobTests
    {
        [Fact]
        public void J1_MainWindowShowsBannerBarsPreviewRowsAndStatus()
        {
            // welcome=0 is written so that no welcome dialog opens during Open and blocks the
            // test.
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                foreach (string b in new string[] { "Visit quarodex.example", "Share", "?", "Refresh", "Save", "Load", "Delete" })
                    Assert.NotNull(Ui.Find<Button>(f, b));
                // Both enumerated cameras are listed, whichever of them is open.
                Assert.Equal(2, Ui.Get<ComboBox>(f, "deviceCombo").Items.Count);
                // The first camera has 14 rows, and the status line below must report the same
                // count.
                Assert.Equal(14, Ui.Get<System.Collections.Generic.List<PropRow>>(f, "rows").Count);
                Assert.True(Ui.Get<PreviewGraph>(f, "preview").Running);
                // StartsWith is used because the status text may go on after the format.
                Assert.StartsWith(Ui.Hd + "  -  14 adjustable settings  -  preview 1920 x 1080  MJPG", Ui.Status(f));
            }
        }

        [Fact]
        public void J2_WelcomeChoiceIsKeptAndDecidesTheNextStart()
        {
            // With welcome turned on there is no settings file, so the welcome form opens inside
            // Open. Ui.Dialog returns that form's title, because it is not a message box.
            string dir = Ui.NewConfig(true);
            MainForm f = null;
            string shown = Ui.Dialog(delegate { f = Ui.Open(null); }, delegate(Form w)
            {
                Ui.Find<CheckBox>(w, "Show this at startup").Checked = false;
                Ui.Click(w, "OK");
            });
            Assert.Equal("Welcome to QuaroDex Webcam Control", shown);
            // The unchecked box has to be written to settings.txt by the time the form closes.
            f.Close();
            Assert.Contains("welcome=0", File.ReadAllText(Path.Combine(dir, "WebcamControl", "settings.txt")));
            // Null means that no modal dialog appeared within the pump time, so the saved choice
            // suppressed the welcome form.
            Assert.Null(Ui.Dialog(delegate { Ui.Open(null).Close(); }, null));
            // The About form still opens from the "?" button even after the welcome form was
            // turned off.
            Assert.Equal("About QuaroDex Webcam Control", Ui.Dialog(delegate { Ui.Click(Ui.Open(null), "?"); }, null));
        }

        [Fact]
        public void J3_ChoosingACameraOpensItAndIsRememberedOrPickedByName()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                ComboBox devices = Ui.Get<ComboBox>(f, "deviceCombo");
                // Selecting index 1 opens the basic camera, which rebuilds the rows down to 7.
                devices.SelectedIndex = 1;
                Assert.Equal(7, Ui.Get<System.Collections.Generic.List<PropRow>>(f, "rows").Count);
                // Refresh enumerates the cameras again but must keep the camera that is current
                // selected.
                Ui.Click(f, "Refresh");
                Assert.Equal(2, devices.Items.Count);
                Assert.Equal(Ui.Basic, devices.Text);
                f.Close();
            }
            // A null device makes the form reopen the camera that was current when it last closed.
            using (MainForm f = Ui.Open(null))
                Assert.Equal(Ui.Basic, Ui.Get<CamDevice>(f, "current").Name);
            // The lowercase name still picks Ui.Hd, so matching by name ignores case.
            using (MainForm f = Ui.Open("quarodex stand-in hd camera"))
                Assert.Equal(Ui.Hd, Ui.Get<CamDevice>(f, "current").Name);
        }

        [Fact]
        public void J4_RowsSetTheCameraAndShowOutsideChanges()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                PropRow brightness = Ui.Row(f, "Brightness"), wb = Ui.Row(f, "White balance");
                // The new value goes straight to the camera, and the status names it; Ui.Value
                // reads it back through a fresh binding.
                brightness.Num.Value = 10;
                Assert.Equal("Brightness = 10", Ui.Status(f));
                Assert.Equal(10, Ui.Value(0, "Brightness"));
                Assert.False(brightness.Auto.Enabled);
                wb.Auto.Checked = false;
                // Turning auto off writes the manual value 4600 and enables the slider.
                Assert.Equal("White balance = 4600", Ui.Status(f));
                Assert.True(wb.Slider.Enabled);
                // A value of 1000 is outside Brightness's range, so the driver's HRESULT appears
                // in the status line through Native.HrText.
                f.SetProp(brightness, 1000, 2);
                Assert.StartsWith("Brightness: the driver rejected the value (0x80070057", Ui.Status(f));
                // A write made from outside the window must show in the row within 1.3 seconds of
                // pumped messages.
                Assert.Equal(0, Ui.Camera(0).Set(brightness.Def, -20, 2));
                Ui.Pump(1300);
                Assert.Equal(-20, (int)brightness.Num.Value);
                // The row's own Default button sits beside its numeric box, so it is searched for
                // under that box's parent.
                Ui.Click(brightness.Num.Parent, "Default");
                Assert.Equal(0, Ui.Value(0, "Brightness"));
            }
        }

        [Fact]
        public void J5_ResetAllPutsEveryRowBackToItsDefault()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                // Two rows are changed, one of them also switched from auto to manual, before
                // everything is reset.
                Ui.Row(f, "Contrast").Num.Value = 80;
                Ui.Row(f, "Focus").Auto.Checked = false;
                Ui.Row(f, "Focus").Num.Value = 100;
                Ui.Click(f, "Reset all to defaults");
                // After the reset, Contrast is back at 50 and Focus is back on auto.
                Assert.Equal("All settings reset to driver defaults", Ui.Status(f));
                Assert.Equal(50, Ui.Value(0, "Contrast"));
                Assert.True(Ui.Row(f, "Focus").Auto.Checked);
            }
        }

        [Fact]
        public void J6_PreviewRunsTurnsOffAndRetriesAfterAFailure()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                CheckBox live = Ui.Get<CheckBox>(f, "previewCheck");
                Label msg = Ui.Get<Label>(f, "previewMsg");
                // The message label stays hidden while the preview runs.
                Assert.False(msg.Visible);
                live.Checked = false;
                Assert.Equal("Preview off", msg.Text);
                Assert.True(msg.Visible);
                // another app holds the camera
                using (Panel other = new Panel())
                using (PreviewGraph busy = new PreviewGraph(CamDevice.Enumerate()[0].Bind(), other))
                {
                    // A second graph on the same camera holds the device, so turning the preview
                    // back on must fail and show a message.
                    busy.Open();
                    busy.Start();
                    live.Checked = true;
                    Assert.StartsWith("Preview unavailable", msg.Text);
                }
                // OnClick is protected, so it is invoked by reflection. By now the other graph has
                // been disposed, so the retry succeeds and hides the label.
                Ui.Call(msg, "OnClick", EventArgs.Empty);
                Assert.False(msg.Visible);
                Assert.True(Ui.Get<PreviewGraph>(f, "preview").Running);
            }
        }

        [Fact]
        public void J7_FormatListAndChoiceRestartThePreview()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                ComboBox formats = Ui.Get<ComboBox>(f, "formatCombo");
                // Camera 0 offers four formats, in the order checked in RuleTests.
                Assert.Equal(4, formats.Items.Count);
                // Choosing index 2 (640 x 480 YUY2) restarts the preview at that width and keeps
                // the selection.
                formats.SelectedIndex = 2;
                Assert.EndsWith("preview 640 x 480  YUY2  30 fps", Ui.Status(f));
                Assert.Equal(640, Ui.Get<PreviewGraph>(f, "preview").VideoW);
                Assert.Equal(2, formats.SelectedIndex);
            }
        }

        [Fact]
        public void J8_DriverDialogOpensOrSaysThereIsNone()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                // Camera 0 has a driver property page, and its id appears in the dialog text.
                Assert.Contains("{71f96464-78f3-11d0-a18c-00a0c9118956}", Ui.Dialog(delegate { Ui.Click(f, "Driver dialog..."); }, null));
                Ui.Get<ComboBox>(f, "deviceCombo").SelectedIndex = 1;
                Assert.Equal("This camera driver does not provide its own settings dialog.",
                    Ui.Dialog(delegate { Ui.Click(f, "Driver dialog..."); }, null));
            }
        }

        [Fact]
        public void J9_ProfilesSaveLoadAndDelete()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                ComboBox profiles = Ui.Get<ComboBox>(f, "profileCombo");
                // Saving with an empty profile name is refused with a message box.
                Assert.Equal("Type a profile name first.", Ui.Dialog(delegate { Ui.Click(f, "Save"); }, null));
                Ui.Row(f, "Gain").Num.Value = 20;
                profiles.Text = "Evening";
                Ui.Click(f, "Save");
                Assert.Equal("Evening", profiles.Items[0]);
                // Gain is changed after saving, so that loading can be seen to restore 20.
                Ui.Row(f, "Gain").Num.Value = 30;
                Ui.Click(f, "Load");
                // Loading applies all 14 settings of camera 0.
                Assert.Equal("Loaded profile \"Evening\": 14 settings applied", Ui.Status(f));
                Assert.Equal(20, (int)Ui.Row(f, "Gain").Num.Value);
                // A name that was never saved cannot be loaded.
                profiles.Text = "Nope";
                Assert.Equal("Pick a saved profile first.", Ui.Dialog(delegate { Ui.Click(f, "Load"); }, null));
                profiles.Text = "Evening";
                // Delete asks for confirmation, which is answered with Yes; both the list entry
                // and the file must go.
                Ui.Dialog(delegate { Ui.Click(f, "Delete"); }, delegate(Form d) { Ui.Click(d, "Yes"); });
                Assert.Empty(profiles.Items);
                Assert.False(File.Exists(Profiles.FilePath(Ui.Hd, "Evening")));
            }
        }

        [Fact]
        public void J10_ApplyGivesEachCameraWithTheProfileItsValues()
        {
            Ui.NewConfig(false);
            PropAccess hd = Ui.Camera(0);
            // PropDef.All[1] is Contrast, the row that Ui.Value reads by name below.
            Assert.Equal(0, hd.Set(PropDef.All[1], 77, 2));
            Profiles.Save(Ui.Hd, "Boot", hd);
            Assert.Equal(0, hd.Set(PropDef.All[1], 5, 2));
            // Ui.Basic has no profile named "Boot", so ApplyProfile returns 1 and leaves Contrast
            // at 5.
            Assert.Equal(1, Program.ApplyProfile("Boot", Ui.Basic));
            Assert.Equal(5, Ui.Value(0, "Contrast"));
            // With no camera named, the profile is applied to each camera that has it, and the
            // call returns 0.
            Assert.Equal(0, Program.ApplyProfile("Boot", null));
            Assert.Equal(77, Ui.Value(0, "Contrast"));
            // A profile name that no camera has gives 1.
            Assert.Equal(1, Program.ApplyProfile("Missing", null));
        }

        [Fact]
        public void J11_ScreenshotModeSavesTwoPicturesAndAReportThenCloses()
        {
            string dir = Ui.NewConfig(true);
            string png = Path.Combine(dir, "out.png");
            // Given a picture path, the form captures itself and a "-welcome" picture, writes a
            // .txt report and closes within the 15 seconds waited here.
            MainForm f = new MainForm(png, Ui.Basic);
            f.Show();
            DateTime end = DateTime.Now.AddSeconds(15);
            while (f.Visible && DateTime.Now < end) Ui.Pump(100);
            Assert.False(f.Visible);
            Assert.True(new FileInfo(png).Length > 0);
            Assert.True(new FileInfo(Path.Combine(dir, "out-welcome.png")).Length > 0);
            string report = File.ReadAllText(png + ".txt");
            Assert.Contains("device=" + Ui.Basic, report);
            Assert.Contains("rows=7", report);
            Assert.Contains("previewRunning=True", report);
        }

        [Fact]
        public void J12_SettingsAreKeptAcrossStarts()
        {
            string dir = Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                // The size and the preview switch are saved when the form closes.
                f.Size = new System.Drawing.Size(1100, 700);
                Ui.Get<CheckBox>(f, "previewCheck").Checked = false;
                f.Close();
            }
            using (MainForm f = Ui.Open(null))
            {
                Assert.Equal(new System.Drawing.Size(1100, 700), f.Size);
                Assert.False(Ui.Get<CheckBox>(f, "previewCheck").Checked);
            }
            // A hand-written size of 500,400 does not come back; the form opens at 1200 x 780
            // instead.
            File.WriteAllText(Path.Combine(dir, "WebcamControl", "settings.txt"), "welcome=0\nsize=500,400\n");
            using (MainForm f = Ui.Open(null))
                Assert.Equal(new System.Drawing.Size(1200, 780), f.Size);
        }

        [Fact]
        public void J13_ShareCopiesTheTextAndVisitShowsTheAddress()
        {
            Ui.NewConfig(false);
            using (MainForm f = Ui.Open(null))
            {
                // Share puts text with the site address on the clipboard and says so in a dialog.
                // Visit shows the full address with its query string in a dialog.
                Assert.Contains("clipboard", Ui.Dialog(delegate { Ui.Click(f, "Share"); }, null));
                Assert.Contains("https://quarodex.example", Clipboard.GetText());
                Assert.Contains("https://quarodex.example/?utm_source=webcamcontrol&utm_content=header",
                    Ui.Dialog(delegate { Ui.Click(f, "Visit quarodex.example"); }, null));
            }
        }
    }
}
