/*
 * Reads the projects of a 3DML. Each project has a name, a description and the WKT of the
 * projection its meshes are stored in.
 */
using System.Collections.Generic;

namespace ThreeDML.Db
{
    /// <summary>
    /// One row of the Project table.
    /// </summary>
    public class Project3DML
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProjectionWKT { get; set; }
    }

    /// <summary>
    /// Reads the Project table.
    /// </summary>
    public class Project3DMLRepository
    {
        private readonly DbDriver _driver;

        public Project3DMLRepository(DbDriver driver)
        {
            _driver = driver;
        }

        /// <summary>
        /// Every project, in the order of its Id.
        /// </summary>
        public IList<Project3DML> GetProjects()
        {
            var projects = new List<Project3DML>();
            using (var connection = _driver.Open())
            using (var reader = DbDriver.Command(connection, "SELECT Id, Name, Description, ProjectionWKT FROM Project ORDER BY Id").ExecuteReader())
            {
                while (reader.Read())
                    projects.Add(new Project3DML
                    {
                        Id = reader.GetInt64(0),
                        Name = reader[1] as string,
                        Description = reader[2] as string,
                        ProjectionWKT = reader[3] as string
                    });
            }
            return projects;
        }
    }
}
