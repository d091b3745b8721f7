/*
 * Builds a window for tuning a capture device: it lists the devices, binds the chosen one as a
 * DirectShow filter, runs a live preview and shows one row for each property the driver reports
 * with a usable range. Opening a device runs RefreshDevices, then OpenDevice, then BuildRows,
 * RebuildPreview and RefreshProfileList in turn, and CloseDevice tears down the preview, the COM
 * filter, the rows and the combo contents before every reopen. The shared loadingCombo flag keeps
 * combo event handlers from firing while code refills them. A one-second timer re-reads values so
 * changes made elsewhere show up, and a second timer merges bursts of device-change messages into
 * one non-forced refresh. In screenshot mode the window stays at the bottom of the z-order, then
 * captures itself and a welcome dialog, writes a text report and closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WebcamControl
{
    // Main window: device picker, live preview and the full slider panel.
    internal class MainForm : Form
    {
        /// <summary>
        /// The Win32 handle value 1 means "bottom of the z-order" to SetWindowPos; it is used only
        /// in screenshot mode.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        /// <summary>
        /// Combined, these flags make SetWindowPos change only the z-order: position and size stay,
        /// and the window is not activated.
        /// </summary>
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// WndProc reacts only when WM_DEVICECHANGE arrives with DBT_DEVNODES_CHANGED as its
        /// wParam; it ignores every other device-change subtype.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        /// <summary>
        /// SetProp tests this bit of the flags value only to decide whether the status text ends in
        /// "(auto)".
        /// </summary>
        private const int AUTO_FLAG = 1;

        /// <summary>
        /// profileCombo is editable, so its Text serves as the profile name for Save, Load and
        /// Delete as well as showing saved names.
        /// </summary>
        private ComboBox deviceCombo, formatCombo, profileCombo;
        private CheckBox previewCheck;
        private Panel previewPanel;
        private Label previewMsg;
        private Panel rightPanel;
        private TableLayoutPanel stack;        // property rows
        private ToolTip tips = new ToolTip();
        private ToolStripStatusLabel statusLabel;
        private Timer pollTimer;               // reflect external changes + recover preview
        private Timer deviceChangeTimer;       // debounce WM_DEVICECHANGE bursts

        private List<CamDevice> devices = new List<CamDevice>();
        /// <summary>
        /// OpenDevice sets current, filter and access together, and CloseDevice clears them
        /// together; the handlers test filter or access to tell whether a device is open.
        /// </summary>
        private CamDevice current;
        private IBaseFilter filter;
        private PropAccess access;
        private PreviewGraph preview;
        /// <summary>
        /// Holds one entry per property that passed the range and read checks in BuildRows;
        /// polling, reset, profile loading and the driver dialog all iterate this list.
        /// </summary>
        private List<PropRow> rows = new List<PropRow>();
        /// <summary>
        /// At -1, FillFormatCombo selects the entry matching the format the preview is already
        /// using; OpenDevice sets it back to -1 because format indexes belong to one device.
        /// </summary>
        private int selectedCapsIndex = -1;    // user's preview-format choice (survives a rebuild)
        /// <summary>
        /// While this is true, the device and format SelectedIndexChanged handlers ignore the
        /// change, so code that refills the combos does not reopen the device or rebuild the
        /// preview.
        /// </summary>
        private bool loadingCombo;
        private string screenshotPath;         // non-null in --screenshot mode
        /// <summary>
        /// lastDevice is the Key of the last device opened and is saved as "device="; preferredName
        /// is matched once by display name in the first refresh and then cleared.
        /// </summary>
        private string lastDevice, preferredName;
        private bool showWelcome = true;
        /// <summary>
        /// Written into the screenshot report as lastPreviewError.
        /// </summary>
        private string lastPreviewError;       // remembered until successfully restarted

        public MainForm(string screenshot, string deviceName)
        {
            screenshotPath = screenshot;
            preferredName = deviceName;
            Text = "QuaroDex Webcam Control  -  free from QuaroDex Enterprises Ltd.";
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 780);
            MinimumSize = new Size(980, 620);
            // In screenshot mode the window also stays out of the taskbar.
            if (!string.IsNullOrEmpty(screenshotPath)) ShowInTaskbar = false;
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildUi();
            // Settings are loaded before the first device refresh, so the saved device key and the
            // preview checkbox state are in place when a device opens.
            Load += delegate { LoadSettings(); RefreshDevices(true); };
            // Settings are saved before CloseDevice, while the preview checkbox and window size
            // still hold the values being written.
            FormClosing += delegate { SaveSettings(); CloseDevice(); };
            Shown += delegate
            {
                if (string.IsNullOrEmpty(screenshotPath))
                {
                    // In normal mode the welcome dialog appears only while showWelcome is true,
                    // and its ShowAgain answer decides whether it appears next time.
                    if (showWelcome)
                    {
                        using (WelcomeForm w = new WelcomeForm())
                        {
                            w.ShowDialog(this);
                            showWelcome = w.ShowAgain;
                        }
                    }
                    return;
                }
                // In screenshot mode the window drops to the bottom of the z-order without
                // activating. The one-shot timer then waits 7000 ms, giving the device and preview
                // time to come up before the capture.
                Native.SetWindowPos(this.Handle, HWND_BOTTOM, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                Timer snap = new Timer();
                snap.Interval = 7000;
                snap.Tick += delegate
                {
                    // The timer is stopped before capturing, so the capture and Close run only
                    // once.
                    snap.Stop();
                    TakeScreenshot();
                    // Closing raises FormClosing, so settings are saved and the device released in
                    // screenshot mode too.
                    Close();
                };
                snap.Start();
            };
        }

        /// <summary>
        /// Creates every control and both timers; the constructor calls it once, before the Load
        /// handler opens any device.
        /// </summary>
        private void BuildUi()
        {
            // ---- top bar: device + format + preview options -------------
            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top; top.AutoSize = true; top.WrapContents = true;
            top.Padding = new Padding(6, 6, 6, 0);

            // A second auto-sized row under the first holds the profile controls and the hint.
            FlowLayoutPanel top2 = new FlowLayoutPanel();
            top2.Dock = DockStyle.Top; top2.AutoSize = true; top2.WrapContents = true;
            top2.Padding = new Padding(6, 0, 6, 4);

            top.Controls.Add(MakeLabel("Camera:"));
            deviceCombo = new ComboBox();
            deviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            deviceCombo.Width = 280;
            deviceCombo.Margin = new Padding(0, 4, 10, 4);
            deviceCombo.SelectedIndexChanged += delegate
            {
                // Only a user selection opens a device; RefreshDevices sets SelectedIndex with
                // loadingCombo raised and then opens the device itself.
                if (!loadingCombo) OpenDevice(deviceCombo.SelectedItem as CamDevice);
            };
            top.Controls.Add(deviceCombo);

            top.Controls.Add(MakeButton("Refresh", delegate { RefreshDevices(true); }));

            top.Controls.Add(MakeLabel("Preview format:"));
            formatCombo = new ComboBox();
            formatCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            formatCombo.Width = 230;
            formatCombo.Margin = new Padding(0, 4, 10, 4);
            formatCombo.SelectedIndexChanged += delegate
            {
                if (loadingCombo) return;
                // The FormatInfo.Index of the choice is stored so it survives the rebuild, because
                // FillFormatCombo refills the list from the new graph; an empty selection returns
                // to -1.
                FormatInfo f = formatCombo.SelectedItem as FormatInfo;
                selectedCapsIndex = f == null ? -1 : f.Index;
                RebuildPreview();
            };
            tips.SetToolTip(formatCombo, "Resolution / frame rate used for the preview in this window. "
                + "Other apps choose their own format.");
            top.Controls.Add(formatCombo);

            previewCheck = new CheckBox();
            previewCheck.Text = "Live preview";
            previewCheck.Checked = true;
            previewCheck.AutoSize = true;
            previewCheck.Margin = new Padding(0, 7, 10, 4);
            // Each toggle rebuilds the graph. When preview is off, RebuildPreview still opens the
            // graph and fills the format list before it stops.
            previewCheck.CheckedChanged += delegate { RebuildPreview(); };
            top.Controls.Add(previewCheck);

            Button driverBtn = MakeButton("Driver dialog...", delegate { ShowDriverDialog(); });
            tips.SetToolTip(driverBtn, "Open the camera driver's own property pages (vendor-specific settings)");
            top.Controls.Add(driverBtn);

            top.Controls.Add(MakeButton("Reset all to defaults", delegate { ResetAll(); }));

            // ---- second bar: profiles -----------------------------------
            top2.Controls.Add(MakeLabel("Profile:"));
            profileCombo = new ComboBox();
            // DropDown style, unlike the other two combos, lets the user type a new profile name.
            profileCombo.DropDownStyle = ComboBoxStyle.DropDown;
            profileCombo.Width = 220;
            profileCombo.Margin = new Padding(0, 4, 6, 4);
            tips.SetToolTip(profileCombo, "Type a name and click Save, or pick a saved profile and click Load");
            top2.Controls.Add(profileCombo);
            top2.Controls.Add(MakeButton("Save", delegate { SaveProfile(); }));
            top2.Controls.Add(MakeButton("Load", delegate { LoadProfile(); }));
            top2.Controls.Add(MakeButton("Delete", delegate { DeleteProfile(); }));
            Label hint = MakeLabel("Tip: run  RenriDor.exe --apply \"profile name\"  from a Startup shortcut to re-apply a profile on every boot.");
            hint.ForeColor = SystemColors.GrayText;
            hint.Margin = new Padding(12, 8, 0, 4);
            top2.Controls.Add(hint);

            // ---- brand banner -------------------------------------------
            BrandBanner banner = new BrandBanner("QuaroDex Webcam Control",
                "Free for everyone  -  sponsored by QuaroDex Enterprises Ltd.  -  The Spark Behind What's Next", 64);
            Button visitBtn = new Button();
            visitBtn.Text = "Visit quarodex.example";
            visitBtn.FlatStyle = FlatStyle.Flat; visitBtn.FlatAppearance.BorderSize = 0;
            visitBtn.BackColor = Brand.Orange; visitBtn.ForeColor = Brand.Dark;
            visitBtn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            visitBtn.Cursor = Cursors.Hand; visitBtn.Size = new Size(210, 32);
            visitBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The three banner buttons sit at fixed offsets from the banner's right edge, and the
            // Resize handler below re-applies the same offsets; with a 1200-px banner they sit at
            // x = 860, 1078 and 1156.
            visitBtn.Location = new Point(banner.Width - 340, 14);
            visitBtn.Click += delegate { Brand.OpenSite("header"); };
            Button shareBtn = new Button();
            shareBtn.Text = "Share";
            shareBtn.FlatStyle = FlatStyle.Flat; shareBtn.FlatAppearance.BorderSize = 0;
            shareBtn.BackColor = Brand.Teal; shareBtn.ForeColor = Color.White;
            shareBtn.Font = visitBtn.Font;
            shareBtn.Cursor = Cursors.Hand; shareBtn.Size = new Size(70, 32);
            shareBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            shareBtn.Location = new Point(banner.Width - 122, 14);
            shareBtn.Click += delegate { Brand.CopyShareText(this); };
            Button aboutBtn = new Button();
            aboutBtn.Text = "?";
            aboutBtn.FlatStyle = FlatStyle.Flat; aboutBtn.FlatAppearance.BorderSize = 0;
            aboutBtn.BackColor = Color.FromArgb(40, 56, 76);
            aboutBtn.ForeColor = Color.White;
            aboutBtn.Font = visitBtn.Font;
            aboutBtn.Cursor = Cursors.Hand;
            aboutBtn.Size = new Size(32, 32);
            aboutBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            aboutBtn.Location = new Point(banner.Width - 44, 14);
            tips.SetToolTip(aboutBtn, "About QuaroDex Webcam Control");
            // The About button reuses the welcome dialog, so its ShowAgain answer also updates the
            // saved welcome flag.
            aboutBtn.Click += delegate { using (WelcomeForm w = new WelcomeForm()) { w.Text = "About QuaroDex Webcam Control"; w.ShowDialog(this); showWelcome = w.ShowAgain; } };
            banner.Controls.Add(visitBtn);
            banner.Controls.Add(shareBtn);
            banner.Controls.Add(aboutBtn);
            banner.Resize += delegate { visitBtn.Left = banner.Width - 340; shareBtn.Left = banner.Width - 122; aboutBtn.Left = banner.Width - 44; };

            // ---- status bar ---------------------------------------------
            StatusStrip status = new StatusStrip();
            statusLabel = new ToolStripStatusLabel("Ready");
            // Spring lets the status text take all spare width, which pushes the link label to the
            // right end of the strip.
            statusLabel.Spring = true;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            status.Items.Add(statusLabel);
            ToolStripStatusLabel link = new ToolStripStatusLabel("QuaroDex Webcam Control v1.0  -  quarodex.example");
            link.IsLink = true; link.LinkColor = Brand.Teal; link.ActiveLinkColor = Brand.Orange; link.VisitedLinkColor = Brand.Teal;
            link.Click += delegate { Brand.OpenSite("statusbar"); };
            status.Items.Add(link);

            // ---- main area: preview + scrollable slider panel -----------
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            split.SplitterWidth = 6;

            previewPanel = new Panel();
            previewPanel.Dock = DockStyle.Fill;
            previewPanel.BackColor = Color.Black;
            previewMsg = new Label();
            previewMsg.Dock = DockStyle.Fill;
            previewMsg.TextAlign = ContentAlignment.MiddleCenter;
            previewMsg.ForeColor = Color.Gainsboro;
            previewMsg.Text = "No camera selected";
            previewMsg.BackColor = Color.Black;
            previewMsg.Cursor = Cursors.Hand;
            // Clicking the message label retries the preview only when a device is bound and
            // preview is enabled; the failure text in RebuildPreview points here.
            previewMsg.Click += delegate { if (filter != null && previewCheck.Checked) RebuildPreview(); };
            previewPanel.Controls.Add(previewMsg);
            // The running graph is refitted to the panel on every resize.
            previewPanel.Resize += delegate { if (preview != null) preview.Fit(); };
            split.Panel1.Controls.Add(previewPanel);

            rightPanel = new Panel();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.AutoScroll = true;
            rightPanel.Padding = new Padding(4);
            // The stack grows and shrinks with its two group boxes, and rightPanel's AutoScroll
            // adds a scrollbar when they are taller than the visible area.
            stack = new TableLayoutPanel();
            stack.Dock = DockStyle.Top;
            stack.AutoSize = true;
            stack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            stack.ColumnCount = 1;
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rightPanel.Controls.Add(stack);
            split.Panel2.Controls.Add(rightPanel);

            // Docking is applied from the back of the z-order forward, so status, banner, top and
            // top2 claim their edges first; BringToFront moves split to the front, so it is docked
            // last and fills the remaining area.
            Controls.Add(split);
            Controls.Add(top2);
            Controls.Add(top);
            Controls.Add(banner);
            Controls.Add(status);
            split.BringToFront();

            Shown += delegate
            {
                try
                {
                    // These values are set once the window is shown, when ClientSize is final. The
                    // SplitContainer throws if the minimums or the distance do not fit the current
                    // width, and the catch keeps the defaults then; a 1184-px client gives a
                    // distance of 497.
                    split.Panel1MinSize = 240;
                    split.Panel2MinSize = 520;
                    split.SplitterDistance = (int)(ClientSize.Width * 0.42);
                }
                catch { }
            };

            // Polling runs for the whole life of the form; PollValues itself returns at once while
            // no device is open.
            pollTimer = new Timer();
            pollTimer.Interval = 1000;
            pollTimer.Tick += delegate { PollValues(); };
            pollTimer.Start();

            // Only WndProc starts this timer, and every message restarts it, so the refresh runs
            // once, 1.5 s after the last message of a burst.
            deviceChangeTimer = new Timer();
            deviceChangeTimer.Interval = 1500;   // debounce window
            deviceChangeTimer.Tick += delegate { deviceChangeTimer.Stop(); RefreshDevices(false); };
        }

        private Label MakeLabel(string text)
        {
            // The top margin of 8 lines label text up with the combos and buttons, whose top
            // margin is 4.
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 8, 6, 4) };
        }

        private Button MakeButton(string text, EventHandler onClick)
        {
            // Every button is sized to its text and placed in a flow panel, so no explicit width
            // is set.
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 4, 8, 4);
            b.Click += onClick;
            return b;
        }

        private void SetStatus(string s)
        {
            statusLabel.Text = s;
        }

        // In screenshot mode the window must not take the focus.
        protected override bool ShowWithoutActivation
        {
            get { return !string.IsNullOrEmpty(screenshotPath); }
        }

        protected override void WndProc(ref Message m)
        {
            // Stop followed by Start restarts the countdown rather than letting an earlier
            // message's countdown finish.
            if (m.Msg == WM_DEVICECHANGE && (int)m.WParam == DBT_DEVNODES_CHANGED)
            {
                deviceChangeTimer.Stop();
                deviceChangeTimer.Start();
            }
            // The base handler runs for every message, including the device-change ones handled
            // above.
            base.WndProc(ref m);
        }

        // ---- device handling --------------------------------------------

        private void RefreshDevices(bool force)
        {
            // The device to keep is the open one or, when none is open, the key restored from
            // settings.
            string keep = current != null ? current.Key : lastDevice;
            List<CamDevice> found;
            try
            {
                found = CamDevice.Enumerate();
            }
            catch (Exception ex)
            {
                SetStatus("Could not enumerate cameras: " + ex.Message);
                return;
            }
            // A non-forced refresh that finds the identical set of devices
            // changes nothing, so stop here instead of rebuilding the UI.
            if (!force && current != null && found.Count == devices.Count)
            {
                bool same = true;
                for (int i = 0; i < found.Count; i++)
                {
                    if (found[i].Key != devices[i].Key) { same = false; break; }
                }
                if (same) return;
            }
            // The old device is released before the list and combo are replaced.
            CloseDevice();
            devices = found;
            loadingCombo = true;
            deviceCombo.Items.Clear();
            foreach (CamDevice d in devices) deviceCombo.Items.Add(d);
            int index = -1;
            // Selection order: first a case-insensitive match on preferredName, which is used only
            // once, then the kept key, then the first device. For example, with three devices, no
            // preferred name and the kept key on the second, index is 1.
            if (preferredName != null)
            {
                for (int i = 0; i < devices.Count; i++)
                    if (string.Equals(devices[i].Name, preferredName, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
                preferredName = null;
            }
            if (index < 0)
            {
                for (int i = 0; i < devices.Count; i++)
                    if (devices[i].Key == keep) { index = i; break; }
            }
            if (index < 0 && devices.Count > 0) index = 0;
            // This is set while loadingCombo is raised, so the combo handler does not fire; the
            // single OpenDevice call below opens the device instead.
            deviceCombo.SelectedIndex = index;
            loadingCombo = false;
            if (index >= 0) OpenDevice(devices[index]);
            else
            {
                previewMsg.Text = "No cameras found";
                previewMsg.Visible = true;
                SetStatus("No cameras found. Plug one in and click Refresh.");
            }
        }

        private void CloseDevice()
        {
            // The preview graph is built on the filter, so it is disposed before the filter is
            // released. Each step checks for null, so calling this with nothing open is harmless.
            if (preview != null) { preview.Dispose(); preview = null; }
            if (filter != null)
            {
                // FinalReleaseComObject drops every runtime reference to the filter; if it throws,
                // the catch ignores the error and the field is still cleared.
                try { Marshal.FinalReleaseComObject(filter); } catch { }
                filter = null;
            }
            access = null;
            current = null;
            stack.Controls.Clear();
            rows.Clear();
            // The format and profile lists are cleared under loadingCombo so their handlers do not
            // run against a half-closed device.
            loadingCombo = true;
            formatCombo.Items.Clear();
            profileCombo.Items.Clear();
            loadingCombo = false;
        }

        private void OpenDevice(CamDevice dev)
        {
            if (dev == null) return;
            CloseDevice();
            current = dev;
            // lastDevice is updated before Bind, so a device that fails to open is still the one
            // saved in settings.
            lastDevice = dev.Key;
            try
            {
                filter = dev.Bind();
            }
            catch (Exception ex)
            {
                SetStatus("Cannot open " + dev.Name + ": " + ex.Message);
                previewMsg.Text = "Cannot open camera:\n" + ex.Message;
                previewMsg.Visible = true;
                // On failure current is cleared and access stays null, so row, profile and reset
                // actions do nothing until another device opens.
                current = null;
                return;
            }
            access = new PropAccess(filter);
            BuildRows();
            SetStatus(dev.Name + "  -  " + rows.Count + " adjustable settings");
            // The format index is reset before the preview is rebuilt, because an index chosen for
            // the previous device would mean nothing here.
            selectedCapsIndex = -1;
            RebuildPreview();
            RefreshProfileList();
        }

        /// <summary>
        /// A property gets a row only if GetRange returns 0 with Max above Min and Get then also
        /// returns 0; a driver reporting 0..0 therefore gets no row. Image and camera properties
        /// each keep their own running count, which is passed to Build.
        /// </summary>
        private void BuildRows()
        {
            // Layout is suspended while both groups fill and resumed once at the end, so the panel
            // does not re-layout after every row.
            stack.SuspendLayout();
            stack.Controls.Clear();
            stack.RowStyles.Clear();
            rows.Clear();
            GroupBox gImage = MakeGroup("Image  (Video Proc Amp)");
            GroupBox gCam = MakeGroup("Camera control");
            int nImage = 0, nCam = 0, col;
            foreach (PropDef def in PropDef.All)
            {
                PropRow row = new PropRow(this, def);
                int hr = access.GetRange(def, out row.Min, out row.Max, out row.Step, out row.Default, out row.Caps);
                if (hr != 0 || row.Max <= row.Min) continue;
                int v, fl;
                if (access.Get(def, out v, out fl) != 0) continue;
                GroupBox g = def.Kind == PropKind.VideoProcAmp ? gImage : gCam;
                // MakeGroup puts the table as the group's first control, and this cast depends on
                // that.
                TableLayoutPanel tp = (TableLayoutPanel)g.Controls[0];
                col = def.Kind != PropKind.VideoProcAmp ? nCam++ : nImage++;
                row.Build(tp, col, tips);
                row.ShowValue(v, fl);
                rows.Add(row);
            }
            // A group with no rows still shows, holding a grey note instead of an empty box.
            if (nImage == 0) AddEmptyNote(gImage, "This camera exposes no image settings.");
            if (nCam == 0) AddEmptyNote(gCam, "This camera exposes no camera-control settings (pan/tilt/zoom/exposure/focus).");
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(gImage, 0, 0);
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(gCam, 0, 1);
            stack.ResumeLayout(true);
        }

        private GroupBox MakeGroup(string title)
        {
            // The six columns are 165 px fixed, one that takes the remaining width, then 80, 95,
            // 62 and 70 px fixed.
            GroupBox g = new GroupBox();
            g.Text = title;
            g.AutoSize = true;
            g.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            g.Dock = DockStyle.Fill;
            g.Padding = new Padding(8, 4, 8, 6);
            TableLayoutPanel tp = new TableLayoutPanel();
            tp.Dock = DockStyle.Top;
            tp.AutoSize = true;
            tp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tp.ColumnCount = 6;
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165f));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62f));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
            g.Controls.Add(tp);
            return g;
        }

        private void AddEmptyNote(GroupBox g, string text)
        {
            // The note goes in row 0 and spans all six columns of the group's table.
            TableLayoutPanel tp = (TableLayoutPanel)g.Controls[0];
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.ForeColor = SystemColors.GrayText;
            l.Margin = new Padding(4, 8, 4, 8);
            tp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tp.Controls.Add(l, 0, 0);
            tp.SetColumnSpan(l, 6);
        }

        // ---- getting/setting values for the rows -------------------------

        public int GetProp(PropRow r, out int v, out int fl)
        {
            // The outputs are zeroed first, so callers read 0/0 when no device is open; -1 is
            // returned then, which callers treat like any non-zero failure code.
            v = fl = 0;
            return access != null ? access.Get(r.Def, out v, out fl) : -1;
        }

        public void SetProp(PropRow r, int v, int flags)
        {
            // With no device open this does nothing. After a write, the status shows either "Name
            // = 120 (auto)" style text or the driver's error code rendered by Native.HrText.
            if (access == null) return;
            int hr = access.Set(r.Def, v, flags);
            if (hr == 0) SetStatus(r.Def.Name + " = " + v + ((flags & AUTO_FLAG) != 0 ? " (auto)" : ""));
            else SetStatus(r.Def.Name + ": the driver rejected the value (" + Native.HrText(hr) + ")");
        }

        private void PollValues()
        {
            if (access == null) return;
            foreach (PropRow r in rows)
            {
                // Rows being dragged or whose number box has focus are skipped, so the poll does
                // not overwrite a value the user is editing; a failed read also leaves the row as
                // it was.
                if (r.Dragging || r.Num.Focused) continue;
                int v, fl;
                if (access.Get(r.Def, out v, out fl) == 0) r.ShowValue(v, fl);
            }
        }

        private void ResetAll()
        {
            if (access == null) return;
            // Each row applies its own default, which BuildRows read from GetRange.
            foreach (PropRow r in rows) r.ApplyDefault();
            SetStatus("All settings reset to driver defaults");
        }

        private void ShowDriverDialog()
        {
            if (filter == null) return;
            // The dialog needs ISpecifyPropertyPages and at least one page; a missing interface, a
            // failing call or zero pages all lead to the same message.
            ISpecifyPropertyPages sp = filter as ISpecifyPropertyPages;
            CAUUID cauuid = new CAUUID();
            if (sp == null || sp.GetPages(out cauuid) != 0 || cauuid.cElems == 0)
            {
                MessageBox.Show(this, "This camera driver does not provide its own settings dialog.",
                    "Webcam Control");
                return;
            }
            try
            {
                object unk = filter;
                // The driver dialog can take a while; don't let the slider poll
                // think values changed behind its back mid-dialog.
                pollTimer.Stop();
                // OleCreatePropertyFrame shows a modal frame with the filter as its single object
                // and the device name as caption.
                Native.OleCreatePropertyFrame(this.Handle, 0, 0, current.Name, 1, ref unk,
                    cauuid.cElems, cauuid.pElems, 0, 0, IntPtr.Zero);
            }
            finally
            {
                // GetPages allocates the page array with the COM task allocator, so it is freed
                // here; polling then restarts and every row re-reads its value, since the dialog
                // may have changed them.
                Marshal.FreeCoTaskMem(cauuid.pElems);
                pollTimer.Start();
                foreach (PropRow r in rows) r.Refresh();
            }
        }

        // ---- preview -----------------------------------------------------

        private void RebuildPreview()
        {
            // Each call disposes any existing graph and builds a new one on the preview panel.
            if (preview != null) { preview.Dispose(); preview = null; }
            if (filter == null) return;
            previewMsg.Visible = true;
            preview = new PreviewGraph(filter, previewPanel);
            try
            {
                preview.Open();
                FillFormatCombo();
                // The format list is filled before the checkbox is tested, so formats can be
                // chosen while the preview is off.
                if (!previewCheck.Checked) { previewMsg.Text = "Preview off"; return; }
                // A user-chosen format is applied before Start; with -1 the graph starts in the
                // device's current format.
                if (selectedCapsIndex >= 0) preview.SelectFormat(selectedCapsIndex);
                preview.Start();
                previewMsg.Visible = false;
                FormatInfo cur = preview.CurrentFormat();
                if (cur != null) SetStatus(current.Name + "  -  " + rows.Count + " adjustable settings"
                    + "  -  preview " + cur.ToString());
            }
            catch (Exception ex)
            {
                lastPreviewError = ex.Message.Trim();
                // On any failure the graph is discarded, but filter and access are untouched, so
                // the rows keep working and the status keeps its previous text.
                if (preview != null) { preview.Dispose(); preview = null; }
                previewMsg.Text = "Preview unavailable\n(" + lastPreviewError + ")\n\n"
                    + "The camera is probably in use by another app.\n"
                    + "Settings can still be adjusted and take effect immediately.\n\n"
                    + "Click here to retry the preview.";
                previewMsg.Visible = true;
            }
        }

        private void FillFormatCombo()
        {
            loadingCombo = true;
            formatCombo.Items.Clear();
            // An explicit choice wins by index. Otherwise the first entry whose width, height and
            // subtype match the current format is selected; the sel < 0 test keeps later
            // duplicates from taking over.
            FormatInfo cur = preview.CurrentFormat();
            int sel = -1;
            foreach (FormatInfo f in preview.Formats)
            {
                formatCombo.Items.Add(f);
                bool isSel = selectedCapsIndex >= 0
                    ? f.Index == selectedCapsIndex
                    : (sel < 0 && cur != null && f.Width == cur.Width && f.Height == cur.Height && f.Subtype == cur.Subtype);
                // For example, with no choice, the list [640x480 YUY2, 640x480 MJPG, 1280x720
                // MJPG] and a current format of 640x480 MJPG, sel becomes 1.
                if (isSel) sel = formatCombo.Items.Count - 1;
            }
            formatCombo.SelectedIndex = sel;
            // The combo is disabled when the graph reports no formats.
            formatCombo.Enabled = preview.Formats.Count > 0;
            loadingCombo = false;
        }

        // ---- profiles ----------------------------------------------------

        private void RefreshProfileList()
        {
            loadingCombo = true;
            // The typed name is restored after Items.Clear, so a half-typed profile name survives
            // the refresh.
            string keep = profileCombo.Text;
            profileCombo.Items.Clear();
            if (current != null)
                foreach (string n in Profiles.List(current.Name)) profileCombo.Items.Add(n);
            profileCombo.Text = keep;
            loadingCombo = false;
        }

        private void SaveProfile()
        {
            if (access == null) return;
            // The name is trimmed, profiles are stored per device name, and the list is refreshed
            // before the saved name is put back in the box.
            string name = profileCombo.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Type a profile name first.", "Webcam Control");
                return;
            }
            try
            {
                Profiles.Save(current.Name, name, access);
                RefreshProfileList();
                profileCombo.Text = name;
                SetStatus("Saved profile \"" + name + "\" to " + Profiles.FilePath(current.Name, name));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save profile:\n" + ex.Message, "Webcam Control");
            }
        }

        private void LoadProfile()
        {
            if (access == null) return;
            string name = profileCombo.Text.Trim();
            // Loading needs an existing profile file for this device; a typed name with no file
            // gets the same prompt as an empty one.
            if (name.Length == 0 || !File.Exists(Profiles.FilePath(current.Name, name)))
            {
                MessageBox.Show(this, "Pick a saved profile first.", "Webcam Control");
                return;
            }
            try
            {
                int rejected;
                // Apply returns how many values were set and reports the driver's refusals through
                // rejected; every row then re-reads so it shows what the driver accepted.
                int applied = Profiles.Apply(current.Name, name, access, out rejected);
                foreach (PropRow r in rows) r.Refresh();
                SetStatus("Loaded profile \"" + name + "\": " + applied + " settings applied"
                    + (rejected > 0 ? ", " + rejected + " rejected by driver" : ""));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not load profile:\n" + ex.Message, "Webcam Control");
            }
        }

        private void DeleteProfile()
        {
            // Delete checks current rather than access and returns silently when the name is empty
            // or has no file; the file is removed only after a Yes answer.
            if (current == null) return;
            string name = profileCombo.Text.Trim();
            string path = Profiles.FilePath(current.Name, name);
            if (name.Length == 0 || !File.Exists(path)) return;
            if (MessageBox.Show(this, "Delete profile \"" + name + "\"?", "Webcam Control",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            File.Delete(path);
            profileCombo.Text = "";
            RefreshProfileList();
            SetStatus("Deleted profile \"" + name + "\"");
        }

        // ---- settings (window size, last device) -------------------------

        private static string SettingsPath
        {
            get
            {
                // The file sits in a WebcamControl folder under the user's roaming application
                // data.
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebcamControl"), "settings.txt");
            }
        }

        /// <summary>
        /// Each line is split at its first '=', so a value may itself contain '='. Lines without
        /// '=' and unknown keys are skipped, and any exception leaves the remaining defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                    if (k == "device") lastDevice = v;
                    else if (k == "preview") previewCheck.Checked = (v == "1");
                    else if (k == "welcome") showWelcome = (v != "0");
                    else if (k == "size")
                    {
                        // A size is used only as two integers no smaller than MinimumSize:
                        // "size=1300,800" is applied, but "size=800,600" is ignored.
                        string[] p = v.Split(',');
                        int w, h;
                        if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h)
                            && w >= MinimumSize.Width && h >= MinimumSize.Height)
                            Size = new Size(w, h);
                    }
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // When the window is minimized or maximized, RestoreBounds supplies the
                // normal-state size, so that size is what gets saved.
                Size s = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
                File.WriteAllLines(SettingsPath, new string[] {
                    "device=" + (lastDevice ?? ""),
                    "preview=" + (previewCheck.Checked ? "1" : "0"),
                    "welcome=" + (showWelcome ? "1" : "0"),
                    "size=" + s.Width + "," + s.Height
                });
            }
            catch { }
        }

        // ---- screenshot mode ----------------------------------------------

        private void TakeScreenshot()
        {
            // Any exception stops the remaining steps silently; the timer handler still closes the
            // form afterwards.
            try
            {
                // window-contents screenshot (captures the real layout and
                // filled-in values)
                using (Bitmap bmp = new Bitmap(this.Bounds.Width, this.Bounds.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        IntPtr hdc = g.GetHdc();
                        // PW_RENDERFULLCONTENT asks the window to render itself, so the capture
                        // shows its contents even while it sits behind other windows at the bottom
                        // of the z-order.
                        Native.PrintWindow(this.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */);
                        g.ReleaseHdc(hdc);
                    }
                    bmp.Save(screenshotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                // and a screenshot of the welcome dialog next to it
                using (WelcomeForm w = new WelcomeForm())
                {
                    w.Quiet = true;
                    w.StartPosition = FormStartPosition.Manual;
                    w.Location = this.Location;
                    // The dialog is shown non-modal at the main window's position and sent to the
                    // bottom. Two DoEvents calls with a 500 ms pause let it paint before the
                    // capture.
                    w.Show();   // non-modal
                    Native.SetWindowPos(w.Handle, HWND_BOTTOM, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(500);
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(w.Bounds.Width, w.Bounds.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            IntPtr hdc = g.GetHdc();
                            Native.PrintWindow(w.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */);
                            g.ReleaseHdc(hdc);
                        }
                        // For a path such as shot.png, the dialog image is saved as
                        // shot-welcome.png.
                        bmp.Save(Path.ChangeExtension(screenshotPath, null) + "-welcome.png",
                            System.Drawing.Imaging.ImageFormat.Png);
                    }
                    w.Close();
                }
                FormatInfo fi = preview != null ? preview.CurrentFormat() : null;
                // The report goes to the path with ".txt" appended, such as shot.png.txt. Fields
                // with no preview read -1 or "n/a", and newlines in the preview message become " |
                // " so each field stays on one line.
                File.WriteAllLines(screenshotPath + ".txt", new string[] {
                    "status=" + statusLabel.Text,
                    "device=" + (current != null ? current.Name : "(none)"),
                    "rows=" + rows.Count,
                    "formats=" + (preview != null ? preview.Formats.Count : -1),
                    "previewRunning=" + (preview != null && preview.Running),
                    "previewSize=" + (preview != null ? preview.VideoW + "x" + preview.VideoH : "n/a"),
                    "currentFormat=" + (fi != null ? fi.ToString() : "n/a"),
                    "previewMsgVisible=" + previewMsg.Visible,
                    "previewMsg=" + previewMsg.Text.Replace("\n", " | "),
                    "lastPreviewError=" + (lastPreviewError ?? "")
                });
            }
            catch { }
        }
    }
}
