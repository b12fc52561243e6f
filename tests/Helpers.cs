/*
 * What the tests share: temporary files, hand-made models and layers, the rows of a written 3DML,
 * and a recorder of the events of a creator or extractor, reached through its .NET events or
 * through a native sink set with EventsInterface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using _3DML.Api;
using Mono.Data.Sqlite;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Files
    {
        public static string Temp(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "3dml-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// A model with the vertices (0,0,0), (1,0,0), (0,1,1), the first two in group a, the third in b.
        /// </summary>
        public static string Model(string path)
        {
            File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 0 1 1\ng a\nf 1 2 2\ng b\nf 3 3 3\n");
            return path;
        }

        /// <summary>
        /// A point layer; each point is x, y, z, model, yaw, scale.
        /// </summary>
        public static string Layer(string path, params object[][] points)
        {
            Shapefile.WriteAllFeatures(points.Select(p => (IFeature)new Feature(
                new Point(Convert.ToDouble(p[0]), Convert.ToDouble(p[1]), Convert.ToDouble(p[2])),
                new AttributesTable { { "Model", p[3] }, { "Yaw", p[4] }, { "Scale", p[5] } })), path);
            return path;
        }

        /// <summary>
        /// The rows of a 3DML: each mesh as Title, Data as text, MinX, MaxX, MinY, MaxY of its index row.
        /// </summary>
        public static List<object[]> Meshes(string path)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                var command = new SqliteCommand("SELECT m.Title, CAST(m.Data AS TEXT), i.MinX, i.MaxX, i.MinY, i.MaxY FROM Mesh m JOIN MeshIndex i ON i.Id = m.Id ORDER BY m.Id", connection);
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, 6).Select(reader.GetValue).ToArray());
                    return rows;
                }
            }
        }

        public static object[] Project(string path)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var reader = new SqliteCommand("SELECT Name, Description, ProjectionWKT FROM Project", connection).ExecuteReader())
                    return reader.Read() ? new[] { reader[0], reader[1], reader[2] } : null;
            }
        }

        /// <summary>
        /// The vertices of a stored mesh.
        /// </summary>
        public static double[][] Vertices(object data)
        {
            return ((string)data).Split('\n').Where(l => l.StartsWith("v "))
                .Select(l => l.Substring(2).Split(' ').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }
    }

    /// <summary>
    /// Records the events of one job in the order they arrive.
    /// </summary>
    class Recorder
    {
        public readonly List<string> Events = new List<string>();
        public readonly List<double> Progress = new List<double>();
        public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
        private static readonly List<object> Kept = new List<object>();

        public Recorder(_3DMLCreator creator, bool native = false)
        {
            if (native)
                creator.EventsInterface = Sink(typeof(_3DMLCreatorEvents));
            creator.OnError += Error;
            creator.OnFinished += Finish;
            creator.OnProgress += OnProgress;
            creator.OnWarning += Warning;
        }

        public Recorder(_3DMLExtractor extractor, bool native = false)
        {
            if (native)
                extractor.EventsInterface = Sink(typeof(_3DMLExtractorEvents));
            extractor.OnError += Error;
            extractor.OnFinished += Finish;
            extractor.OnProgress += OnProgress;
        }

        public Recorder Wait()
        {
            Assert.True(Finished.Wait(60000), "no OnFinished");
            Thread.Sleep(100);
            return this;
        }

        void Error(string text) { lock (Events) Events.Add("error " + text); }
        void Warning(string text) { lock (Events) Events.Add("warning " + text); }
        void Finish() { lock (Events) Events.Add("finished"); Finished.Set(); }
        void OnProgress(double value) { lock (Progress) Progress.Add(value); }

        void Error(IntPtr self, string text) { Error(text); }
        void Warning(IntPtr self, string text) { Warning(text); }
        void Finish(IntPtr self) { Finish(); }
        void OnProgress(IntPtr self, double value) { OnProgress(value); }

        /// <summary>
        /// A native object whose vtable holds error, finished, progress and warning. Mono hands
        /// back the delegate behind a pointer it made, so they are of the events class's types.
        /// </summary>
        long Sink(Type events)
        {
            var slots = new[] { "Error:OnErrorDelegate", "Finish:OnFinishDelegate", "OnProgress:OnProgressDelegate", "Warning:OnErrorDelegate" }
                .Select(s => s.Split(':')).Select(s => Delegate.CreateDelegate(events.GetNestedType(s[1], BindingFlags.NonPublic), this,
                    GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == s[0] && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(IntPtr))))
                .ToArray();
            Kept.AddRange(slots);
            var vtable = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
            for (int i = 0; i < slots.Length; i++)
                Marshal.WriteIntPtr(vtable, IntPtr.Size * i, Marshal.GetFunctionPointerForDelegate(slots[i]));
            var sink = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(sink, vtable);
            return sink.ToInt64();
        }
    }
}
