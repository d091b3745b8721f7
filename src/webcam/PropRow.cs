/*
 * Builds and drives one row of camera property controls: a name, slider, numeric box, range label,
 * Auto checkbox and Default button. The owning form does the actual reads and writes through
 * SetProp and GetProp, passing this row with a value and flags where 1 means automatic and 2 means
 * manual. Min, Max, Step, Default and Caps must be set before Build, which copies them into the
 * controls. User edits go to the camera, while ShowValue writes camera values back into the
 * controls under the updating guard, so that programmatic updates do not fire new writes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebcamControl
{
    // One row of the property table: label, slider, numeric box,
    // range readout, auto checkbox, default button.
    internal class PropRow
    {
        /// <summary>
        /// Flag bits as sent to and read from the owner: 1 for automatic, 2 for manual; Caps uses
        /// the same bit to tell whether automatic mode is available.
        /// </summary>
        private const int Flags_Auto = 1;
        private const int Flags_Manual = 2;

        public PropDef Def;
        public int Min, Max, Step, Default, Caps;
        public TrackBar Slider;
        public NumericUpDown Num;
        public CheckBox Auto;
        public bool Dragging;
        /// <summary>
        /// True while ShowValue changes the controls, so their change handlers return without
        /// writing to the camera.
        /// </summary>
        private bool updating;
        private MainForm owner;

        public PropRow(MainForm f, PropDef d) { owner = f; Def = d; }

        public bool AutoCapable { get { return (Caps & Flags_Auto) != 0; } }

        /// <summary>
        /// Clamps to Min..Max, then rounds to the nearest step counted from Min: with Min 0, Max
        /// 11, Step 4 and v 11, rounding 2.75 gives 12, which is above Max, so one step is taken
        /// off to give 8.
        /// </summary>
        public int Snap(int v)
        {
            if (v < Min) v = Min;
            if (v > Max) v = Max;
            if (Step > 1)
            {
                int q = (int)Math.Round((v - Min) / (double)Step) * Step + Min;
                if (q > Max) q -= Step;
                if (q < Min) q = Min;
                v = q;
            }
            return v;
        }

        public void Build(TableLayoutPanel grid, int rowIndex, ToolTip tips)
        {
            Label name = new Label();
            name.Text = Def.Name;
            name.AutoSize = false;
            name.Dock = DockStyle.Fill;
            name.TextAlign = ContentAlignment.MiddleLeft;
            if (!string.IsNullOrEmpty(Def.Hint)) tips.SetToolTip(name, Def.Hint);

            Slider = new TrackBar();
            Slider.Dock = DockStyle.Fill;
            Slider.TickStyle = TickStyle.None;
            Slider.AutoSize = false;
            Slider.Height = 30;
            Slider.Minimum = Min;
            Slider.Maximum = Max;
            Slider.SmallChange = Math.Max(1, Step);
            // Page moves are one tenth of the range but never less than one step: 0..255 with step
            // 1 gives 25.
            Slider.LargeChange = Math.Max(Math.Max(1, Step), (Max - Min) / 10);
            // Dragging is true only while the mouse button is held on the slider.
            Slider.MouseDown += delegate { Dragging = true; };
            Slider.MouseUp += delegate { Dragging = false; };
            Slider.ValueChanged += delegate
            {
                if (updating) return;
                SetFromUi(Snap(Slider.Value));
            };

            Num = new NumericUpDown();
            Num.Dock = DockStyle.Fill;
            Num.Minimum = Min;
            Num.Maximum = Max;
            Num.Increment = Math.Max(1, Step);
            Num.TextAlign = HorizontalAlignment.Right;
            Num.ValueChanged += delegate
            {
                if (updating) return;
                SetFromUi(Snap((int)Num.Value));
            };

            Label range = new Label();
            range.AutoSize = false;
            range.Dock = DockStyle.Fill;
            range.TextAlign = ContentAlignment.MiddleCenter;
            range.ForeColor = SystemColors.GrayText;
            range.Text = Min + " .. " + Max;
            tips.SetToolTip(range, "Range " + Min + " to " + Max +
                ", step " + Step + ", default " + Default);

            Auto = new CheckBox();
            Auto.Text = "Auto";
            Auto.AutoSize = true;
            Auto.Anchor = AnchorStyles.Left;
            Auto.Enabled = AutoCapable;
            if (!AutoCapable) tips.SetToolTip(Auto, "This camera has no automatic mode for " + Def.Name);
            Auto.CheckedChanged += delegate
            {
                if (updating) return;
                SetAutoFromUi(Auto.Checked);
            };

            Button def = new Button();
            def.Text = "Default";
            def.AutoSize = true;
            def.Anchor = AnchorStyles.Left;
            def.Click += delegate { ApplyDefault(); };

            // Columns 0 to 5 of the grid receive the row's six controls in order.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(name, 0, rowIndex);
            grid.Controls.Add(Slider, 1, rowIndex);
            grid.Controls.Add(Num, 2, rowIndex);
            grid.Controls.Add(range, 3, rowIndex);
            grid.Controls.Add(Auto, 4, rowIndex);
            grid.Controls.Add(def, 5, rowIndex);
        }

        public void ApplyDefault()
        {
            // Default restores automatic mode when the camera supports it and otherwise writes the
            // default value as manual.
            int flags = AutoCapable ? Flags_Auto : Flags_Manual;
            owner.SetProp(this, Snap(Default), flags);
            Refresh();
        }

        // Slider / numeric changes switch the camera to manual.
        private void SetFromUi(int v)
        {
            // Any slider or numeric edit forces manual mode; the new value is shown directly,
            // without reading it back from the camera.
            owner.SetProp(this, v, Flags_Manual);
            ShowValue(v, Flags_Manual);
        }

        private void SetAutoFromUi(bool auto)
        {
            // The current slider value is sent together with the new mode, and Refresh then shows
            // what the camera reports.
            int v = Snap(Slider.Value);
            owner.SetProp(this, v, auto ? Flags_Auto : Flags_Manual);
            Refresh();
        }

        public void Refresh()
        {
            int v, flags;
            // The controls are updated only when GetProp returns 0; otherwise they keep their
            // current state.
            if (owner.GetProp(this, out v, out flags) == 0)
                ShowValue(v, flags);
        }

        public void ShowValue(int v, int flags)
        {
            updating = true;
            try
            {
                int snapped = Snap(v);
                // Values are assigned only when they differ, and all of this runs with updating
                // set, so the change handlers do not write back to the camera.
                if (Slider.Value != snapped) Slider.Value = snapped;
                if ((int)Num.Value != snapped) Num.Value = snapped;
                bool auto = (flags & Flags_Auto) != 0;
                if (Auto.Checked != auto) Auto.Checked = auto;
                // In automatic mode the slider and numeric box are disabled, so only the checkbox
                // and the Default button stay active.
                Slider.Enabled = !auto;
                Num.Enabled = !auto;
            }
            finally { updating = false; }
        }
    }
}
