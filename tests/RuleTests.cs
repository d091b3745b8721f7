/*
 * Checks the lower-level rules that the job tests rest on. These are how a row snaps a value to
 * its step, the order and contents of the format list, how the preview is fitted into its host,
 * how profile lines are counted when they are applied, and how PropAccess routes a property to a
 * camera interface by its kind. Each test builds its objects directly, without a main window,
 * after giving itself a fresh settings folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WebcamControl.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// With step 5: 12 goes to 10, 13 goes to 15, and 248 would round to 250. Because 250 is
        /// past the maximum of 249, the result goes back one step to 245.
        /// </summary>
        [Theory]
        [InlineData(-5, 250, 0)]      // below the range
        [InlineData(300, 250, 250)]   // above the range
        [InlineData(12, 250, 10)]     // rounds to the nearest step
        [InlineData(13, 250, 15)]
        [InlineData(248, 249, 245)]   // the nearest step past the top goes back one step
        public void SnapClampsAndRoundsToTheStep(int value, int max, int snapped)
        {
            // A null form is passed, and Min, Max and Step are set by hand so that only Snap is
            // tested.
            PropRow r = new PropRow(null, PropDef.All[16]);
            r.Min = 0; r.Max = max; r.Step = 5;
            Assert.Equal(snapped, r.Snap(value));
        }

        [Fact]
        public void FormatListHasEachFormatOnceLargestFirstWithSizeTypeAndRate()
        {
            Ui.NewConfig(false);
            using (Panel host = new Panel())
            using (PreviewGraph g = new PreviewGraph(CamDevice.Enumerate()[0].Bind(), host))
            {
                g.Open();
                List<string> names = g.Formats.ConvertAll(delegate(FormatInfo f) { return f.ToString(); });
                Assert.Equal(new string[] { "1920 x 1080  MJPG  30 fps", "1280 x 720  MJPG  30 fps",
                    "640 x 480  YUY2  30 fps", "320 x 240  YUY2  15 fps" }, names);   // the last one is a VIDEOINFOHEADER2
                // SelectFormat takes the capability Index, not the position in the sorted list.
                Assert.True(g.SelectFormat(g.Formats[3].Index));
                Assert.Equal("320 x 240  YUY2  15 fps", g.CurrentFormat().ToString());
            }
        }

        [Fact]
        public void FitLetterboxesAndPillarboxesTheVideo()
        {
            Ui.NewConfig(false);
            using (Form form = new Form())
            using (Panel host = new Panel())
            using (PreviewGraph g = new PreviewGraph(CamDevice.Enumerate()[1].Bind(), host))
            {
                form.Controls.Add(host);
                host.Size = new System.Drawing.Size(400, 400);
                g.Open();
                g.Start();
                // Camera 1's video is 4:3. In a 400 x 400 host it is 400 wide and 300 high, with
                // (400 - 300) / 2 = 50 above and below.
                Assert.Equal(new System.Drawing.Rectangle(0, 50, 400, 300), host.Controls[0].Bounds);
                host.Size = new System.Drawing.Size(800, 300);
                g.Fit();
                // In an 800 x 300 host the height limits it to 400 x 300, centred at x = (800 -
                // 400) / 2 = 200.
                Assert.Equal(new System.Drawing.Rectangle(200, 0, 400, 300), host.Controls[0].Bounds);
            }
        }

        [Fact]
        public void ProfilesCountRejectedValuesIgnoreUnknownLinesAndStayWithTheirCamera()
        {
            Ui.NewConfig(false);
            PropAccess basic = Ui.Camera(1);
            Profiles.Save(Ui.Basic, "Night", basic);
            // Brightness=999 is out of range, and the basic camera has no Zoom. The unknown name
            // and the line without "=" are skipped without being counted.
            File.AppendAllText(Profiles.FilePath(Ui.Basic, "Night"), "Brightness=999,2\nZoom=200,2\nNo such=1,2\ngarbage\n");
            int rejected;
            // The 7 settings saved from the camera are applied, while the two bad lines are
            // counted as rejected.
            Assert.Equal(7, Profiles.Apply(Ui.Basic, "Night", basic, out rejected));
            Assert.Equal(2, rejected);   // out of range, and a property this camera lacks
            Assert.Equal(new string[] { "Night" }, Profiles.List(Ui.Basic));
            Assert.Empty(Profiles.List(Ui.Hd));
        }

        /// <summary>
        /// A filter that implements no control interface, for the failure path of Set.
        /// </summary>
        private class NoControls : IBaseFilter { }

        [Fact]
        public void PropAccessRoutesByKindAndPassesFailuresOn()
        {
            Ui.NewConfig(false);
            int v, fl;
            // Saturation and Zoom share id 3 but differ in kind, and they read 64 and 100. This
            // shows that the kind picks the interface.
            Assert.Equal(0, Ui.Camera(0).Get(PropDef.All[3], out v, out fl));    // Saturation, VideoProcAmp id 3
            Assert.Equal(64, v);
            Assert.Equal(0, Ui.Camera(0).Get(PropDef.All[13], out v, out fl));   // Zoom, CameraControl id 3
            Assert.Equal(100, v);
            // Camera 1 has no Zoom, and the driver's HRESULT is returned unchanged.
            Assert.Equal(unchecked((int)0x80070490), Ui.Camera(1).Get(PropDef.All[13], out v, out fl));
            Assert.Equal(unchecked((int)0x80004002), new PropAccess(new NoControls()).Set(PropDef.All[0], 1, 2));
        }
    }
}
