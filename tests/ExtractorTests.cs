/*
 * The extractor's jobs, each through _3DMLExtractor as a client calls it, on a source 3DML whose
 * mesh boxes are known.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using _3DML.Api;
using ThreeDML;
using ThreeDML.Db;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test extracts from a source 3DML whose mesh boxes are known and checks which meshes
    /// reach the target.
    /// </summary>
    public class ExtractorTests
    {
        /// <summary>
        /// A 3DML with one project; mesh i is titled m{i}, its data "mesh {i}", its box
        /// MinX, MaxX, MinY, MaxY as given and Z 0..1.
        /// </summary>
        static string Source(params double[][] boxes)
        {
            // Every call writes to a new temporary directory, so sources never share a file.
            var path = Files.Temp("source.3dml");
            using (var writer = new Db3DMLWriter(DbDriver.SQLite(path, false)))
            {
                var project = writer.AddProject(new Project3DML { Name = "City", Description = "Blocks", ProjectionWKT = CreatorTests.Utm32N });
                for (int i = 0; i < boxes.Length; i++)
                    writer.AddMesh(project, new MeshRecord
                    {
                        Title = "m" + i,
                        Data = Encoding.UTF8.GetBytes("mesh " + i),
                        Box = new Box3D { MinX = boxes[i][0], MaxX = boxes[i][1], MinY = boxes[i][2], MaxY = boxes[i][3], MaxZ = 1 }
                    });
                // The rows are committed before the writer is disposed at the end of the using
                // block.
                writer.Commit();
            }
            return path;
        }

        /// <summary>
        /// The boxes, as x range then y range, are: m0 0..10, 0..10; m1 20..30, 0..10; m2 5..15,
        /// 5..15; m3 0..10, 30..40. The source is built once and shared by the tests.
        /// </summary>
        static readonly string Blocks = Source(new[] { 0, 10, 0, 10.0 }, new[] { 20, 30, 0, 10.0 }, new[] { 5, 15, 5, 15.0 }, new[] { 0, 10, 30, 40.0 });

        /// <summary>
        /// The area arguments are in SetExtractionArea's order: minx, miny, maxx, maxy. The
        /// Recorder is attached before the job starts.
        /// </summary>
        static Recorder Extract(string source, string target, double minx, double miny, double maxx, double maxy, bool native = false)
        {
            var extractor = new _3DMLExtractor { Source3DML = source, Target3DML = target };
            extractor.SetExtractionArea(minx, miny, maxx, maxy);
            var events = new Recorder(extractor, native);
            extractor.BeginExtraction();
            return events.Wait();
        }

        static string[] Titles(string path)
        {
            return Files.Meshes(path).Select(m => (string)m[0]).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MeshesMeetingTheAreaAreCopied(bool native)
        {
            var target = Files.Temp("part.3dml");

            // The area is x 8..12, y 2..20. m0 and m2 overlap it in both x and y. m1 lies east of
            // it and m3 north of it.
            var events = Extract(Blocks, target, 8, 2, 12, 20, native);

            Assert.Equal(new[] { "finished" }, events.Events);
            Assert.All(events.Progress, p => Assert.InRange(p, 0, 1));
            Assert.Equal(new object[] { "City", "Blocks", CreatorTests.Utm32N }, Files.Project(target));
            var meshes = Files.Meshes(target);
            Assert.Equal(new[] { "m0", "m2" }, meshes.Select(m => m[0]));
            // The copied mesh keeps its data and its index box unchanged.
            Assert.Equal(new[] { "mesh 2", "5", "15", "5", "15" }, meshes[1].Skip(1).Select(Convert.ToString));
        }

        [Fact]
        public void AreaEdgesCountAsMeeting()
        {
            var target = Files.Temp("part.3dml");

            // The area is x 10..20, y 15..30. m2 touches it at y 15, and m3 touches it at x 10 and
            // y 30. m0 and m1 miss it in y.
            Extract(Blocks, target, 10, 15, 20, 30);

            Assert.Equal(new[] { "m2", "m3" }, Titles(target));
            // Shrinking every side by 0.5 leaves no box meeting the area. Writing the same target
            // again leaves it empty.
            Extract(Blocks, target, 10.5, 15.5, 19.5, 29.5);
            Assert.Empty(Titles(target));
        }

        [Fact]
        public void ServedSourceGivesTheSameTarget()
        {
            // Binding port 0 and stopping the listener yields a free port for the HttpListener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The server thread answers one request with the bytes of Blocks, whatever path is
            // asked for.
            new Thread(() =>
            {
                var context = server.GetContext();
                var data = File.ReadAllBytes(Blocks);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }).Start();
            var local = Files.Temp("local.3dml");
            var served = Files.Temp("served.3dml");

            Extract(Blocks, local, 8, 2, 12, 20);
            var events = Extract("http://127.0.0.1:" + port + "/blocks.3dml", served, 8, 2, 12, 20);
            server.Stop();

            Assert.Equal(new[] { "finished" }, events.Events);
            // The rows of both targets are flattened and compared value by value.
            Assert.Equal(Files.Meshes(local).SelectMany(m => m), Files.Meshes(served).SelectMany(m => m));
        }

        [Fact]
        public void SizeEstimationSumsTheDataMeetingTheArea()
        {
            var extractor = new _3DMLExtractor { Source3DML = Blocks };

            extractor.SetExtractionArea(8, 2, 12, 20);
            // The meshes meeting the area are m0 and m2. Each has the data "mesh 0" or "mesh 2" of
            // 6 UTF-8 bytes, so 6 + 6 = 12.
            Assert.Equal(12, extractor.GetSizeEstimation());
            extractor.SetExtractionArea(100, 100, 200, 200);
            Assert.Equal(0, extractor.GetSizeEstimation());
        }

        [Fact]
        public void InvalidStartsThrowAndAbortOrMissingSourceEndWithAnError()
        {
            // Each of the 2000 meshes is 1 wide in x, so they run from 0 to 2000.
            var extractor = new _3DMLExtractor { Source3DML = Source(Enumerable.Range(0, 2000).Select(i => new[] { i, i + 1, 0, 1.0 }).ToArray()) };
            extractor.RequestAbort();
            // A RequestAbort before any job does not stop the checks: with no target,
            // BeginExtraction throws.
            Assert.Throws<InvalidOperationException>(() => extractor.BeginExtraction());
            extractor.Target3DML = Files.Temp("part.3dml");
            // With a target but no area set, it still throws.
            Assert.Throws<InvalidOperationException>(() => extractor.BeginExtraction());
            // This area covers every mesh, so the job runs long enough for the checks and the
            // abort below.
            extractor.SetExtractionArea(0, 0, 3000, 1);
            var events = new Recorder(extractor);
            extractor.BeginExtraction();
            Assert.Throws<NotSupportedException>(() => extractor.BeginExtraction());
            extractor.RequestAbort();
            events.Wait();
            Assert.StartsWith("error", events.Events[0]);
            Assert.Equal("finished", events.Events.Last());
            Assert.True(Titles(extractor.Target3DML).Length < 2000);

            // A missing source ends with one error naming the file and then finished.
            events = Extract("/no/such/source.3dml", Files.Temp("part.3dml"), 0, 0, 1, 1);
            Assert.Equal(2, events.Events.Count);
            Assert.Contains("source.3dml", events.Events[0]);
            Assert.Equal("finished", events.Events[1]);
        }
    }
}
