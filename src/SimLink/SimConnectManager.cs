/*
 * Wraps one SimConnect session bound to the main window's handle; the sim's replies are pumped by
 * handing each window message to ProcessSimConnectMessage. Opening a session maps every EVENT
 * member to the sim event of the same name in one highest-priority group, defines the aircraft
 * TITLE request and builds a MobiflightBridge over the same session. A COMException while opening
 * leaves the manager disconnected. Close resets the session and the bridge to null, so IsConnected
 * is the one test of a live session. A quit message or a receive failure also raises
 * OnSimConnectDisconnected.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;

namespace SimLink
{
    /// <summary>
    /// Owns the SimConnect session of the main window: SIM-PANEL events go to the sim as the events
    /// of the same name, and the sim's messages arrive through the window's message loop.
    /// </summary>
    public class SimConnectManager
    {
        /// <summary>
        /// User message id handed to SimConnect when the session opens, and the only message
        /// ProcessSimConnectMessage acts on. It is WM_USER (0x0400) plus 2.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;

        private enum DEFINITION { AircraftTitle }
        private enum REQUEST { AircraftTitle }

        private readonly IntPtr handle;
        private SimConnect simConnect;

        public Action OnSimConnectDisconnected;

        public MobiflightBridge MobiflightBridge { get; private set; }

        public bool IsConnected => simConnect != null;

        public SimConnectManager(IntPtr handle)
        {
            this.handle = handle;
            TryInitialize();
        }

        /// <summary>
        /// Opens a new session, closing any open one. Without a running sim it stays disconnected.
        /// </summary>
        public void TryInitialize()
        {
            // Disposes any earlier session first, so repeated calls never leave two open.
            Close();
            try
            {
                // The new session is stored only after all setup succeeds, so a COMException
                // anywhere leaves simConnect null and IsConnected false.
                var sim = new SimConnect("SIM-LINK Control Panel", handle, WM_USER_SIMCONNECT, null, 0);
                sim.OnRecvQuit += (sender, data) => Disconnect();
                sim.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;

                // The member's ToString is the sim event name mapped, so every EVENT member must
                // be spelled exactly as the sim event.
                foreach (EVENT ev in Enum.GetValues(typeof(EVENT)))
                {
                    sim.MapClientEventToSimEvent(ev, ev.ToString());
                    sim.AddClientEventToNotificationGroup(GROUP.PRIORITY_HIGHEST, ev, false);
                }
                sim.SetNotificationGroupPriority(GROUP.PRIORITY_HIGHEST, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);

                sim.AddToDataDefinition(DEFINITION.AircraftTitle, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
                // SIM_STRING is the struct the TITLE reply is read into, and
                // SimConnect_OnRecvSimobjectData casts dwData[0] to it.
                sim.RegisterDataDefineStruct<SIM_STRING>(DEFINITION.AircraftTitle);

                MobiflightBridge = new MobiflightBridge(sim);
                simConnect = sim;
            }
            catch (COMException)
            {
            }
        }

        public void TryReconnect()
        {
            if (!IsConnected)
                TryInitialize();
        }

        public void ProcessSimConnectMessage(Message m)
        {
            // Other messages, and messages that arrive while disconnected, are ignored, so every
            // window message can be passed here.
            if (m.Msg != WM_USER_SIMCONNECT || simConnect == null)
                return;
            try
            {
                simConnect.ReceiveMessage();
            }
            catch (COMException)
            {
                // A receive failure counts as a lost sim: the session is closed and listeners are
                // told.
                Disconnect();
            }
        }

        /// <summary>
        /// Sends the EVENT of that name with its five values; any other name is not sent.
        /// </summary>
        public void HandleSimPanelEvent(string eventName, uint data0, uint data1, uint data2, uint data3, uint data4)
        {
            // IsDefined with a string matches member names exactly and case-sensitively, so
            // "strobes_on" or "5" is dropped without error.
            if (simConnect == null || !Enum.IsDefined(typeof(EVENT), eventName))
                return;
            var ev = (EVENT)Enum.Parse(typeof(EVENT), eventName);
            simConnect.TransmitClientEvent_EX1(SimConnect.SIMCONNECT_OBJECT_ID_USER, ev, GROUP.PRIORITY_HIGHEST,
                SIMCONNECT_EVENT_FLAG.DEFAULT, data0, data1, data2, data3, data4);
        }

        public void SendFuelPumpToggle()
        {
            // Goes through the same name check, so nothing is sent while disconnected.
            HandleSimPanelEvent(nameof(EVENT.TOGGLE_ELECT_FUEL_PUMP1), 0, 0, 0, 0, 0);
        }

        public void RequestAircraftTitle()
        {
            // Does nothing while disconnected. The answer arrives later through the window's
            // message loop and is shown by SimConnect_OnRecvSimobjectData.
            simConnect?.RequestDataOnSimObject(REQUEST.AircraftTitle, DEFINITION.AircraftTitle, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }

        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if ((REQUEST)data.dwRequestID == REQUEST.AircraftTitle)
                MessageBox.Show(((SIM_STRING)data.dwData[0]).Value, "Aircraft");
        }

        private void Disconnect()
        {
            Close();
            // Runs after Close, so handlers already see IsConnected false.
            OnSimConnectDisconnected?.Invoke();
        }

        private void Close()
        {
            // Close itself raises no callback. Only Disconnect does, so the reset at the start of
            // TryInitialize notifies nobody.
            simConnect?.Dispose();
            simConnect = null;
            MobiflightBridge = null;
        }
    }
}
