/*
 * Reads the meshes of one project whose index box meets a given box. Boxes that only touch count
 * as meeting.
 */
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace ThreeDML.Db
{
    /// <summary>
    /// A row of the Mesh table with its row of the MeshIndex table.
    /// </summary>
    public class MeshRecord
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public byte[] Data { get; set; }
        public Box3D Box { get; set; }
    }

    /// <summary>
    /// Reads the meshes of a project through the mesh index.
    /// </summary>
    public class MeshAndIndexDbReader
    {
        private const string InBox = " FROM Mesh m JOIN MeshIndex i ON i.Id = m.Id WHERE m.ProjectId = @p0" +
            " AND i.MinX <= @p1 AND i.MaxX >= @p2 AND i.MinY <= @p3 AND i.MaxY >= @p4 AND i.MinZ <= @p5 AND i.MaxZ >= @p6";

        private readonly DbDriver _driver;
        private readonly Project3DML _project;

        public MeshAndIndexDbReader(DbDriver driver, Project3DML project)
        {
            _driver = driver;
            _project = project;
        }

        /// <summary>
        /// The summed byte length of the Data of the meshes that meet the box.
        /// </summary>
        public long GetMeshSizes(Box3D box)
        {
            using (var connection = _driver.Open())
                return (long)Query(connection, "SELECT IFNULL(SUM(LENGTH(m.Data)), 0)", box).ExecuteScalar();
        }

        /// <summary>
        /// The meshes that meet the box, in the order of their Id.
        /// </summary>
        public IList<MeshRecord> GetMeshes(Box3D box)
        {
            var meshes = new List<MeshRecord>();
            using (var connection = _driver.Open())
            using (var reader = Query(connection, "SELECT m.Id, m.Title, m.Data, i.MinX, i.MaxX, i.MinY, i.MaxY, i.MinZ, i.MaxZ", box, " ORDER BY m.Id").ExecuteReader())
            {
                while (reader.Read())
                    meshes.Add(new MeshRecord
                    {
                        Id = reader.GetInt64(0),
                        Title = reader[1] as string,
                        Data = (byte[])reader[2],
                        Box = new Box3D
                        {
                            MinX = reader.GetDouble(3), MaxX = reader.GetDouble(4),
                            MinY = reader.GetDouble(5), MaxY = reader.GetDouble(6),
                            MinZ = reader.GetDouble(7), MaxZ = reader.GetDouble(8)
                        }
                    });
            }
            return meshes;
        }

        private SqliteCommand Query(SqliteConnection connection, string select, Box3D box, string order = "")
        {
            return DbDriver.Command(connection, select + InBox + order, _project.Id,
                box.MaxX, box.MinX, box.MaxY, box.MinY, box.MaxZ, box.MinZ);
        }
    }
}
