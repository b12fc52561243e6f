/*
 * A mesh data source: one OBJ file whose vertices are in its own projection, or in the project's
 * when it has none. Its x, y are moved into the project's projection as they are.
 */
namespace ThreeDML
{
    /// <summary>
    /// One OBJ mesh to store in the 3DML.
    /// </summary>
    public class DataSourceMesh
    {
        private readonly string _path;
        private readonly string _title;
        private readonly Projection _projection;

        public DataSourceMesh(string path, string title, Projection projection)
        {
            _path = path;
            _title = title;
            _projection = projection;
        }

        /// <summary>
        /// Reads the mesh, in the target projection.
        /// </summary>
        public ObjMesh GetMesh(Projection target)
        {
            var mesh = ObjMesh.Read(_path);
            mesh.Title = _title;
            var toTarget = (_projection ?? target).TransformTo(target);
            foreach (var v in mesh.Vertices)
            {
                var xy = toTarget(v[0], v[1]);
                v[0] = xy[0];
                v[1] = xy[1];
            }
            return mesh;
        }
    }
}
