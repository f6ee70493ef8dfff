using System.Windows.Forms;

namespace SimControlPanel
{
    /// <summary>
    /// This GROUP is declared inside the SimControlPanel namespace, so it is a separate type from
    /// the global GROUP in FlightSimIntegration.cs.
    /// </summary>
    enum GROUP
    {
        PRIORITY_HIGHEST = 1
    }

    static class Program
    {
        [System.STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
