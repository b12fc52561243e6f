/*
 * The height of the ground at a point, for models placed relative to the terrain.
 */
namespace ThreeDML
{
    /// <summary>
    /// Gives the ground height at a point of the project's projection.
    /// </summary>
    public interface IAltitudeService
    {
        double GetAltitude(double x, double y);
    }
}
