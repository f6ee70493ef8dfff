/*
 * Declares shared interop identifiers and fixed-layout string structs: an event list, a priority
 * group, paired definition and data ids, and three structs that each marshal one string as an
 * inline 256-character buffer.
 */
using System.Runtime.InteropServices;

public struct SIM_STRING
{
    /// <summary>
    /// ByValTStr embeds the string inline; the last of the 256 characters holds the terminator, so
    /// longer values are truncated.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Value;
}

public enum EVENT
{
    /// <summary>
    /// Members take 0, 1, 2… in declaration order, so inserting one renumbers all that follow.
    /// </summary>
    MASTER_BATTERY_SET,
    ALTERNATOR_SET,
    AVIONICS_MASTER_1_SET,
    AVIONICS_MASTER_2_SET,
    ELECT_FUEL_PUMP1_SET,
    ELECT_FUEL_PUMP2_SET,
    PITOT_HEAT_SET,
    PROPELLER_DEICE_SET,
    BEACON_LIGHTS_SET,
    NAV_LIGHTS_SET,
    STROBES_OFF,
    STROBES_ON,
    CABIN_LIGHTS_SET,
    TAXI_LIGHTS_SET,
    LANDING_LIGHTS_SET,
    WING_LIGHTS_SET,
    PANEL_LIGHTS_SET,
    TOGGLE_ELECT_FUEL_PUMP1,
    MAGNETO1_OFF,
    MAGNETO1_RIGHT,
    MAGNETO1_LEFT,
    MAGNETO1_BOTH,
    MAGNETO1_START,
    MAGNETO1_DECR,
    MAGNETO1_INCR,
    MAGNETO2_OFF,
    MAGNETO2_START,
    MAGNETO2_DECR,
    MAGNETO2_INCR,
}

enum GROUP
{
    PRIORITY_HIGHEST = 1
}

public enum CLIENT_DEFINITION_ID
{
    MOBIFLIGHT_COMMAND_DEF = 1,
}

public enum CLIENT_DATA_ID
{
    MOBIFLIGHT_COMMAND = 1,
}

#region MSFS SimVars to MF Facade
public enum MOBIFLIGHT_DEFINITION_ID
{
    MF_COMMAND_DEF = 100,
}

public enum MOBIFLIGHT_DATA_ID
{
    MF_COMMAND_DATA = 100,
}

/// <summary>
/// Pack = 1 removes padding, so the struct is exactly the character buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MobiFlightCommandStruct
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public System.String Command;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MobiFlightCommand
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Command;
};
#endregion
