/*
 * Builds a dark, scrollable window with one button per hard-coded command name. Clicking a button
 * passes that exact name to the delegate the caller supplied, so the form sends nothing itself and
 * only chooses which string goes out.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public class MobiFlightTestForm : Form {
    private readonly Action<string> sendCommand;

    public MobiFlightTestForm(Action<string> sendCommand) {
        this.sendCommand = sendCommand;

        // Form setup
        Text = "MobiFlight Command Tester";
        Size = new Size(400, 300);
        BackColor = Color.FromArgb(30, 30, 30);

        // Scrollable layout panel
        FlowLayoutPanel layout = new FlowLayoutPanel() {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(10)
        };

        // Button names here
        string[] commands = new[] {
            "MF.Ping",
            "STROBES_ON",
            "STROBES_OFF",
            "G58_Fuel_Boost_Pump_L_Switch_Off",
            "G58_Fuel_Boost_Pump_R_Switch_Hi",
            "G58_Fuel_Boost_Pump_R_Switch_Lo",
            "G58_Fuel_Boost_Pump_R_Switch_Off"

        };

        // Create buttons dynamically
        foreach (var cmd in commands) {
            var btn = new Button() {
                Text = cmd,
                Width = 340,
                Height = 35,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White
            };
            btn.FlatAppearance.BorderSize = 0;
            // Each lambda captures that iteration's own cmd (a foreach variable is fresh per pass
            // in C# 5 and later), so every button sends its own label rather than the last command
            // in the list.
            btn.Click += (s, e) => sendCommand(cmd);
            layout.Controls.Add(btn);
        }

        Controls.Add(layout);
    }
}
