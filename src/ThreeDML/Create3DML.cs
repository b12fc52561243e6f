/*
 * Builds a 3DML: one Project row with the name, description and projection, and one mesh with its
 * index row for each placed model and each mesh of the data sources, in the project's projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThreeDML.Db;

namespace ThreeDML
{
    /// <summary>
    /// The creation of a 3DML from model layers and meshes.
    /// </summary>
    public class Create3DML
    {
        public Projection Projection { get; set; } = Projection.Unknown;
        public string Description { get; set; }
        public string ProjectName { get; set; }
        public string TargetFile { get; set; }
        public List<DataSourceModels> ModelsLayersSources { get; } = new List<DataSourceModels>();
        public List<DataSourceMesh> MeshLayerSources { get; } = new List<DataSourceMesh>();
        public SynchronizationToken SynchronizationToken { get; set; }

        /// <summary>
        /// Writes TargetFile on the thread pool; the task faults on an error or an abort.
        /// </summary>
        public Task ExecuteAsync()
        {
            return Task.Run(() =>
            {
                var items = ModelsLayersSources.SelectMany(s => s.GetMeshes(Projection))
                    .Concat(MeshLayerSources.Select(s => (Func<ObjMesh>)(() => s.GetMesh(Projection)))).ToList();
                SynchronizationToken.BuildProgressStatus.Start(items.Count);
                using (var writer = new Db3DMLWriter(DbDriver.SQLite(TargetFile, false)))
                {
                    var projectId = writer.AddProject(new Project3DML { Name = ProjectName, Description = Description, ProjectionWKT = Projection.WKT });
                    foreach (var item in items)
                    {
                        SynchronizationToken.ThrowIfCancelationRequested();
                        var mesh = item();
                        if (mesh != null)
                            writer.AddMesh(projectId, new MeshRecord { Title = mesh.Title, Data = mesh.ToObj(), Box = mesh.GetBox() });
                        SynchronizationToken.BuildProgressStatus.ItemDone();
                    }
                    writer.Commit();
                }
            });
        }
    }
}
