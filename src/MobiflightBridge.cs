/*
 * Sends command strings to the MobiFlight WASM module through SimConnect client data. The
 * constructor registers the named client-data area and its definition once, and each
 * SendMobiflightCommand call then writes a MobiFlightCommand struct into that area.
 */
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// MobiFlight injection class.
public class MobiflightBridge {
    private readonly SimConnect simConnect;

    public MobiflightBridge(SimConnect simConnect) {
        this.simConnect = simConnect;
        InitializeMobiflightCommandChannel(); // Register command string channel
    }

    // Register the MobiFlight.Command channel + data struct
    private void InitializeMobiflightCommandChannel() {
        simConnect.MapClientDataNameToID("MobiFlight.Command", CLIENT_DATA_ID.MOBIFLIGHT_COMMAND);
        // Maps one 256-byte block, starting at offset 0, onto this definition ID.
        simConnect.AddToClientDataDefinition(CLIENT_DEFINITION_ID.MOBIFLIGHT_COMMAND_DEF, 0, 256, 0, 0);
        simConnect.RegisterDataDefineStruct<MobiFlightCommand>(CLIENT_DEFINITION_ID.MOBIFLIGHT_COMMAND_DEF);
    }

    // Send command string to MobiFlight WASM
    public void SendMobiflightCommand(string command) {
        MobiFlightCommand payload = new MobiFlightCommand  {
            Command = command
        };
        // The modal box blocks here, so the client data is written only after the dialog is
        // closed.
        MessageBox.Show(command);
        simConnect.SetClientData(CLIENT_DATA_ID.MOBIFLIGHT_COMMAND, CLIENT_DEFINITION_ID.MOBIFLIGHT_COMMAND_DEF, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, (uint)Marshal.SizeOf(typeof(MobiFlightCommand)), payload);
    }
}
