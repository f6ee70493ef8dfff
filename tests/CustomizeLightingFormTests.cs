/*
 * Opens the lighting dialog from the COM7 tile and checks that it follows presses on the python
 * panel. Button 0, whose caps lack an active state, selects row 0, leaves the checkbox disabled
 * and sends a plain colour. Button 1 enables the checkbox, so Blue goes out as set_active_color.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SimControlPanel.Tests
{
    public class CustomizeLightingFormTests
    {
        [Fact]
        public void ColourGoesToThePressedButton() => Harness.Run(h =>
        {
            DeviceTests.StartWithPanel(h);
            var configure = h.Find<Button>(h.Form, b => b.Text == "Configure");

            Harness.WithModal(configure.PerformClick, dialog =>
            {
                var list = h.Find<ListBox>(dialog, l => true);
                var active = h.Find<CheckBox>(dialog, c => true);
                // The rows are the labels given to the COM7 panel with --labels.
                Assert.Equal(new object[] { "BATT", "ALT", "NAV" }, list.Items.Cast<object>());

                h.Press("COM7", 0);
                Assert.True(Harness.WaitFor(() => list.SelectedIndex == 0));
                Assert.False(active.Enabled);
                h.Find<Button>(dialog, b => b.Text == "Red").PerformClick();
                // The panel's printed output must hold the exact command line it received,
                // prefixed by its link name.
                Assert.True(Harness.WaitFor(() => h.PanelReceived("COM7").Contains("[COM7] set_color 0 FF0000")));

                h.Press("COM7", 1);
                Assert.True(Harness.WaitFor(() => list.SelectedIndex == 1 && active.Enabled));
                active.Checked = true;
                h.Find<Button>(dialog, b => b.Text == "Blue").PerformClick();
                Assert.True(Harness.WaitFor(() => h.PanelReceived("COM7").Contains("[COM7] set_active_color 1 0000FF")));
            });
        });
    }
}
