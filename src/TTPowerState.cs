using System.Globalization;
using UnityEngine;

/// <summary>
/// Thermal state and Low Power Mode of the device.
///
/// This build reports unknown (-1) for both.
/// </summary>
public static class TTPowerState
{
    /// <summary>NSProcessInfoThermalState: nominal=0, fair=1, serious=2, critical=3.</summary>
    public const int ThermalSerious = 2;

    public static int ThermalState()
    {
        // Always unknown here, so the serious-or-worse test in IsConstrained never holds on this
        // path.
        return -1;
    }

    public static int LowPowerMode()
    {
        // Unknown rather than off: IsConstrained only treats exactly 1 as Low Power Mode on.
        return -1;
    }

    public static bool IsConstrained()
    {
        // With both readings at -1 this is always false.
        return ThermalState() >= ThermalSerious || LowPowerMode() == 1;
    }

    public static string ThermalStateText( int theState )
    {
        switch ( theState )
        {
            case 0: return "nominal";
            case 1: return "fair";
            case 2: return "serious";
            case 3: return "critical";
        }
        // Negative means unknown and gives an empty string; any other unlisted state prints as its
        // number, e.g. 7 gives "7".
        return theState < 0 ? "" : theState.ToString( CultureInfo.InvariantCulture );
    }
}
