/*
 * Writes a new 3DML in one transaction: nothing of it is kept unless Commit is called before the
 * writer is disposed.
 */
using System;
using Mono.Data.Sqlite;

namespace ThreeDML.Db
{
    /// <summary>
    /// Adds projects and meshes, with their index rows, to a new 3DML.
    /// </summary>
    public class Db3DMLWriter : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly SqliteTransaction _transaction;

        public Db3DMLWriter(DbDriver target)
        {
            _connection = target.Create();
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Adds the project, under its Id unless that is 0, and returns its Id.
        /// </summary>
        public long AddProject(Project3DML project)
        {
            return Insert("INSERT INTO Project (Id, Name, Description, ProjectionWKT) VALUES (@p0, @p1, @p2, @p3)",
                project.Id == 0 ? (object)null : project.Id, project.Name, project.Description, project.ProjectionWKT);
        }

        /// <summary>
        /// Adds the mesh to the project, under its Id unless that is 0, with its index row.
        /// </summary>
        public void AddMesh(long projectId, MeshRecord mesh)
        {
            var id = Insert("INSERT INTO Mesh (Id, ProjectId, Title, Data) VALUES (@p0, @p1, @p2, @p3)",
                mesh.Id == 0 ? (object)null : mesh.Id, projectId, mesh.Title, mesh.Data);
            var box = mesh.Box;
            DbDriver.Command(_connection, "INSERT INTO MeshIndex VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                id, box.MinX, box.MaxX, box.MinY, box.MaxY, box.MinZ, box.MaxZ).ExecuteNonQuery();
        }

        /// <summary>
        /// Keeps what was added.
        /// </summary>
        public void Commit()
        {
            _transaction.Commit();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private long Insert(string sql, params object[] values)
        {
            DbDriver.Command(_connection, sql, values).ExecuteNonQuery();
            return (long)DbDriver.Command(_connection, "SELECT last_insert_rowid()").ExecuteScalar();
        }
    }
}
