/*
 * A Wavefront OBJ mesh: its vertices, its faces as 1-based vertex numbers, and the group of each
 * vertex, taken from the faces that use it. Only v, f and g lines are read; texture and normal
 * numbers of a face are dropped. ToObj writes v and f lines, a vertex with colour as v x y z r g b.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ThreeDML
{
    /// <summary>
    /// A mesh read from, and written as, OBJ text.
    /// </summary>
    public class ObjMesh
    {
        public string Title { get; set; }
        /// <summary>
        /// x, y, z of each vertex, followed by r, g, b (0..1) where it has a colour.
        /// </summary>
        public List<double[]> Vertices { get; } = new List<double[]>();
        public List<int[]> Faces { get; } = new List<int[]>();
        public List<string> Groups { get; } = new List<string>();

        public static ObjMesh Read(string path)
        {
            var mesh = new ObjMesh();
            string group = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                if (parts[0] == "v")
                {
                    mesh.Vertices.Add(parts.Skip(1).Take(3).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray());
                    mesh.Groups.Add(null);
                }
                else if (parts[0] == "g")
                {
                    group = parts.Length > 1 ? parts[1] : null;
                }
                else if (parts[0] == "f")
                {
                    // A negative number counts back from the last vertex read.
                    var face = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture))
                        .Select(i => i > 0 ? i : mesh.Vertices.Count + i + 1).ToArray();
                    foreach (var i in face)
                        mesh.Groups[i - 1] = group;
                    mesh.Faces.Add(face);
                }
            }
            return mesh;
        }

        public byte[] ToObj()
        {
            var text = new StringBuilder();
            foreach (var v in Vertices)
                text.Append("v ").AppendLine(string.Join(" ", v.Select(c => c.ToString("R", CultureInfo.InvariantCulture))));
            foreach (var f in Faces)
                text.Append("f ").AppendLine(string.Join(" ", f));
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        /// <summary>
        /// The box around the vertices.
        /// </summary>
        public Box3D GetBox()
        {
            return new Box3D
            {
                MinX = Vertices.Min(v => v[0]), MaxX = Vertices.Max(v => v[0]),
                MinY = Vertices.Min(v => v[1]), MaxY = Vertices.Max(v => v[1]),
                MinZ = Vertices.Min(v => v[2]), MaxZ = Vertices.Max(v => v[2])
            };
        }
    }
}
