/*
 * Builds a fixed-size dialog in code: a help text, a startup checkbox and an OK button under a
 * branded banner. ShowAgain exposes the checkbox for the caller to read once the dialog closes,
 * and Quiet, set before showing, lets the dialog appear without taking the focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebcamControl
{
    // Welcome dialog at first start; the "?" button shows it again as About.
    internal class WelcomeForm : Form
    {
        private CheckBox showAgainCheck;

        public bool Quiet;      // show without taking the focus (screenshot mode)

        /// <summary>
        /// Starts true because the checkbox is created checked.
        /// </summary>
        public bool ShowAgain { get { return showAgainCheck.Checked; } }

        public WelcomeForm()
        {
            Text = "Welcome to QuaroDex Webcam Control";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 330);

            Label text = new Label();
            text.Text = "Adjust every webcam on this PC: brightness, contrast, white balance, exposure, focus, zoom and more.\n\n"
                + "- Pick a camera at the top; its settings appear on the right and take effect at once.\n"
                + "- Tick Auto where the camera can adjust a setting by itself.\n"
                + "- Save your settings as a named profile per camera, and load it again any time.\n"
                + "- Run  RenriDor.exe --apply \"profile name\"  at startup to re-apply a profile on every boot.\n\n"
                + "Free for everyone, sponsored by QuaroDex Enterprises Ltd.";
            // Controls sit at fixed pixel positions; the text starts at 80 to clear the 64-pixel
            // banner docked over the top.
            text.Location = new Point(16, 80);
            text.Size = new Size(488, 180);

            showAgainCheck = new CheckBox();
            showAgainCheck.Text = "Show this at startup";
            showAgainCheck.Checked = true;
            showAgainCheck.AutoSize = true;
            showAgainCheck.Location = new Point(16, 290);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(420, 286);
            // AcceptButton makes Enter press OK, and the button's DialogResult closes a modal
            // ShowDialog with OK.
            AcceptButton = ok;

            Controls.Add(text);
            Controls.Add(showAgainCheck);
            Controls.Add(ok);
            Controls.Add(new BrandBanner("QuaroDex Webcam Control", "The Spark Behind What's Next", 64));
        }

        /// <summary>
        /// Windows Forms reads this when the window is first shown, so Quiet must be set before
        /// Show or ShowDialog to have any effect.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return Quiet; }
        }
    }
}
