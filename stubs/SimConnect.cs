// Stand-in for the simulator's managed SimConnect API, for machines without Microsoft Flight Simulator.
// It has only the members that this program calls, in the real API's shapes. The stand-in sim runs
// when SIMCONNECT_STANDIN_AIRCRAFT names the aircraft it has loaded; it prints each event and client
// data it receives, and answers data requests from that aircraft.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0 }
    public enum SIMCONNECT_DATATYPE { STRING256 = 7 }
    public enum SIMCONNECT_PERIOD { ONCE = 1 }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }
    public enum SIMCONNECT_CLIENT_DATA_SET_FLAG { DEFAULT = 0 }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;

        // The stand-in sim never quits while the program runs.
        public event RecvQuitEventHandler OnRecvQuit { add { } remove { } }
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;

        private readonly string aircraft;
        private readonly IntPtr hWnd;
        private readonly uint userEventWin32;
        private readonly Queue<SIMCONNECT_RECV_SIMOBJECT_DATA> messages = new Queue<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        private readonly Dictionary<Enum, string> simEvents = new Dictionary<Enum, string>();
        private readonly Dictionary<Enum, string> clientDataNames = new Dictionary<Enum, string>();
        private readonly Dictionary<Enum, uint> clientDataSizes = new Dictionary<Enum, uint>();
        private readonly Dictionary<Enum, List<string>> dataDefinitions = new Dictionary<Enum, List<string>>();
        private readonly Dictionary<Enum, Type> definedStructs = new Dictionary<Enum, Type>();

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            aircraft = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN_AIRCRAFT");
            if (string.IsNullOrEmpty(aircraft))
                throw new COMException("The simulator is not running.", unchecked((int)0x80004005));
            this.hWnd = hWnd;
            userEventWin32 = UserEventWin32;
        }

        public void ReceiveMessage()
        {
            while (messages.Count > 0)
                OnRecvSimobjectData?.Invoke(this, messages.Dequeue());
        }

        /// <summary>
        /// Only drops the queued replies in this stub; the real SimConnect.Dispose closes the
        /// connection to the sim.
        /// </summary>
        public void Dispose() => messages.Clear();

        public void MapClientEventToSimEvent(Enum EventID, string EventName) => simEvents[EventID] = EventName;

        /// <summary>
        /// Empty in this stub; the real call adds the event to the notification group.
        /// </summary>
        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable) { }

        /// <summary>
        /// Empty in this stub; the real call sets the group's priority.
        /// </summary>
        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority) { }

        public void TransmitClientEvent_EX1(uint ObjectID, Enum EventID, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags,
            uint dwData0, uint dwData1, uint dwData2, uint dwData3, uint dwData4)
        {
            // Only prints the mapped name and values instead of sending the event to a sim. An
            // event that was never mapped throws KeyNotFoundException here.
            Console.WriteLine($"[sim] {simEvents[EventID]} {dwData0} {dwData1} {dwData2} {dwData3} {dwData4}");
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            if (!dataDefinitions.TryGetValue(DefineID, out var datums))
                dataDefinitions[DefineID] = datums = new List<string>();
            datums.Add(DatumName);
        }

        public void RegisterDataDefineStruct<T>(Enum dwID) => definedStructs[dwID] = typeof(T);

        /// <summary>
        /// The object, period, flag and timing arguments are ignored. This stub posts a single
        /// reply built from the aircraft variable rather than from a running sim.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
            SIMCONNECT_DATA_REQUEST_FLAG Flags, uint dwOrigin, uint dwInterval, uint dwLimit)
        {
            // Every datum is a STRING256: the TITLE slot holds the loaded aircraft, the others stay empty.
            var datums = dataDefinitions[DefineID];
            var bytes = new byte[datums.Count * 256];
            int title = datums.IndexOf("TITLE");
            if (title >= 0)
                System.Text.Encoding.ASCII.GetBytes(aircraft, 0, Math.Min(aircraft.Length, 255), bytes, title * 256);
            Post(new SIMCONNECT_RECV_SIMOBJECT_DATA
            {
                dwRequestID = Convert.ToUInt32(RequestID),
                dwData = new[] { FromBytes(bytes, definedStructs[DefineID]) }
            });
        }

        public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID) => clientDataNames[ClientDataID] = szClientDataName;

        public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID)
        {
            clientDataSizes[DefineID] = dwOffset + dwSizeOrType;
        }

        public void SetClientData(Enum ClientDataID, Enum DefineID, SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, uint dwReserved, object pDataSet)
        {
            var bytes = new byte[clientDataSizes[DefineID]];
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(bytes.Length, Marshal.SizeOf(pDataSet)));
            try
            {
                Marshal.StructureToPtr(pDataSet, buffer, false);
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            int end = Array.IndexOf(bytes, (byte)0);
            string text = System.Text.Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
            Console.WriteLine($"[sim] {clientDataNames[ClientDataID]}: {text}");
        }

        private static object FromBytes(byte[] bytes, Type type)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(bytes.Length, Marshal.SizeOf(type)));
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Like the real one, tells the client's window that a message is waiting.
        private void Post(SIMCONNECT_RECV_SIMOBJECT_DATA message)
        {
            messages.Enqueue(message);
            var window = Control.FromHandle(hWnd);
            var wndProc = window.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            var notice = Message.Create(hWnd, (int)userEventWin32, IntPtr.Zero, IntPtr.Zero);
            window.BeginInvoke(new Action(() => wndProc.Invoke(window, new object[] { notice })));
        }
    }
}
