/*
 * Holds the shared colours and outward actions of the branding: opening the site with a query that
 * records where the click came from, copying a share text to the clipboard, and a docked panel
 * that paints a title and subtitle. BrandBanner reads Brand.Dark and Brand.Orange, so changing
 * those recolours every banner built from it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WebcamControl
{
    // QuaroDex colours, site link and share text.
    internal static class Brand
    {
        public static readonly Color Orange = Color.FromArgb(255, 140, 26);
        public static readonly Color Teal = Color.FromArgb(0, 150, 150);
        public static readonly Color Dark = Color.FromArgb(22, 32, 46);
        public const string Site = "https://quarodex.example";

        // Opens the site, telling it where the link was clicked from.
        public static void OpenSite(string from)
        {
            // The click source is escaped with Uri.EscapeDataString, so spaces or ampersands
            // cannot break the query; e.g. "about box" becomes about%20box.
            string url = Site + "/?utm_source=webcamcontrol&utm_content=" + Uri.EscapeDataString(from);
            // Any exception from starting the browser is caught, and the full address is shown so
            // it can be typed in by hand.
            try { Process.Start(url); }
            catch
            {
                MessageBox.Show("No web browser could be opened. The address is:\n\n" + url, "QuaroDex Webcam Control");
            }
        }

        public static void CopyShareText(IWin32Window owner)
        {
            Clipboard.SetText("QuaroDex Webcam Control: free brightness, exposure and focus control for any webcam, "
                + "with profiles per camera. " + Site);
            MessageBox.Show(owner, "A short share text with the link is now on the clipboard. Paste it anywhere. Thank you!",
                "Share QuaroDex Webcam Control");
        }
    }

    // Dark banner docked at the top, painting a title and a subtitle.
    internal class BrandBanner : Panel
    {
        private string title, subtitle;

        public BrandBanner(string title, string subtitle, int height)
        {
            this.title = title;
            this.subtitle = subtitle;
            Dock = DockStyle.Top;
            Height = height;
            BackColor = Brand.Dark;
            // Double buffering keeps the text drawn in OnPaint from flickering when the panel is
            // redrawn or resized.
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Fonts and brush are created and disposed on each paint; the subtitle sits 24 pixels
            // above the bottom edge, so it follows the height given to the constructor.
            using (Font big = new Font("Segoe UI", 15f, FontStyle.Bold))
            using (Font small = new Font("Segoe UI", 8.5f))
            using (Brush orange = new SolidBrush(Brand.Orange))
            {
                e.Graphics.DrawString(title, big, orange, 14, 6);
                e.Graphics.DrawString(subtitle, small, Brushes.Gainsboro, 16, Height - 24);
            }
        }
    }
}
