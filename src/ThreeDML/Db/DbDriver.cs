/*
 * Opens a 3DML database. A local 3DML is one SQLite file; a 3DML on a server is fetched over HTTP
 * into a temporary file once, then read as SQLite. Create writes a new, empty 3DML with the schema
 * below, in place of any file at the path.
 */
using System;
using System.IO;
using System.Net;
using Mono.Data.Sqlite;

namespace ThreeDML.Db
{
    /// <summary>
    /// Locates a 3DML database and opens connections to it.
    /// </summary>
    public class DbDriver
    {
        private const string Schema =
            "CREATE TABLE Project (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT, ProjectionWKT TEXT);" +
            "CREATE TABLE Mesh (Id INTEGER PRIMARY KEY, ProjectId INTEGER NOT NULL, Title TEXT, Data BLOB NOT NULL);" +
            "CREATE VIRTUAL TABLE MeshIndex USING rtree(Id, MinX, MaxX, MinY, MaxY, MinZ, MaxZ);";

        private readonly Lazy<string> _path;
        private readonly bool _readOnly;

        private DbDriver(Func<string> locate, bool readOnly)
        {
            _path = new Lazy<string>(locate);
            _readOnly = readOnly;
        }

        /// <summary>
        /// A local 3DML file.
        /// </summary>
        public static DbDriver SQLite(string path, bool readOnly = true)
        {
            return new DbDriver(() => path, readOnly);
        }

        /// <summary>
        /// The 3DML that a server serves at the URL; it is fetched when first opened.
        /// </summary>
        public static DbDriver SFS(string url)
        {
            return new DbDriver(() =>
            {
                var file = Path.GetTempFileName();
                using (var client = new WebClient())
                    client.DownloadFile(url, file);
                return file;
            }, true);
        }

        /// <summary>
        /// Opens the existing 3DML.
        /// </summary>
        public SqliteConnection Open()
        {
            var path = _path.Value;
            if (!File.Exists(path))
                throw new FileNotFoundException("3DML file not found: " + path, path);
            var connection = new SqliteConnection("Data Source=" + path + (_readOnly ? ";Read Only=True" : ""));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Writes a new, empty 3DML and opens it.
        /// </summary>
        public SqliteConnection Create()
        {
            File.Delete(_path.Value);
            SqliteConnection.CreateFile(_path.Value);
            var connection = Open();
            Command(connection, Schema).ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// A command whose values are bound to @p0, @p1, ... in order; null binds NULL.
        /// </summary>
        public static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }
    }
}
