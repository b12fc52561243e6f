/*
 * Lists the units a caller may use for altitude offsets. With no explicit values, Meters is 0 and
 * Yards is 5.
 */
using System.Runtime.InteropServices;

namespace _3DML.Api
{
    /// <summary>
    /// Unit used for negative and positive altitude offsets.
    /// </summary>
    [ComVisible(true)]
    public enum AltitudeUnitTypeCode
    {
        Meters,
        Feet,
        Centimeters,
        Decimeters,
        Inches,
        Yards,
    }
}
