/*
 * Checks how the main window finds SIM-PANELs, using python panels linked as serial ports.
 * StartWithPanel starts a labelled panel on COM7 and a non-panel on COM8, waits for the label log
 * line and a tile, and returns the device kept in the Configure button's Tag. The tests cover
 * three things: only COM7 gets a tile with its identity, presses update and log the pressed index
 * and capability flags, and after the window closes the panels' ports are no longer read.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SimControlPanel.Tests
{
    public class DeviceTests
    {
        internal static MainForm.SimPanelDevice StartWithPanel(Harness h)
        {
            // Caps are per button: 0 means none, 2 means active only and 3 means modes and active,
            // as the assertions after presses 1 and 2 show.
            h.AddPanel("COM7", "--labels", "BATT,ALT,NAV", "--button-caps", "0,2,3");
            h.AddPanel("COM8", "--reply", "GPS NMEA 4.1");
            h.Start();
            // The log is the failure message, so a timeout shows what the window printed.
            Assert.True(Harness.WaitFor(() => h.Log.Contains("[INFO] Labels loaded (3)") && h.Find<Panel>("panelDevices").Controls.Count > 0), h.Log);
            return (MainForm.SimPanelDevice)h.Find<Button>(h.Form, b => b.Text == "Configure").Tag;
        }

        [Fact]
        public void OnlySimPanelPortsGetATileAndTheirLabels() => Harness.Run(h =>
        {
            var device = StartWithPanel(h);

            var tile = Assert.Single(h.Find<Panel>("panelDevices").Controls.Cast<Control>());
            Assert.Contains("SIM-PANEL [12] (v.1.2.3) (4660) {0A}\nCOM7", tile.Controls.OfType<Label>().Single().Text);
            Assert.Contains("[CLOSED] COM8: Not a SIM-PANEL device.", h.Log);
            Assert.Equal(new[] { "BATT", "ALT", "NAV" }, device.ButtonLabels);
            Assert.Equal((12, "1.2.3", 4660, 0x0A), (device.Product, device.Firmware, device.DeviceID, device.Capabilities));

            h.Form.Close();
            Assert.False(device.Port.IsOpen);
        });

        [Fact]
        public void PressIsLoggedWithTheButtonsCapabilities() => Harness.Run(h =>
        {
            var device = StartWithPanel(h);

            h.Press("COM7", 1);
            Assert.True(Harness.WaitFor(() => h.Log.Contains("[EVENT] PID: 12, DID: 4660, EID: 1, State: 1")), h.Log);
            Assert.Equal((1, false, true), (device.LastPressedIndex, device.CurrentButtonSupportsModes, device.CurrentButtonSupportsActive));

            h.Press("COM7", 2);
            Assert.True(Harness.WaitFor(() => device.LastPressedIndex == 2), h.Log);
            Assert.True(device.CurrentButtonSupportsModes && device.CurrentButtonSupportsActive);

            h.Press("COM7", 1);
            // A second press of the same button is logged with state 0.
            Assert.True(Harness.WaitFor(() => h.Log.Contains("EID: 1, State: 0")), h.Log);
        });

        [Fact]
        public void ClosingStopsReadingTheDevices() => Harness.Run(h =>
        {
            h.AddPanel("COM7");
            h.AddPanel("COM9", "--device-id", "99");
            h.Start();
            Assert.True(Harness.WaitFor(() => h.Find<Panel>("panelDevices").Controls.Count == 2), h.Log);
            var ports = h.Find<Panel>("panelDevices").Controls.Cast<Control>()
                .Select(t => ((MainForm.SimPanelDevice)t.Controls.OfType<Button>().Single().Tag).Port).ToList();

            h.Form.Close();
            h.Press("COM7", 1);
            h.Press("COM9", 1);
            // A fixed sleep rather than WaitFor, because the test needs to see that nothing reads
            // the bytes. Exactly one tile port may still be open, and it must hold unread bytes.
            Thread.Sleep(500);
            Assert.True(Assert.Single(ports, p => p.IsOpen).BytesToRead > 0);
        });
    }
}
