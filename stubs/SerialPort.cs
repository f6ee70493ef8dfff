// Stand-in for the serial driver's receive events: Mono never raises SerialPort.DataReceived on
// Linux. While the port is open, this raises DataReceived whenever bytes are waiting, as Windows'
// serial driver does. It lies in the program's own namespace, so MainForm's SerialPort is this one.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace SimControlPanel
{
    public class SerialPort : System.IO.Ports.SerialPort
    {
        public SerialPort(string portName, int baudRate) : base(portName, baudRate) { }

        public new event SerialDataReceivedEventHandler DataReceived;

        public new void Open()
        {
            base.Open();
            new Thread(RaiseDataReceived) { IsBackground = true }.Start();
        }

        private void RaiseDataReceived()
        {
            var chars = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
            try
            {
                while (IsOpen)
                {
                    if (BytesToRead > 0)
                        DataReceived?.Invoke(this, chars);
                    Thread.Sleep(10);
                }
            }
            catch (Exception) when (!IsOpen)
            {
                // The port was closed while it was being read.
            }
        }
    }
}
