/*
 * Each test runs inside Run, which queues it onto one background STA thread, so all forms are
 * created and pumped there. A Harness switches the process's working directory to a fresh temp
 * folder, sets SIMCONNECT_STANDIN_AIRCRAFT and redirects Console.Out, so the sim's printed lines
 * can be read back. AddPanel starts python panel processes in that folder and collects their
 * output per link, and Press writes a button index into the link's .press file. WaitFor and
 * WithModal pump the message loop while polling. Dispose closes the window, kills the panels and
 * restores the directory and console before deleting the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using SimControlPanel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimControlPanel.Tests
{
    /// <summary>
    /// Runs the main window as Program does, in a folder of its own where stand-in SIM-PANELs link
    /// their ports, with the stand-in sim's output captured.
    /// </summary>
    sealed class Harness : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor holding a stubs folder,
        /// once per run.
        /// </summary>
        private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// A new GUID per harness keeps each test's links and .press files apart from every other
        /// test's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "simpanel-" + Guid.NewGuid().ToString("N"));
        private readonly string startFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter startOut = Console.Out;
        private readonly StringWriter sim = new StringWriter();
        private readonly List<Process> panels = new List<Process>();
        private readonly Dictionary<string, List<string>> panelOutput = new Dictionary<string, List<string>>();

        public MainForm Form { get; private set; }

        public Harness(string aircraft = "Cessna 172 Skyhawk")
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_AIRCRAFT", aircraft);
            // The synchronized wrapper keeps writes from several threads from interleaving inside
            // the shared StringWriter.
            Console.SetOut(TextWriter.Synchronized(sim));
        }

        /// <summary>
        /// Runs a test on the one UI thread that all tests share, as the program has one: Mono's
        /// WinForms posts async continuations to the thread that first made a control.
        /// </summary>
        public static void Run(Action<Harness> test)
        {
            Exception error = null;
            using var done = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                try
                {
                    // The harness is disposed before done.Set, so its cleanup ends before the
                    // caller goes on.
                    using var harness = new Harness();
                    test(harness);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                done.Set();
            });
            done.Wait();
            // Rethrowing through ExceptionDispatchInfo keeps the failing assertion's original
            // stack trace on the xunit thread.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var tests = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // Blocks until the next test is queued. The thread lives for the whole run and,
                // being a background thread, doesn't keep the process alive.
                foreach (var test in tests.GetConsumingEnumerable())
                    test();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tests;
        }

        public string SimOutput => sim.ToString();

        /// <summary>
        /// Reads the main window's output box, so it works only after Start.
        /// </summary>
        public string Log => Find<TextBox>("textBoxOutput").Text;

        public MainForm Start()
        {
            Form = new MainForm();
            Form.Show();
            return Form;
        }

        /// <summary>Starts a stand-in SIM-PANEL (stubs/simpanel.py) linked as the given port.</summary>
        public void AddPanel(string link, params string[] settings)
        {
            var lines = panelOutput[link] = new List<string>();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("python3", $"-u \"{Path.Combine(Stubs, "simpanel.py")}\" {link} " +
                    string.Join(" ", settings.Select(s => $"\"{s}\"")))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = folder
                }
            };
            // Output arrives on another thread, hence the lock. A null Data marks the end of the
            // stream.
            process.OutputDataReceived += (s, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            panels.Add(process);
            Assert.True(WaitFor(() => PanelReceived(link).Any(l => l.Contains("ready"))), $"{link} did not start");
        }

        public List<string> PanelReceived(string link)
        {
            var lines = panelOutput[link];
            lock (lines) return lines.ToList();
        }

        public void Press(string link, int index)
        {
            // FileMode.Open needs the file to exist already, so the press fails if the panel
            // hasn't made it. Disposing the writer flushes the line.
            using var pipe = new StreamWriter(new FileStream(Path.Combine(folder, link + ".press"), FileMode.Open, FileAccess.Write));
            pipe.WriteLine(index);
        }

        /// <summary>
        /// Single throws unless exactly one control in the whole tree has that name.
        /// </summary>
        public T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        public T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().Single(match);

        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Keeps the message loop running until the condition holds, five seconds at most.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    return false;
                // The test runs on the UI thread itself, so DoEvents is what lets timers,
                // BeginInvoke posts and port events run while it waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Runs the action, hands the modal window that it opens to the handler while it is open,
        /// then closes that window.
        /// </summary>
        public static void WithModal(Action action, Action<Form> handle)
        {
            Exception error = null;
            bool handled = false;
            // A WinForms timer ticks on the UI thread even inside the dialog's own modal loop.
            // That is how the handler runs while action() is blocked in ShowDialog.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (modal == null)
                    return;
                timer.Stop();
                handled = true;
                try
                {
                    handle(modal);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // Closing the dialog lets ShowDialog, and so action(), return.
                modal.Close();
            };
            timer.Start();
            action();
            Assert.True(WaitFor(() => handled), "no modal window opened");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs the action and returns the text of the message box that it shows.</summary>
        public static string MessageBoxText(Action action)
        {
            string text = null;
            // Reads the message text from the box form's private msgbox_text field by reflection.
            WithModal(action, box => text = (string)box.GetType()
                .GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(box));
            return text;
        }

        public void Dispose()
        {
            Form?.Close();
            Form?.Dispose();
            foreach (var panel in panels)
            {
                panel.Kill();
                panel.WaitForExit();
            }
            Console.SetOut(startOut);
            Directory.SetCurrentDirectory(startFolder);
            Directory.Delete(folder, true);
        }

        private static string FindStubs(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
    }
}
