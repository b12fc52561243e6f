/*
 * A coordinate system given as WKT or as an EPSG code, and the transform of x, y between two of
 * them. Unknown stands for a projection that was never set.
 */
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ThreeDML
{
    /// <summary>
    /// The projection of a project or of a data source.
    /// </summary>
    public class Projection
    {
        /// <summary>
        /// No projection; its WKT is null.
        /// </summary>
        public static readonly Projection Unknown = new Projection((CoordinateSystem)null);

        private readonly CoordinateSystem _coordinateSystem;

        public Projection(string wkt)
            : this((CoordinateSystem)new CoordinateSystemFactory().CreateFromWkt(wkt))
        {
        }

        /// <summary>
        /// The projection of an EPSG code; EPSG:4326 (WGS 84) is the one known.
        /// </summary>
        public Projection(int epsg)
            : this(epsg == 4326 ? GeographicCoordinateSystem.WGS84 : throw new NotSupportedException("EPSG:" + epsg))
        {
        }

        private Projection(CoordinateSystem coordinateSystem)
        {
            _coordinateSystem = coordinateSystem;
        }

        public string WKT
        {
            get { return _coordinateSystem?.WKT; }
        }

        /// <summary>
        /// The transform of x, y from this projection into the target one.
        /// </summary>
        public Func<double, double, double[]> TransformTo(Projection target)
        {
            if (WKT == target.WKT)
                return (x, y) => new[] { x, y };
            var transform = new CoordinateTransformationFactory()
                .CreateFromCoordinateSystems(_coordinateSystem, target._coordinateSystem).MathTransform;
            return (x, y) =>
            {
                var point = transform.Transform(x, y);
                return new[] { point.x, point.y };
            };
        }
    }
}
