/*
 * Lets the user pick a SIM-PANEL button from a list and send it one of six fixed colours over the
 * device's serial port. A 100 ms timer polls the device's last pressed index and moves the list
 * selection to that button when a new press appears. Every tick and every selection change
 * re-check whether the active-colour checkbox may be used. A colour click writes one text line:
 * the command, the selected row index and the colour as six hex digits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SimControlPanel;

namespace SimLink
{
    /// <summary>
    /// Sets the LED colours of a SIM-PANEL's buttons. The selection follows the button last pressed
    /// on the panel; the active colour can only be set for a pressed button that reports an active
    /// state.
    /// </summary>
    public class CustomizeLightingForm : Form
    {
        /// <summary>
        /// Each entry becomes one button. Green uses Lime, so it sends full green 00FF00, and Off
        /// sends 000000.
        /// </summary>
        private static readonly (string Name, Color Color)[] LedColors =
        {
            ("Red", Color.Red),
            ("Green", Color.Lime),
            ("Blue", Color.Blue),
            ("Amber", Color.FromArgb(255, 191, 0)),
            ("White", Color.White),
            ("Off", Color.Black),
        };

        private readonly MainForm.SimPanelDevice device;
        private readonly ListBox buttonList;
        private readonly CheckBox activeColor;
        private readonly Timer followTimer;
        /// <summary>
        /// Press index already mirrored into the list. Starting at -1 lets the first reported press
        /// of index 0 or more move the selection.
        /// </summary>
        private int followedIndex = -1;

        public CustomizeLightingForm(MainForm.SimPanelDevice device)
        {
            this.device = device;

            Text = "Customize Lighting - " + device.PortName;
            Size = new Size(400, 360);
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.White;

            buttonList = new ListBox
            {
                Name = "buttonList",
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            // A row's position is the button index written in commands, so the labels must come in
            // the device's button order.
            buttonList.Items.AddRange(device.ButtonLabels.ToArray());
            buttonList.SelectedIndexChanged += (s, e) => UpdateActiveChoice();

            activeColor = new CheckBox
            {
                Name = "activeColor",
                Text = "Set the active colour",
                Dock = DockStyle.Bottom,
                Padding = new Padding(10, 0, 0, 0)
            };

            var colorRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                Padding = new Padding(5)
            };
            foreach (var (name, color) in LedColors)
            {
                // GetBrightness is HSL lightness, (max+min)/2 of the channels. Red, Green, Blue
                // and Amber all give 0.5 and White gives 1, so they get black text; only Off, at
                // 0, gets white.
                var btn = new Button
                {
                    Name = name,
                    Text = name,
                    Width = 55,
                    Height = 30,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = color,
                    ForeColor = color.GetBrightness() > 0.4 ? Color.Black : Color.White
                };
                btn.FlatAppearance.BorderSize = 0;
                // A foreach variable is fresh on each pass, so each button sends its own colour.
                btn.Click += (s, e) => SendColor(color);
                colorRow.Controls.Add(btn);
            }

            // The Fill control is added first because docking is laid out from the last added
            // control back. The colour row takes the very bottom, the checkbox sits above it and
            // the list fills the rest.
            Controls.Add(buttonList);
            Controls.Add(activeColor);
            Controls.Add(colorRow);

            followTimer = new Timer { Interval = 100 };
            followTimer.Tick += (s, e) => FollowPanel();
            followTimer.Start();
            FormClosed += (s, e) => followTimer.Stop();
            // Runs once at once, so the list already shows the last pressed button before the
            // first tick.
            FollowPanel();
        }

        private void FollowPanel()
        {
            int pressed = device.LastPressedIndex;
            // The selection moves only on a press index not yet followed, and indexes past the
            // list's end are ignored. Example: press 1, the user picks row 2 by hand, then press 1
            // again; the list stays on row 2 because followedIndex is still 1.
            if (pressed != followedIndex && pressed < buttonList.Items.Count)
            {
                followedIndex = pressed;
                buttonList.SelectedIndex = pressed;
            }
            UpdateActiveChoice();
        }

        private void UpdateActiveChoice()
        {
            // The selected row must be the very button last pressed, and the device must report an
            // active state for it. In the example above, row 2 leaves the box disabled.
            activeColor.Enabled = buttonList.SelectedIndex >= 0
                && buttonList.SelectedIndex == device.LastPressedIndex
                && device.CurrentButtonSupportsActive;
            // Unchecking here stops a check set earlier from turning later colour clicks into
            // set_active_color for a row that doesn't allow it.
            if (!activeColor.Enabled)
                activeColor.Checked = false;
        }

        private void SendColor(Color color)
        {
            if (buttonList.SelectedIndex < 0)
                return;
            string command = activeColor.Checked ? "set_active_color" : "set_color";
            // Example: Amber on row 2 sends "set_color 2 FFBF00", with two uppercase hex digits
            // per channel and alpha dropped.
            device.Port.WriteLine($"{command} {buttonList.SelectedIndex} {color.R:X2}{color.G:X2}{color.B:X2}");
        }
    }
}
