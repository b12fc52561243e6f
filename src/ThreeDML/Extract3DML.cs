/*
 * Copies the part of a 3DML inside an area into a new 3DML: the project rows, and every mesh whose
 * index box meets the area, with its index row, all under their own Ids. Without a project, every
 * project of the source is copied.
 */
using System.Linq;
using System.Threading.Tasks;
using ThreeDML.Db;

namespace ThreeDML
{
    /// <summary>
    /// The extraction of an area from one 3DML into another.
    /// </summary>
    public class Extract3DML
    {
        private readonly DbDriver _source;
        private readonly DbDriver _target;
        private readonly Box2D _area;
        private readonly Project3DML _project;
        private readonly SynchronizationToken _token;

        public Extract3DML(DbDriver source, DbDriver target, Box2D area, Project3DML project, SynchronizationToken token)
        {
            _source = source;
            _target = target;
            _area = area;
            _project = project;
            _token = token;
        }

        /// <summary>
        /// Runs the extraction on the thread pool; the task faults on an error or an abort.
        /// </summary>
        public Task ExecuteAsync()
        {
            return Task.Run(() =>
            {
                var projects = _project != null ? new[] { _project } : new Project3DMLRepository(_source).GetProjects().ToArray();
                var meshes = projects.Select(p => new MeshAndIndexDbReader(_source, p).GetMeshes(_area.ToBox3D())).ToArray();
                _token.BuildProgressStatus.Start(meshes.Sum(m => m.Count));
                using (var writer = new Db3DMLWriter(_target))
                {
                    for (int i = 0; i < projects.Length; i++)
                    {
                        var projectId = writer.AddProject(projects[i]);
                        foreach (var mesh in meshes[i])
                        {
                            _token.ThrowIfCancelationRequested();
                            writer.AddMesh(projectId, mesh);
                            _token.BuildProgressStatus.ItemDone();
                        }
                    }
                    writer.Commit();
                }
            });
        }
    }
}
