/*
 * A borderless Windows Forms window that finds COM-port devices through WMI and asks each one to
 * identify itself. It keeps only the ports whose reply contains "SIM-PANEL", and it keeps a
 * SimConnect link alive by passing window messages to a manager and retrying on a timer. Load
 * opens every port and writes "ident". A temporary handler builds reply lines in per-port buffers
 * and hands them to the UI thread, where a matching port becomes a device with its own line
 * handler. A one-shot 300 ms timer then closes the unclaimed ports and lays out one tile per
 * device. pendingPorts, serialBuffers and connectedDevices are shared between the serial event
 * threads and the UI thread, which is why the buffers are concurrent and the device list is
 * locked.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Drawing;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Management;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using SimLink;


namespace SimControlPanel
{
    public class MainForm : Form
    {
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a press on the custom
        /// header as a press on a title bar, so its own window-move loop runs.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("dwmapi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Created with this form's handle, and fed every window message from WndProc.
        /// </summary>
        private SimConnectManager simManager;
        private SerialPort usbPort;
        private SimConnect simConnect;
        private const int WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Maps each port opened during discovery to whether it answered as a SIM-PANEL. Entries
        /// are written and read only on the UI thread: after the await in ConnectToSimPanelDevices,
        /// inside Invoke in HandleSerialLine, and in the timeout tick.
        /// </summary>
        private readonly Dictionary<SerialPort, bool> pendingPorts = new();
        /// <summary>
        /// A port having an entry here means it is still in the ident phase. Port_DataReceived
        /// reads it on a serial thread while HandleSerialLine removes it on the UI thread, hence
        /// the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<SerialPort, StringBuilder> serialBuffers = new();
        private System.Windows.Forms.Timer identifyTimeoutTimer = null!;
        private System.Windows.Forms.Timer simConnectRetryTimer = null!;
        /// <summary>
        /// Volatile because the serial-thread handler reads it while OnFormClosing sets it on the
        /// UI thread.
        /// </summary>
        private volatile bool isShuttingDown = false;

        private System.ComponentModel.IContainer components = null;
        private TextBox textBoxOutput;
        private Button buttonFuelPump;
        private Label statusLabel;
        private Button reconnectButton;
        private Panel panelDevices;
        private PictureBox pictureBox1;
        private Panel panelDevicesHeader;
        private Label labelConnectedDevices;
        private TextBox textBoxEventName;
        private Button buttonSendEvent;
        private TextBox textBoxEventValue;
        private Button buttonMobiflight;
        private Label labelVersion;
        private Button buttonCopyOutput;

        /// <summary>
        /// Every message goes to the manager before default processing, so SimConnect notifications
        /// aimed at this window reach it; with no manager yet, the null check skips the call.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            simManager?.ProcessSimConnectMessage(m);
            base.WndProc(ref m);
        }

        /// <summary>
        /// With these values one row is 240 * 2 + 10 = 490 pixels wide, and each new row starts 120
        /// + 10 = 130 pixels lower.
        /// </summary>
        private const int TileWidth = 240;
        private const int TileHeight = 120;
        private const int TileMargin = 10;
        private const int TilesPerRow = 2;

        private readonly List<SimPanelDevice> connectedDevices = new();



        private bool isPanelDevicesExpanded = true;                    // Track collapse state
        private readonly int expandedHeight = 357;                     // Original 
        private readonly int collapsedHeight = 240;                    // Compact view shows 3 rows
        private int lastPressedIndex = -1;
        private Panel headerPanel;
        private Button closeButton;
        private Button minimizeButton;

        /// <summary>
        /// InitializeComponent must run first, because BuildCustomHeader and the lines after it use
        /// the controls it creates.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            BuildCustomHeader();

            labelVersion.Text = "Version " + Application.ProductVersion;
            this.KeyPreview = true;
            this.KeyDown += MainForm_KeyDown;
            // Reading this.Handle creates the window handle if it does not exist yet, so the
            // manager gets a valid target before the form is shown.
            simManager = new SimConnectManager(this.Handle);
            // Invoke moves the label update and the new retry timer onto the UI thread. A Windows
            // Forms timer only ticks on a thread with a message loop.
            simManager.OnSimConnectDisconnected = () =>
            {
                this.Invoke(new Action(() =>
                {
                    statusLabel.Text = "Disconnected from MSFS — retrying...";
                    StartSimConnectRetry();
                }));
            };

            

            // Replaces the designer's default status text, either with the connected message or
            // with an empty label while retries run.
            if (simManager.IsConnected)
            {
                statusLabel.Text = "Connected to MSFS";
            }
            else
            {
                statusLabel.Text = "";
                StartSimConnectRetry();
            }

            // Device discovery is deferred to Load, so it runs once the form is loading rather
            // than inside the constructor.
            this.Load += MainForm_Load;

        }

        private bool currentButtonSupportsModes = false;

        /// <summary>
        /// KeyPreview lets the form see this Ctrl+Alt+L chord even when a child control has focus.
        /// Each press flips between the two preset heights of the device panel.
        /// </summary>
        private void MainForm_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Control && e.Alt && e.KeyCode == Keys.L)
            {
                isPanelDevicesExpanded = !isPanelDevicesExpanded;
                panelDevices.Height = isPanelDevicesExpanded ? expandedHeight : collapsedHeight;
            }
        }

        /// <summary>
        /// The 300 ms identify window starts only after ConnectToSimPanelDevices has finished
        /// writing to every port, and that takes about 100 ms per port. Example: three ports spend
        /// about 300 ms being written, and the last one still gets a full 300 ms to answer.
        /// </summary>
        private async void MainForm_Load(object? sender, EventArgs e)
        {
            await ConnectToSimPanelDevices();

            identifyTimeoutTimer = new System.Windows.Forms.Timer
            {
                Interval = 300
            };
            identifyTimeoutTimer.Tick += IdentifyTimeoutTimer_Tick;
            identifyTimeoutTimer.Start();
        }

        /// <summary>
        /// Runs once: the timer is stopped and disposed on its first tick. Ports still marked false
        /// are closed. Valid ports stay open; their temporary handler was already swapped out in
        /// HandleSerialLine, and removing a handler that is not attached does nothing.
        /// </summary>
        private void IdentifyTimeoutTimer_Tick(object? sender, EventArgs e)
        {
            identifyTimeoutTimer.Stop();
            identifyTimeoutTimer.Dispose();

            // This loop and the Invoke calls that update pendingPorts both run on the UI thread,
            // so the dictionary cannot change during the loop.
            foreach (var kvp in pendingPorts)
            {
                var port = kvp.Key;
                if (!kvp.Value) // Not a valid SIM-PANEL
                {
                    try
                    {
                        port.DataReceived -= Port_DataReceived;
                        port.Close();
                        port.Dispose();
                        textBoxOutput.AppendText($"[CLOSED] {port.PortName}: Not a SIM-PANEL device.\r\n");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        // Unhook temporary handler but keep the port open
                        port.DataReceived -= Port_DataReceived;
                    }
                    catch
                    {
                    }
                }
            }
            // Tiles are built from connectedDevices, which holds only the ports that identified in
            // time.
            BuildDeviceTiles();
        }


        /// <summary>
        /// Polls every 3 s until SimConnect reports connected. A new timer is created on each call,
        /// including every disconnect callback, and the previous one is disposed.
        /// </summary>
        private void StartSimConnectRetry()
        {
            simConnectRetryTimer?.Dispose();
            simConnectRetryTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            simConnectRetryTimer.Tick += (s, e) =>
            {
                // On success the timer is stopped but kept. A later disconnect callback disposes
                // it through StartSimConnectRetry and starts a fresh one.
                if (simManager.IsConnected)
                {
                    statusLabel.Text = "Connected to MSFS";
                    simConnectRetryTimer.Stop();
                }
                else
                {
                    simManager.TryReconnect();
                }
            };
            simConnectRetryTimer.Start();
        }

        private List<string> GetSimPanelPorts()
        {
            var ports = new List<string>();

            // WQL LIKE with % on both sides matches any device name that contains "(COM".
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var device in searcher.Get())
            {
                string name = device["Name"]?.ToString() ?? "";
                // Every matching device name is logged, whether or not a port name can be
                // extracted from it.
                textBoxOutput.AppendText($"Device: {name}\r\n");

                // Look for things like "USB-Serial (COM3)" or "Pro Micro (COM4)"
                if (name.Contains("COM", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: in "USB-Serial (COM3)" startIndex is 12 and the ")" is found at 16.
                    // Substring(12, 4) therefore yields "COM3", which is the form SerialPort
                    // expects.
                    int startIndex = name.IndexOf("COM");
                    int endIndex = name.IndexOf(")", startIndex);

                    // startIndex > 0 skips a name that begins with "COM". A name without a ")"
                    // after the COM text gives endIndex -1 and is logged as a warning.
                    if (startIndex > 0 && endIndex > startIndex)
                    {
                        try
                        {
                            string port = name.Substring(startIndex, endIndex - startIndex);
                            ports.Add(port);
                        }
                        catch (Exception ex)
                        {
                            textBoxOutput.AppendText($"[ERROR] Failed to extract port from '{name}': {ex.Message}\r\n");
                        }
                    }
                    else
                    {
                        textBoxOutput.AppendText($"[WARN] COM pattern not matched properly: {name}\r\n");
                    }
                }
            }
            return ports;
        }

        /// <summary>
        /// Same extraction as GetSimPanelPorts, but nothing is written to the output box and a
        /// Substring failure is not caught here.
        /// </summary>
        private List<string> GetSimPanelPortsWithoutLogging()
        {
            var ports = new List<string>();

            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var device in searcher.Get())
            {
                string name = device["Name"]?.ToString() ?? "";

                // Look for things like "USB-Serial (COM3)" or "Pro Micro (COM4)"
                if (name.Contains("COM", StringComparison.OrdinalIgnoreCase))
                {
                    int startIndex = name.IndexOf("COM");
                    int endIndex = name.IndexOf(")", startIndex);

                    if (startIndex > 0 && endIndex > startIndex)
                    {
                        string port = name.Substring(startIndex, endIndex - startIndex);
                        ports.Add(port);
                    }
                }
            }
            return ports;
        }
        /// <summary>
        /// Ports that fail to open are logged and skipped. Each opened port goes into pendingPorts
        /// as not yet valid, and the identify timer decides its fate later.
        /// </summary>
        private async Task ConnectToSimPanelDevices()
        {
            pendingPorts.Clear();
            var simPorts = GetSimPanelPorts();

            foreach (var portName in simPorts)
            {

                try
                {
                    var port = new SerialPort(portName, 9600)
                    {
                        ReadTimeout = 1000,
                        WriteTimeout = 500
                    };

                    // The handler is attached before the buffer exists. Port_DataReceived ignores
                    // ports without a buffer, so bytes that arrive early stay in the port's input
                    // and are read along with the reply on a later event.
                    port.DataReceived += Port_DataReceived;
                    port.DtrEnable = true;
                    port.Open();
                    // Added straight after Open, so a port whose later write fails is still closed
                    // by the identify timeout.
                    pendingPorts.Add(port, false);

                    // Wait for the port/device to initialize
                    await Task.Delay(100); // Wait 100ms instead of immediate write

                    // Creating the buffer is what lets Port_DataReceived start collecting
                    // characters for this port.
                    serialBuffers[port] = new StringBuilder();
                    // The request ends in an explicit "\n". The device's reply is recognized by
                    // its own "\n" in Port_DataReceived.
                    port.Write("ident\n");
                }
                catch (Exception ex)
                {

                    textBoxOutput.AppendText($"[ERROR] {portName}: {ex.Message}\r\n");
                }

            }
        }

        /// <summary>
        /// Runs on a serial-port worker thread. It reads one character at a time, and each "\n"
        /// completes a line; Trim strips a preceding "\r" and spaces before the line is handled on
        /// the UI thread.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (sender is SerialPort port && serialBuffers.ContainsKey(port))
            {
                try
                {
                    // The key is checked again on every character. Invoke is synchronous, and
                    // HandleSerialLine may remove the buffer during it; when that happens the loop
                    // stops and leaves the remaining bytes for DevicePort_DataReceived's ReadLine.
                    while (port.BytesToRead > 0 && serialBuffers.ContainsKey(port))
                    {
                        char c = (char)port.ReadChar();
                        var buffer = serialBuffers[port];
                        buffer.Append(c);

                        if (c == '\n')
                        {
                            string fullLine = buffer.ToString().Trim();
                            buffer.Clear();

                            this.Invoke(new Action(() =>
                            {
                                textBoxOutput.AppendText($"[RECV] {fullLine}\r\n");
                                HandleSerialLine(port, fullLine);
                            }));


                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any read failure ends the loop for this event, and its message is logged on
                    // the UI thread.
                    this.Invoke(new Action(() =>
                    {
                        textBoxOutput.AppendText($"[ERROR:Recv] {ex.Message}\r\n");
                    }));


                }
            }
        }

        /// <summary>
        /// A reply containing "SIM-PANEL" registers the port as a device, marks it valid so the
        /// identify timeout keeps it open, and switches it to the line-based device handler. Its
        /// ident buffer is dropped, so the temporary handler stops reading at the next byte.
        /// </summary>
        private void HandleSerialLine(SerialPort port, string line)
        {
            if (line.Contains("SIM-PANEL"))
            {
                // Fields missing from the line fall back to the defaults in ParseIdentString, so a
                // bare "SIM-PANEL" still registers a device.
                var (product, firmware, devID, caps) = ParseIdentString(line);
                var device = new SimPanelDevice
                {
                    PortName = port.PortName,
                    Port = port,
                    Description = line.Trim(),
                    Product = product,
                    Firmware = firmware,
                    DeviceID = devID,
                    Capabilities = caps
                };
                // Locked because DevicePort_DataReceived searches this list from serial threads.
                lock (connectedDevices) connectedDevices.Add(device);
                pendingPorts[port] = true;  // Mark this port as valid

                serialBuffers.TryRemove(port, out _);
                port.DataReceived -= Port_DataReceived; // Unhook pending previous handler
                port.DataReceived += DevicePort_DataReceived; // Hook the new one
                // WriteLine appends the port's NewLine, which is "\n" by default. The reply is
                // recognized as a label list by its commas in DevicePort_DataReceived.
                port.WriteLine("get_labels");

            }
        }


        /// <summary>
        /// Each field is found on its own by a regex; any field that is missing or fails to parse
        /// keeps its default: -1, "Unknown", -1 or 0. Example: "SIM-PANEL [12] (v.1.2.3) (345)
        /// {1F}" yields product 12, firmware "1.2.3", device ID 345 and capabilities 0x1F = 31.
        /// </summary>
        private (int Product, string Firmware, int DeviceID, byte Capabilities) ParseIdentString(string input)
        {
            input = input.Trim();

            int product = -1;
            string firmware = "Unknown";
            int deviceID = -1;
            byte capabilities = 0x00;

            // Extract [Product]
            var productMatch = Regex.Match(input, @"\[(\d+)\]");
            if (productMatch.Success && int.TryParse(productMatch.Groups[1].Value, out int prodVal))
                product = prodVal;

            // Extract (vX.X.X)
            var firmwareMatch = Regex.Match(input, @"\(v\.(\d+\.\d+\.\d+)\)");
            if (firmwareMatch.Success)
                firmware = firmwareMatch.Groups[1].Value;

            // Extract DeviceID: (***) but not version string
            var deviceIDMatch = Regex.Match(input, @"\((\d+)\)(?!.*\()");
            // The lookahead accepts only a parenthesized number with no "(" anywhere after it, so
            // the last such group wins. "(v.1.2.3)" can never match, because \d+ allows only
            // digits.
            if (deviceIDMatch.Success && int.TryParse(deviceIDMatch.Groups[1].Value, out int idVal))
                deviceID = idVal;

            // Extract {Capabilities}
            var capsMatch = Regex.Match(input, @"\{([0-9A-Fa-f]{1,2})\}");
            // One or two hex digits are accepted, so the value always fits in a byte (0 to 255).
            if (capsMatch.Success && byte.TryParse(capsMatch.Groups[1].Value,
                System.Globalization.NumberStyles.HexNumber, null, out byte capsVal))
                capabilities = capsVal;

            return (product, firmware, deviceID, capabilities);
        }


        /// <summary>
        /// Uses the same firmware regex as ParseIdentString. "(v.2.0.1)" gives "2.0.1", and
        /// anything else gives "Unknown".
        /// </summary>
        private string ExtractFirmwareVersion(string input)
        {
            var match = Regex.Match(input, @"\(v\.(\d+\.\d+\.\d+)\)");
            if (match.Success)
                return match.Groups[1].Value;
            return "Unknown";
        }


        /// <summary>
        /// Handles one line per DataReceived event. ReadLine blocks for up to the 1000 ms
        /// ReadTimeout, and a timeout or any other exception is swallowed by the empty catch. Ports
        /// with no registered device are ignored.
        /// </summary>
        private void DevicePort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (isShuttingDown) return; // Bail out immediately if shutting down

            if (sender is SerialPort port)
            {
                SimPanelDevice device;
                lock (connectedDevices) device = connectedDevices.FirstOrDefault(d => d.Port == port);
                if (device == null) return;

                try
                {
                    string incoming = port.ReadLine();

                    

                    this.Invoke(new Action(() =>
                    {

                        textBoxOutput.AppendText(incoming + "\r\n");

                        if (incoming.StartsWith("$EVENT:"))
                        {
                            
                        
                            // Substring(7) drops the seven characters of "$EVENT:". Eight
                            // space-separated hex bytes are required; extra ones are ignored. A
                            // field that is not valid hex makes Convert.ToByte throw, the
                            // exception leaves Invoke, and the outer catch swallows it, which
                            // skips the rest of that line's handling.
                            string[] parts = incoming.Substring(7).Trim().Split(' ');
                            if (parts.Length >= 8)
                            {
                                byte pid = Convert.ToByte(parts[0], 16);
                                byte didLSB = Convert.ToByte(parts[1], 16);
                                byte didMSB = Convert.ToByte(parts[2], 16);
                                byte btnType = Convert.ToByte(parts[3], 16);
                                byte btnIndex = Convert.ToByte(parts[4], 16);
                                byte eid = Convert.ToByte(parts[5], 16);
                                byte state = Convert.ToByte(parts[6], 16);
                                byte btncap = Convert.ToByte(parts[7], 16);
                               

                                // The device ID is sent low byte first. Example: parts 1 and 2 of
                                // "34 12" give 0x1234 = 4660.
                                ushort did = (ushort)((didMSB << 8) | didLSB);

                                bool supportsModes = false;
                                bool supportsActive = false;

                                // Interpret capabilities ({BC})
                                if (btncap == 1) supportsModes = true;
                                if (btncap == 2) supportsActive = true;
                                if (btncap == 3)
                                {
                                    supportsActive = true;
                                    supportsModes = true;
                                }

                                device.LastPressedIndex = btnIndex;
                                device.CurrentButtonSupportsModes = supportsModes;
                                device.CurrentButtonSupportsActive = supportsActive;

                                // This already runs on the UI thread, so Invoke executes it right
                                // away.
                                this.Invoke(new Action(() =>
                                {
                                    textBoxOutput.AppendText($"[EVENT] PID: {pid}, DID: {did}, EID: {eid}, State: {state}\r\n");
                                }));
                            }
                        }


                        // Any line containing a comma, including an $EVENT line that has one,
                        // replaces the device's label list. Example: "A, B ,C" gives three labels:
                        // "A", "B" and "C". Lines without a comma are logged a second time with a
                        // [RECV] prefix.
                        if (incoming.Contains(","))
                        {
                            var labels = incoming.Split(',').Select(l => l.Trim()).ToList();
                            device.ButtonLabels = labels;
                            textBoxOutput.AppendText($"[INFO] Labels loaded ({labels.Count})\r\n");
                        }
                        else
                        {                            
                            textBoxOutput.AppendText($"[RECV] {incoming}\r\n");

                        }
                    }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Example: "Button 12" returns 12. Input without the word "Button" followed by whitespace
        /// and digits returns -1.
        /// </summary>
        private int ParseButtonIndex(string input)
        {
            var match = Regex.Match(input, @"Button\s+(\d+)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
            {
                return index;
            }
            return -1; // Not found
        }

        /// <summary>
        /// Draws a title bar for the borderless form. Docking lays out the last-added control
        /// first, so the close button sits at the far right with minimize to its left.
        /// </summary>
        private void BuildCustomHeader()
        {
            headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Color.FromArgb(45, 45, 45)
            };

            this.minimizeButton = new Button
            {
                Text = "—",
                Width = 40,
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = headerPanel.BackColor,
                ForeColor = Color.White
            };
            minimizeButton.FlatAppearance.BorderSize = 0;
            minimizeButton.Click += (s, e) =>
            {
                this.WindowState = FormWindowState.Minimized;
            };

            this.closeButton = new Button
            {
                Text = "✕",
                Width = 40,
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = headerPanel.BackColor,
                ForeColor = Color.White
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) => this.Close();

            headerPanel.Controls.Add(minimizeButton);
            headerPanel.Controls.Add(closeButton);

            this.Controls.Add(headerPanel);

            // Enable dragging the window by the header panel
            headerPanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // The mouse capture taken by the press is released first, so that Windows can
                    // begin its caption drag.
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
            };
        }

        /// <summary>
        /// AddArc uses radius as the bounding box size, so each corner is an arc of diameter 20, a
        /// 10-pixel corner radius. A new Region is built on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int radius = 20;
            var rect = this.ClientRectangle;
            var path = new System.Drawing.Drawing2D.GraphicsPath();

            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();

            this.Region = new Region(path);
        }

        /// <summary>
        /// The button is centred horizontally at x = 120 - 50 = 70 and placed at y = 120 - 50 = 70,
        /// ending 20 pixels above the tile's bottom edge. Its Tag carries the device to
        /// ConfigureButton_Click.
        /// </summary>
        private void AddDeviceTile(SimPanelDevice device, int x, int y)
        {

            var tile = new RoundedPanel
            {
                Width = TileWidth,
                Height = TileHeight,
                BackColor = Color.FromArgb(43, 43, 43),
                Location = new Point(x, y),
                CornerRadius = 16,
            };

            var label = new Label
            {
                Text = $"{device.Description}\n{device.PortName}",
                AutoSize = false,
                Width = 220,
                Height = 50,
                Location = new Point(TileMargin, TileMargin),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };

            var button = new Button
            {
                Text = "Configure",
                Width = 100,
                Height = 30,
                Location = new Point(TileWidth / 2 - 50, TileHeight - 50),
                Tag = device,
                BackColor = Color.FromArgb(46, 139, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += ConfigureButton_Click;

            tile.Controls.Add(label);
            tile.Controls.Add(button);
            this.panelDevices.Controls.Add(tile);
        }


        /// <summary>
        /// Tiles are laid out two per row, centred in the panel. Example: with a client width of
        /// 536, startX is (536 - 490) / 2 = 23, and three devices land at (23,10), (273,10) and
        /// (23,140).
        /// </summary>
        private void BuildDeviceTiles()
        {
            // Removes the previous tiles, so every call lays out the list again from the start.
            panelDevices.Controls.Clear();
            panelDevices.BackColor = Color.FromArgb(30, 30, 30);

            int panelWidth = panelDevices.ClientSize.Width;
            int rowWidth = TileWidth * TilesPerRow + TileMargin * (TilesPerRow - 1);
            int startX = (panelWidth - rowWidth) / 2;
            int x = startX;
            int y = TileMargin;
            int col = 0;

            for (int i = 0; i < connectedDevices.Count; i++)
            {
                AddDeviceTile(connectedDevices[i], x, y);
                x += TileWidth + TileMargin;
                col++;

                if (col >= TilesPerRow)
                {
                    col = 0;
                    x = startX;
                    y += TileHeight + TileMargin;
                }
            }
        }

        private void ConfigureButton_Click(object? sender, EventArgs e)
        {
            
            if (sender is Button button && button.Tag is SimPanelDevice device)
            {
                // The form is shown modally, and the using disposes it once ShowDialog returns.
                using var configForm = new SimLink.CustomizeLightingForm(device);
                configForm.ShowDialog();
            }
        }

        private void reconnectButton_Click(object? sender, EventArgs e)
        {
            simManager.TryInitialize();
            // If TryInitialize does not connect, the status label is cleared rather than showing a
            // failure.
            statusLabel.Text = simManager.IsConnected ? "Connected to MSFS" : "";
        }
        private void buttonFuelPump_Click(object? sender, EventArgs e)
        {
            if (simManager != null && simManager.IsConnected)
            {
                simManager.SendFuelPumpToggle();
                textBoxOutput.AppendText("? Sent FUEL_PUMP_TOGGLE command via SimManager\r\n");
            }
            else
            {
                textBoxOutput.AppendText("? SimConnect not initialized\r\n");
            }
        }


        /// <summary>
        /// The flag is set first, so DevicePort_DataReceived returns at once instead of reading
        /// from ports that are being closed. Ports are closed one at a time with a 150 ms pause
        /// after each, and all errors produce a single message box at the end.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            isShuttingDown = true;
            bool hadClosingErrors = false;

            foreach (var device in connectedDevices)
            {
                try
                {
                    if (device.Port != null && device.Port.IsOpen)
                    {
                        device.Port.Close();
                        device.Port.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    hadClosingErrors = true;
                    try
                    {
                        // BeginInvoke queues the log line without waiting, so one failing port
                        // does not hold up closing the others.
                        this.BeginInvoke(new Action(() =>
                        {
                            textBoxOutput.AppendText($"[ERROR] Closing {device.PortName}: {ex.Message}\r\n");
                        }));
                    }
                    catch { /* Ignore if textBox is gone, form may be closed */ }
                }

                // Small delay to let USB endpoints quiesce
                await Task.Delay(150);
            }

            // Locked because serial handlers may still be searching the list.
            lock (connectedDevices) connectedDevices.Clear();

            if (hadClosingErrors)
            {
                try
                {
                    MessageBox.Show(
                        "One or more SIM-PANEL devices did not close properly.\n\n" +
                        "For best results, connect devices directly to your PC's USB ports instead of using USB hubs.",
                        "USB Connection Tip",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                catch { /* Form is closing; ignore any UI error */ }
            }

            base.OnFormClosing(e);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        private void buttonAircraftTitle_Click(object sender, EventArgs e)
        {
            simManager.RequestAircraftTitle();
        }

        private void buttonSendEvent_Click(object sender, EventArgs e)
        {
            // The value must parse as an unsigned 32-bit integer: "5" is accepted, while "-1" or a
            // blank box shows the message.
            if (!string.IsNullOrWhiteSpace(this.textBoxEventName.Text) && UInt32.TryParse(this.textBoxEventValue.Text, out uint parsedValue))
            {
                simManager.HandleSimPanelEvent(this.textBoxEventName.Text, parsedValue, 0, 0, 0, 0);
            }
            else
            {
                MessageBox.Show("Please enter a valid event name and numeric value.");
            }
        }

        private void buttonMobiflight_Click(object sender, EventArgs e)
        {
            // If MobiflightBridge is null, the ?. call does nothing, so commands from the test
            // form are dropped without an error.
            new MobiFlightTestForm(command => simManager.MobiflightBridge?.SendMobiflightCommand(command)).Show();
        }

        private void buttonCopyOutput_Click(object sender, EventArgs e)
        {
            // Clipboard.SetText rejects empty text, so the check comes first.
            if (!string.IsNullOrWhiteSpace(textBoxOutput.Text))
            {
                Clipboard.SetText(textBoxOutput.Text);
                MessageBox.Show("Output copied to clipboard!", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("There is no text to copy.", "Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the designer controls. Several of them (the fuel pump, reconnect,
        /// send-event and Mobiflight controls) start hidden, and the form has no border, so
        /// BuildCustomHeader supplies the window chrome.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.textBoxOutput = new TextBox();
            this.buttonFuelPump = new Button();
            this.statusLabel = new Label();
            this.reconnectButton = new Button();
            this.panelDevices = new Panel();
            this.pictureBox1 = new PictureBox();
            this.panelDevicesHeader = new Panel();
            this.labelConnectedDevices = new Label();
            this.textBoxEventName = new TextBox();
            this.buttonSendEvent = new Button();
            this.textBoxEventValue = new TextBox();
            this.buttonMobiflight = new Button();
            this.labelVersion = new Label();
            this.buttonCopyOutput = new Button();
            ((System.ComponentModel.ISupportInitialize)this.pictureBox1).BeginInit();
            this.panelDevicesHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxOutput
            // 
            this.textBoxOutput.BackColor = Color.Black;
            this.textBoxOutput.ForeColor = Color.White;
            this.textBoxOutput.Location = new Point(0, 389);
            this.textBoxOutput.Margin = new Padding(3, 2, 3, 2);
            this.textBoxOutput.Multiline = true;
            this.textBoxOutput.Name = "textBoxOutput";
            this.textBoxOutput.ScrollBars = ScrollBars.Vertical;
            this.textBoxOutput.Size = new Size(538, 81);
            this.textBoxOutput.TabIndex = 0;
            // 
            // buttonFuelPump
            // 
            this.buttonFuelPump.Anchor = AnchorStyles.None;
            this.buttonFuelPump.Location = new Point(115, 474);
            this.buttonFuelPump.Margin = new Padding(3, 2, 3, 2);
            this.buttonFuelPump.Name = "buttonFuelPump";
            this.buttonFuelPump.Size = new Size(108, 21);
            this.buttonFuelPump.TabIndex = 2;
            this.buttonFuelPump.Text = "Toggle BATT.";
            this.buttonFuelPump.UseVisualStyleBackColor = true;
            this.buttonFuelPump.Visible = false;
            this.buttonFuelPump.Click += new EventHandler(this.buttonFuelPump_Click);
            // 
            // statusLabel
            // 
            this.statusLabel.BackColor = Color.Transparent;
            this.statusLabel.ForeColor = Color.White;
            this.statusLabel.Location = new Point(115, 502);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new Size(296, 31);
            this.statusLabel.TabIndex = 4;
            this.statusLabel.Text = "❌ Not Connected to MSFS";
            this.statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // reconnectButton
            // 
            this.reconnectButton.Anchor = AnchorStyles.None;
            this.reconnectButton.Location = new Point(221, 473);
            this.reconnectButton.Margin = new Padding(3, 2, 3, 2);
            this.reconnectButton.Name = "reconnectButton";
            this.reconnectButton.Size = new Size(164, 23);
            this.reconnectButton.TabIndex = 2;
            this.reconnectButton.Text = "Reconnect to MSFS";
            this.reconnectButton.UseVisualStyleBackColor = true;
            this.reconnectButton.Visible = false;
            this.reconnectButton.Click += new EventHandler(this.reconnectButton_Click);
            // 
            // panelDevices
            // 
            this.panelDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panelDevices.AutoScroll = true;
            this.panelDevices.BackColor = Color.FromArgb(30, 30, 30);
            this.panelDevices.BorderStyle = BorderStyle.FixedSingle;
            this.panelDevices.Location = new Point(0, 145);
            this.panelDevices.Name = "panelDevices";
            this.panelDevices.Size = new Size(538, 350);
            this.panelDevices.TabIndex = 10;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            this.pictureBox1.Location = new Point(101, 34);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(334, 77);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 12;
            this.pictureBox1.TabStop = false;
            // 
            // panelDevicesHeader
            // 
            this.panelDevicesHeader.BackColor = Color.FromArgb(43, 43, 43);
            this.panelDevicesHeader.Controls.Add(this.labelConnectedDevices);
            this.panelDevicesHeader.Location = new Point(0, 117);
            this.panelDevicesHeader.Name = "panelDevicesHeader";
            this.panelDevicesHeader.Size = new Size(538, 30);
            this.panelDevicesHeader.TabIndex = 13;
            // 
            // labelConnectedDevices
            // 
            this.labelConnectedDevices.AutoSize = true;
            this.labelConnectedDevices.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labelConnectedDevices.ForeColor = SystemColors.ControlLight;
            this.labelConnectedDevices.Location = new Point(26, 6);
            this.labelConnectedDevices.Name = "labelConnectedDevices";
            this.labelConnectedDevices.Size = new Size(140, 20);
            this.labelConnectedDevices.TabIndex = 0;
            this.labelConnectedDevices.Text = "Connected Devices";
            // 
            // textBoxEventName
            // 
            this.textBoxEventName.Location = new Point(12, 389);
            this.textBoxEventName.Name = "textBoxEventName";
            this.textBoxEventName.Size = new Size(355, 23);
            this.textBoxEventName.TabIndex = 16;
            this.textBoxEventName.Visible = false;
            // 
            // buttonSendEvent
            // 
            this.buttonSendEvent.Location = new Point(441, 389);
            this.buttonSendEvent.Name = "buttonSendEvent";
            this.buttonSendEvent.Size = new Size(73, 23);
            this.buttonSendEvent.TabIndex = 17;
            this.buttonSendEvent.Text = "SEND";
            this.buttonSendEvent.UseVisualStyleBackColor = true;
            this.buttonSendEvent.Visible = false;
            this.buttonSendEvent.Click += new EventHandler(this.buttonSendEvent_Click);
            // 
            // textBoxEventValue
            // 
            this.textBoxEventValue.Location = new Point(375, 389);
            this.textBoxEventValue.Name = "textBoxEventValue";
            this.textBoxEventValue.Size = new Size(60, 23);
            this.textBoxEventValue.TabIndex = 18;
            this.textBoxEventValue.Visible = false;
            // 
            // buttonMobiflight
            // 
            this.buttonMobiflight.Location = new Point(12, 360);
            this.buttonMobiflight.Name = "buttonMobiflight";
            this.buttonMobiflight.Size = new Size(75, 23);
            this.buttonMobiflight.TabIndex = 19;
            this.buttonMobiflight.Text = "Mobiflight";
            this.buttonMobiflight.UseVisualStyleBackColor = true;
            this.buttonMobiflight.Visible = false;
            this.buttonMobiflight.Click += new EventHandler(this.buttonMobiflight_Click);
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.BackColor = Color.Transparent;
            this.labelVersion.ForeColor = Color.White;
            this.labelVersion.Location = new Point(12, 510);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new Size(45, 15);
            this.labelVersion.TabIndex = 20;
            this.labelVersion.Text = "Version";
            // 
            // buttonCopyOutput
            // 
            this.buttonCopyOutput.Location = new Point(391, 473);
            this.buttonCopyOutput.Name = "buttonCopyOutput";
            this.buttonCopyOutput.Size = new Size(123, 23);
            this.buttonCopyOutput.TabIndex = 21;
            this.buttonCopyOutput.Text = "Copy to Clipboard";
            this.buttonCopyOutput.UseVisualStyleBackColor = true;
            this.buttonCopyOutput.Click += new EventHandler(this.buttonCopyOutput_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Black;
            this.ClientSize = new Size(538, 533);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.panelDevicesHeader);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.panelDevices);
            this.Controls.Add(this.buttonFuelPump);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.reconnectButton);
            this.Controls.Add(this.textBoxEventValue);
            this.Controls.Add(this.buttonSendEvent);
            this.Controls.Add(this.textBoxEventName);
            this.Controls.Add(this.buttonMobiflight);
            this.Controls.Add(this.textBoxOutput);
            this.Controls.Add(this.buttonCopyOutput);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SIM-LINK Control Panel";
            ((System.ComponentModel.ISupportInitialize)this.pictureBox1).EndInit();
            this.panelDevicesHeader.ResumeLayout(false);
            this.panelDevicesHeader.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Holds one identified device: its open port, the fields parsed from its ident line, the
        /// labels from get_labels, and the most recent $EVENT button data.
        /// </summary>
        public class SimPanelDevice
        {
            public string PortName { get; set; }
            public SerialPort Port { get; set; }
            public string Description { get; set; }
            public int Product { get; set; }
            public string Firmware { get; set; }
            public int DeviceID { get; set; }
            /// <summary>
            /// Holds the byte from ParseIdentString, so its value is always 0 to 255.
            /// </summary>
            public int Capabilities { get; set; }
            public List<string> ButtonLabels { get; set; } = new();
            /// <summary>
            /// Stays -1 until the first parsed $EVENT line for this device.
            /// </summary>
            public int LastPressedIndex { get; set; } = -1;
            public bool CurrentButtonSupportsModes { get; set; } = false;
            public bool CurrentButtonSupportsActive { get; set; } = false;
        }

        /// <summary>
        /// Clips the panel to a rounded shape and paints its background along the same outline.
        /// </summary>
        public class RoundedPanel : Panel
        {
            public int CornerRadius { get; set; } = 30;
            public RoundedPanel()
            {
                this.BackColor = Color.FromArgb(43, 43, 43);  // Set default in constructor
                // The clip region is recomputed only on resize, so it uses whatever CornerRadius
                // is set at that moment.
                this.Resize += (s, e) => UpdateRegion(); // Re-apply shape when resized
            }

            private void UpdateRegion()
            {
                var rect = this.ClientRectangle;
                int radius = this.CornerRadius;

                var path = new GraphicsPath();
                path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
                path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
                path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();

                this.Region = new Region(path);
            }

            /// <summary>
            /// Anti-aliasing smooths the painted rounded edge, which the Region clip alone would
            /// draw jagged.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                using (var brush = new SolidBrush(this.BackColor))
                {
                    var rect = this.ClientRectangle;
                    int radius = this.CornerRadius;
                    using var path = new GraphicsPath();
                    path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
                    path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
                    path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
                    path.CloseFigure();

                    e.Graphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// The field order must match the native left, right, top, bottom layout, because the
        /// struct is passed by ref to DwmExtendFrameIntoClientArea.
        /// </summary>
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }
    }
}
