/*
 * A model layer: an ESRI point shapefile whose every feature places one OBJ model, or one model
 * file, taken as a single feature at (0, 0, 0) whose ModelPath attribute is that file. Each string
 * parameter is a literal or [Field], the feature's attribute. A vertex is scaled, rolled about Y,
 * pitched about X and turned by the yaw about Z (degrees, clockwise seen from above), then moved
 * to the feature's point plus the offsets, and its x, y go into the project's projection. The base
 * height is the feature's Z in metres when useZValue is set, plus the ground height when a terrain
 * is given. A palette (additionalParameters[0]) holds lines "group r g b" (0..255) that colour the
 * vertices of that group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using _3DML.Api;
using log4net;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;

namespace ThreeDML
{
    /// <summary>
    /// Models placed at the features of a layer.
    /// </summary>
    public class DataSourceModels
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataSourceModels));
        private static readonly double[] MetresPerUnit = { 1, 0.3048, 0.01, 0.1, 0.0254, 0.9144 };

        private readonly string _title, _path, _modelPath, _altitudeOffset, _xOffset, _yOffset;
        private readonly string _scaleX, _scaleY, _scaleZ, _yaw, _pitch, _roll;
        private readonly Projection _projection;
        private readonly IAltitudeService _terrainService;
        private readonly bool _useZValue;
        private readonly AltitudeUnitTypeCode _zValueUnitsCode;
        private readonly object[] _additionalParameters;

        public DataSourceModels(string title, string path, Projection projection, string modelPath, string altitudeOffset,
            string xOffset, string yOffset, string scaleX, string scaleY, string scaleZ, string yaw, string pitch, string roll,
            IAltitudeService terrainService, bool useZValue, AltitudeUnitTypeCode zValueUnitsCode, object[] additionalParameters)
        {
            _title = title;
            _path = path;
            _projection = projection;
            _modelPath = modelPath;
            _altitudeOffset = altitudeOffset;
            _xOffset = xOffset;
            _yOffset = yOffset;
            _scaleX = scaleX;
            _scaleY = scaleY;
            _scaleZ = scaleZ;
            _yaw = yaw;
            _pitch = pitch;
            _roll = roll;
            _terrainService = terrainService;
            _useZValue = useZValue;
            _zValueUnitsCode = zValueUnitsCode;
            _additionalParameters = additionalParameters;
        }

        /// <summary>
        /// Reads the layer; each item places the model of one feature, or gives null when the
        /// model cannot be read.
        /// </summary>
        public IList<Func<ObjMesh>> GetMeshes(Projection target)
        {
            var features = string.Equals(Path.GetExtension(_path), ".obj", StringComparison.OrdinalIgnoreCase)
                ? new[] { new Feature(new Point(0, 0, 0), new AttributesTable { { "ModelPath", _path } }) }
                : Shapefile.ReadAllFeatures(_path);
            var toTarget = (_projection ?? target).TransformTo(target);
            var palette = _additionalParameters != null && _additionalParameters.Length > 0 && _additionalParameters[0] != null
                ? File.ReadAllLines(_additionalParameters[0].ToString()).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length == 4).ToDictionary(p => p[0], p => p.Skip(1).Select(c => double.Parse(c, CultureInfo.InvariantCulture) / 255).ToArray())
                : new Dictionary<string, double[]>();
            return features.Select(f => (Func<ObjMesh>)(() => Place(f, toTarget, palette))).ToList();
        }

        private ObjMesh Place(IFeature feature, Func<double, double, double[]> toTarget, Dictionary<string, double[]> palette)
        {
            var modelPath = Convert.ToString(Resolve(_modelPath, feature), CultureInfo.InvariantCulture);
            ObjMesh mesh;
            try
            {
                mesh = ObjMesh.Read(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)), modelPath));
            }
            catch (Exception ex)
            {
                Log.Warn("Model " + modelPath + " of data source " + _title + " skipped", ex);
                return null;
            }
            mesh.Title = _title;

            var point = feature.Geometry.Coordinate;
            double scaleX = Number(_scaleX, feature, 1), scaleY = Number(_scaleY, feature, 1), scaleZ = Number(_scaleZ, feature, 1);
            double yaw = Number(_yaw, feature, 0) * Math.PI / 180, pitch = Number(_pitch, feature, 0) * Math.PI / 180, roll = Number(_roll, feature, 0) * Math.PI / 180;
            double cosYaw = Math.Cos(yaw), sinYaw = Math.Sin(yaw), cosPitch = Math.Cos(pitch), sinPitch = Math.Sin(pitch), cosRoll = Math.Cos(roll), sinRoll = Math.Sin(roll);
            double x0 = point.X + Number(_xOffset, feature, 0), y0 = point.Y + Number(_yOffset, feature, 0);
            double z0 = Number(_altitudeOffset, feature, 0);
            if (_useZValue && !double.IsNaN(point.Z))
                z0 += point.Z * MetresPerUnit[(int)_zValueUnitsCode];
            if (_terrainService != null)
            {
                var ground = toTarget(point.X, point.Y);
                z0 += _terrainService.GetAltitude(ground[0], ground[1]);
            }

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var v = mesh.Vertices[i];
                double x = v[0] * scaleX, y = v[1] * scaleY, z = v[2] * scaleZ, t;
                t = x * cosRoll + z * sinRoll;
                z = -x * sinRoll + z * cosRoll;
                x = t;
                t = y * cosPitch - z * sinPitch;
                z = y * sinPitch + z * cosPitch;
                y = t;
                t = x * cosYaw + y * sinYaw;
                y = -x * sinYaw + y * cosYaw;
                x = t;
                var xy = toTarget(x + x0, y + y0);
                double[] colour;
                var placed = new[] { xy[0], xy[1], z + z0 };
                mesh.Vertices[i] = mesh.Groups[i] != null && palette.TryGetValue(mesh.Groups[i], out colour) ? placed.Concat(colour).ToArray() : placed;
            }
            return mesh;
        }

        /// <summary>
        /// The parameter itself, or for [Field] the feature's attribute of that name.
        /// </summary>
        private static object Resolve(string parameter, IFeature feature)
        {
            if (parameter != null && parameter.StartsWith("[") && parameter.EndsWith("]"))
                return feature.Attributes[parameter.Substring(1, parameter.Length - 2)];
            return parameter;
        }

        private static double Number(string parameter, IFeature feature, double empty)
        {
            var value = Resolve(parameter, feature);
            if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)))
                return empty;
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
