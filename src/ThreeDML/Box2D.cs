/*
 * Axis-aligned boxes in a project's coordinates. The extractor gives a rectangle; the store
 * searches its mesh index with the box that spans every height above and below it.
 */
namespace ThreeDML
{
    /// <summary>
    /// A rectangle.
    /// </summary>
    public class Box2D
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        /// <summary>
        /// The box over this rectangle that spans every Z.
        /// </summary>
        public Box3D ToBox3D()
        {
            return new Box3D { MinX = MinX, MinY = MinY, MaxX = MaxX, MaxY = MaxY, MinZ = double.MinValue, MaxZ = double.MaxValue };
        }
    }

    /// <summary>
    /// A box in space.
    /// </summary>
    public class Box3D : Box2D
    {
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
    }
}
