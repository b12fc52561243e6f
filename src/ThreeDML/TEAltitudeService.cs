/*
 * Asks the terrain of a running globe (an SGWorld object, reached late-bound) for the ground
 * height at a point.
 */
namespace ThreeDML
{
    /// <summary>
    /// The ground height of an SGWorld object's terrain.
    /// </summary>
    public class TEAltitudeService : IAltitudeService
    {
        private readonly dynamic _sgworld;

        public TEAltitudeService(object sgworld)
        {
            _sgworld = sgworld;
        }

        public double GetAltitude(double x, double y)
        {
            return (double)_sgworld.Terrain.GetGroundHeight(x, y);
        }
    }
}
