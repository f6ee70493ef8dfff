/*
 * Runs the main window against the sim selected by SIMCONNECT_STANDIN_AIRCRAFT, which the harness
 * sets, and checks the sim's printed output in SimOutput. The tests cover the status label with
 * and without a sim, sending only known event names with a numeric value, the fuel pump and
 * reconnect buttons, the MobiFlight tester's command channel and the aircraft title reply.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SimControlPanel.Tests
{
    public class SimulatorTests
    {
        private static void Click(Harness h, string name)
        {
            // The button is made visible first, because PerformClick does nothing for a control
            // that can't be selected, and hidden ones can't.
            var button = h.Find<Button>(name);
            button.Visible = true;
            button.PerformClick();
        }

        [Fact]
        public void StatusShowsWhetherTheSimIsRunning() => Harness.Run(h =>
        {
            h.Start();
            Assert.Equal("Connected to MSFS", h.Find<Label>("statusLabel").Text);
            h.Form.Close();

            // With the variable cleared, the SimConnect constructor throws COMException, so the
            // second window starts disconnected with an empty status.
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_AIRCRAFT", null);
            h.Start();
            Assert.Equal("", h.Find<Label>("statusLabel").Text);
        });

        [Fact]
        public void SendTransmitsTheNamedEventWithItsValue() => Harness.Run(h =>
        {
            h.Start();
            h.Find<TextBox>("textBoxEventName").Text = "STROBES_ON";
            h.Find<TextBox>("textBoxEventValue").Text = "1";
            Click(h, "buttonSendEvent");
            Assert.Contains("[sim] STROBES_ON 1 0 0 0 0", h.SimOutput);

            h.Find<TextBox>("textBoxEventName").Text = "NOT_AN_EVENT";
            Click(h, "buttonSendEvent");
            // A name that isn't an EVENT member reaches the sim as nothing at all.
            Assert.DoesNotContain("NOT_AN_EVENT", h.SimOutput);

            h.Find<TextBox>("textBoxEventValue").Text = "-1";
            // "-1" is not accepted as the value, and the refusal shows as a message box instead.
            Assert.Equal("Please enter a valid event name and numeric value.", Harness.MessageBoxText(() => Click(h, "buttonSendEvent")));
        });

        [Fact]
        public void FuelPumpButtonTogglesThePump() => Harness.Run(h =>
        {
            h.Start();
            Click(h, "buttonFuelPump");
            Assert.Contains("[sim] TOGGLE_ELECT_FUEL_PUMP1 0 0 0 0 0", h.SimOutput);
        });

        [Fact]
        public void ReconnectConnectsOnceTheSimRuns() => Harness.Run(h =>
        {
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_AIRCRAFT", null);
            h.Start();
            // Setting the variable after Start means only the reconnect click can open the
            // session.
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_AIRCRAFT", "Beechcraft Baron G58");
            Click(h, "reconnectButton");
            Assert.Equal("Connected to MSFS", h.Find<Label>("statusLabel").Text);
        });

        [Fact]
        public void MobiflightTesterSendsOverTheCommandChannel() => Harness.Run(h =>
        {
            h.Start();
            Click(h, "buttonMobiflight");
            var tester = Assert.Single(Application.OpenForms.OfType<MobiFlightTestForm>());
            var ping = h.Find<Button>(tester, b => b.Text == "MF.Ping");
            Assert.Equal("MF.Ping", Harness.MessageBoxText(ping.PerformClick));
            // MobiFlight.Command is the client data name printed when SetClientData is called.
            Assert.Contains("[sim] MobiFlight.Command: MF.Ping", h.SimOutput);
            tester.Close();
        });

        [Fact]
        public void AircraftTitleIsShown() => Harness.Run(h =>
        {
            h.Start();
            // The handler is private, so it is called by reflection. The reply is posted with
            // BeginInvoke and shows its box only once MessageBoxText's wait pumps the loop.
            var requestTitle = typeof(MainForm).GetMethod("buttonAircraftTitle_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Assert.Equal("Cessna 172 Skyhawk", Harness.MessageBoxText(() => requestTitle.Invoke(h.Form, new object[] { null, EventArgs.Empty })));
        });
    }
}
