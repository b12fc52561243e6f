/*
 * The creator's jobs, each through _3DMLCreator as a client calls it, checked on the 3DML written.
 */
using System;
using System.IO;
using System.Linq;
using _3DML.Api;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test drives a creator the way a client does and then reads the written 3DML back
    /// through the Files helpers.
    /// </summary>
    public class CreatorTests
    {
        /// <summary>
        /// Easting 500000 lies on the zone's central meridian of 9 degrees, and the false northing
        /// is 0. So the point 500000, 0 in this projection is longitude 9, latitude 0, which the
        /// reprojection test relies on.
        /// </summary>
        internal const string Utm32N = "PROJCS[\"WGS 84 / UTM zone 32N\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]]," +
            "PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0]," +
            "PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";

        /// <summary>
        /// The setup runs before the Recorder is attached, and the Recorder is attached before
        /// BeginCreation, so no event of the job is missed. Wait fails the test if OnFinished does
        /// not arrive within 60 seconds.
        /// </summary>
        internal static Recorder Create(string target, Action<_3DMLCreator> setup, bool native = false)
        {
            var creator = new _3DMLCreator();
            setup(creator);
            var recorder = new Recorder(creator, native);
            creator.BeginCreation(target);
            return recorder.Wait();
        }

        /// <summary>
        /// The one point is at 500000, 5000000, z 10, with yaw 0 and scale 1. The layer's Model
        /// attribute is the model argument, while the model file written beside the layer is always
        /// m.obj.
        /// </summary>
        internal static string OnePointLayer(string model = "m.obj")
        {
            var layer = Files.Layer(Files.Temp("layer.shp"), new object[] { 500000.0, 5000000.0, 10.0, model, 0.0, 1.0 });
            Files.Model(Path.Combine(Path.GetDirectoryName(layer), "m.obj"));
            return layer;
        }

        /// <summary>
        /// Runs once with the creator's .NET events and once with a native sink set through
        /// EventsInterface.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ModelLayerIsPlacedByItsAttributes(bool native)
        {
            // Three points 100 m apart east, with yaws 0, 90 and 180 and scales 1, 2 and 1.
            var layer = Files.Layer(Files.Temp("layer.shp"),
                new object[] { 500000.0, 5000000.0, 0.0, "m.obj", 0.0, 1.0 },
                new object[] { 500100.0, 5000000.0, 0.0, "m.obj", 90.0, 2.0 },
                new object[] { 500200.0, 5000000.0, 0.0, "m.obj", 180.0, 1.0 });
            Files.Model(Path.Combine(Path.GetDirectoryName(layer), "m.obj"));
            var target = Files.Temp("out.3dml");

            var events = Create(target, c =>
            {
                c.ProjectName = "Town";
                c.Description = "Three houses";
                c.ProjectionWKT = Utm32N;
                // The first data source added gets index 0. The bracketed names pick the point's
                // attribute fields for model, scale and yaw.
                Assert.Equal(0, c.AddDataSource("houses", layer, "[Model]", scaleX: "[Scale]", scaleY: "[Scale]", scaleZ: "[Scale]", yaw: "[Yaw]"));
            }, native);

            Assert.Equal(new[] { "finished" }, events.Events);
            Assert.Equal(1, events.Progress.Last());
            var project = Files.Project(target);
            Assert.Equal("Town", project[0]);
            Assert.Equal("Three houses", project[1]);
            Assert.Contains("UTM zone 32N", (string)project[2]);
            var meshes = Files.Meshes(target);
            Assert.Equal(3, meshes.Count);
            // Model vertex (1,0,0) with scale 1 and yaw 0 is simply moved by the point: 500000 +
            // 1, 5000000, 0.
            Assert.Equal(new[] { 500001, 5000000, 0.0 }, Files.Vertices(meshes[0][1])[1]);
            // Scale 2, then a quarter turn clockwise seen from above: x becomes -y, y becomes x.
            var turned = Files.Vertices(meshes[1][1]);
            // Model vertex (1,0,0) scaled to (2,0,0) ends 2 m south of the point at 500100.
            // Rounding to 6 places hides the sine and cosine error of the turn.
            Assert.Equal(new[] { 500100, 4999998, 0.0 }, turned[1].Select(c => Math.Round(c, 6)));
            // Model vertex (0,1,1) scaled to (0,2,2) ends 2 m east of the point, with z 2.
            Assert.Equal(new[] { 500102, 5000000, 2.0 }, turned[2].Select(c => Math.Round(c, 6)));
            // The index box of mesh 1 spans exactly the turned vertices: x 500100 to 500102, y
            // 4999998 to 5000000.
            Assert.Equal(new[] { 500100, 500102, 4999998, 5000000.0 }, meshes[1].Skip(2).Select(Convert.ToDouble));
            // With yaw 180, vertex (1,0,0) points west: 500200 - 1 = 500199.
            Assert.Equal(new[] { 500199, 5000000, 0.0 }, Files.Vertices(meshes[2][1])[1].Select(c => Math.Round(c, 6)));
        }

        [Fact]
        public void MeshIsReprojectedIntoTheDefaultWgs84Project()
        {
            var mesh = Files.Temp("mesh.obj");
            // The first vertex lies at easting 500000, northing 0, height 5.
            File.WriteAllText(mesh, "v 500000 0 5\nv 500001 1 5\nf 1 2 2\n");
            var target = Files.Temp("out.3dml");

            // No ProjectionWKT is set, so the project falls back to WGS 84, and the mesh is
            // converted from the given UTM projection into it.
            var events = Create(target, c => c.AddMeshDataSource("terrain", mesh, Utm32N));

            Assert.Equal(new[] { "finished" }, events.Events);
            Assert.Contains("AUTHORITY[\"EPSG\", \"4326\"]", (string)Files.Project(target)[2]);
            var vertex = Files.Vertices(Files.Meshes(target).Single()[1])[0];
            // Easting 500000 maps to longitude 9 and northing 0 to latitude 0, while the height of
            // 5 stays.
            Assert.Equal(new[] { 9, 0, 5.0 }, vertex.Select(c => Math.Round(c, 9)));
        }

        [Fact]
        public void OffsetsAndZValueInFeetShiftEveryVertex()
        {
            var layer = OnePointLayer();
            var target = Files.Temp("out.3dml");

            // The offsets are x 10, y 20.5 and z 5. The point's z of 10 is read in feet, adding 10
            // × 0.3048 = 3.048 m.
            Create(target, c => c.AddDataSourceEx("shifted", layer, "[Model]", null, "10", "20.5", "5",
                useZValue: true, zValueUnitsCode: AltitudeUnitTypeCode.Feet));

            var vertices = Files.Vertices(Files.Meshes(target).Single()[1]);
            // Model vertex (0,0,0) becomes 500000 + 10, 5000000 + 20.5, 0 + 5 + 3.048.
            Assert.Equal(new[] { 500010, 5000020.5, 5 + 3.048 }, vertices[0].Select(c => Math.Round(c, 9)));
            // Model vertex (0,1,1) adds one more metre to y and to z.
            Assert.Equal(new[] { 500010, 5000021.5, 6 + 3.048 }, vertices[2].Select(c => Math.Round(c, 9)));
        }

        [Fact]
        public void BimModelIsPlacedScaledAndColouredByThePalette()
        {
            var model = Files.Model(Files.Temp("building.obj"));
            var palette = Path.Combine(Path.GetDirectoryName(model), "palette.txt");
            // The palette gives group a the colour 255, 0, 51, which is written as 1, 0, 0.2, each
            // channel divided by 255.
            File.WriteAllText(palette, "a 255 0 51\n");
            var target = Files.Temp("out.3dml");

            // As the asserts show, the numbers place the model at 100, 200, 3 and scale it by 2.
            Create(target, c => c.AddBIMDataSource("building", model, null, 100, 200, 3, 2, palettePath: palette));

            var vertices = Files.Vertices(Files.Meshes(target).Single()[1]);
            // Vertices of group a carry the palette colour after x, y, z.
            Assert.Equal(new[] { 100, 200, 3, 1, 0, 0.2 }, vertices[0]);
            Assert.Equal(new[] { 102, 200, 3, 1, 0, 0.2 }, vertices[1]);
            // Vertex (0,1,1) is in group b, which has no palette entry, so it keeps only its three
            // coordinates: 100, 200 + 2, 3 + 2.
            Assert.Equal(new[] { 100, 202, 5.0 }, vertices[2]);
        }

        [Fact]
        public void MissingModelIsSkippedWithAWarning()
        {
            // The second point names gone.obj, which is never written.
            var layer = Files.Layer(Files.Temp("layer.shp"),
                new object[] { 0.0, 0.0, 0.0, "m.obj", 0.0, 1.0 }, new object[] { 5.0, 5.0, 0.0, "gone.obj", 0.0, 1.0 });
            Files.Model(Path.Combine(Path.GetDirectoryName(layer), "m.obj"));
            var target = Files.Temp("out.3dml");

            // Only the first point yields a mesh, and the warning about the second still arrives
            // through the native sink, with finished last.
            var events = Create(target, c => c.AddDataSource("layer", layer, "[Model]"), native: true);

            Assert.Single(Files.Meshes(target));
            Assert.Contains(events.Events, e => e.StartsWith("warning") && e.Contains("gone.obj"));
            Assert.Equal("finished", events.Events.Last());
        }

        [Fact]
        public void RemovedDataSourceIsNotBuilt()
        {
            var target = Files.Temp("out.3dml");

            Create(target, c =>
            {
                var first = c.AddDataSource("first", OnePointLayer(), "[Model]");
                c.AddDataSource("second", OnePointLayer(), "[Model]");
                // Index first is removed, so only the second data source is built. Its mesh title
                // is the data source's name.
                c.RemoveDataSource(first);
            });

            Assert.Equal("second", Files.Meshes(target).Single()[0]);
        }

        [Fact]
        public void InvalidStartsThrowAndAbortOrMissingLayerEndWithAnError()
        {
            var creator = new _3DMLCreator();
            // With no data source yet, BeginCreation throws.
            Assert.Throws<InvalidOperationException>(() => creator.BeginCreation(Files.Temp("out.3dml")));
            // 3000 points keep the job running long enough for the second BeginCreation and the
            // abort below to reach it.
            creator.AddDataSource("many", Files.Layer(Files.Temp("many.shp"),
                Enumerable.Range(0, 3000).Select(i => new object[] { i * 1.0, 0.0, 0.0, "m.obj", 0.0, 1.0 }).ToArray()), "[Model]");
            // An empty target path throws as well.
            Assert.Throws<InvalidOperationException>(() => creator.BeginCreation(""));
            var events = new Recorder(creator);
            var target = Files.Temp("out.3dml");
            creator.BeginCreation(target);
            // A second start while the job runs throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => creator.BeginCreation(target));
            creator.RequestAbort();
            events.Wait();
            // The abort is reported as an error before finished, and the target holds fewer meshes
            // than points.
            Assert.StartsWith("error", events.Events[0]);
            Assert.Equal("finished", events.Events.Last());
            Assert.True(Files.Meshes(target).Count < 3000);

            events = Create(Files.Temp("out.3dml"), c => c.AddDataSource("none", "/no/such/layer.shp", "[Model]"));
            // A missing layer ends with exactly one error, naming the layer, and then finished.
            Assert.Equal(2, events.Events.Count);
            Assert.Contains("layer.shp", events.Events[0]);
            Assert.Equal("finished", events.Events[1]);
        }
    
        [Fact]
        public void GroundHeightOfTheGivenGlobeIsAdded()
        {
            var target = Files.Temp("out.3dml");

            Create(target, c => c.AddDataSource("t", OnePointLayer(), "[Model]", altitudeOffset: "5",
                sgworldForTerrainRelativeAltitude: new Stubs.SGWorld(100, 0.001, 0)));

            // The globe's ground at easting 500000 is 100 + 0.001 × 500000 = 600. Adding the
            // offset of 5 gives 605.
            Assert.Equal(605, Files.Vertices(Files.Meshes(target).Single()[1])[0][2], 6);
        }

        [Fact]
        public void RunningGlobeIsFoundForMinusOneOnly()
        {
            var globe = new Stubs.SGWorld(100, 0.001, 0);
            // Each call builds a fresh job with the given sgworld argument and returns the z of
            // the first vertex.
            Func<object, double> baseHeight = sgworld =>
            {
                var target = Files.Temp("out.3dml");
                Create(target, c => c.AddDataSource("t", OnePointLayer(), "[Model]", altitudeOffset: "5", sgworldForTerrainRelativeAltitude: sgworld));
                return Math.Round(Files.Vertices(Files.Meshes(target).Single()[1])[0][2], 6);
            };

            globe.Register();
            try
            {
                // Passing -1 finds the registered globe, giving 600 + 5. Passing 0 uses no globe,
                // giving the offset alone.
                Assert.Equal(605, baseHeight(-1));
                Assert.Equal(5, baseHeight(0));
            }
            finally
            {
                // Revoking in finally keeps the registration from outliving the test when an
                // assert fails.
                globe.Revoke();
            }
            // Once the globe is revoked, -1 finds no globe and only the offset remains.
            Assert.Equal(5, baseHeight(-1));
        }
    }
}
