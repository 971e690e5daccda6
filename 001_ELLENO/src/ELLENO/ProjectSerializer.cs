/*
 * Saves and loads a project as indented JSON through DataContractJsonSerializer, using the nested
 * data-contract classes as a plain snapshot of the scene: STL models, planes, sensors, plane
 * links, sketches, selections and tree state. SaveProject stamps the save time, serializes to
 * memory, re-indents the compact output with FormatJson and writes the text as UTF-8. LoadProject
 * reads that text back into a ProjectData without further checks. WPF 3D transforms are not stored
 * directly: ExtractTransforms flattens them into typed lists of numbers, and RebuildTransforms
 * turns such a list back into a Transform3DGroup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    public static class ProjectSerializer
    {
        public const string ProjectExtension = ".8simproj";
        /// <summary>
        /// Label and pattern pairs separated by '|', the format taken by the Filter property of WPF
        /// file dialogs; the first pair limits the list to the project extension above.
        /// </summary>
        public const string ProjectFilter = "Projeto ELLENO (*.8simproj)|*.8simproj|Todos os arquivos (*.*)|*.*";

        /// <summary>
        /// Throws before touching the disk when either argument is missing. The caller's object is
        /// changed: SavedAt is overwritten with the local time just before writing, so the stored
        /// value is the moment of this save, not when the object was created.
        /// </summary>
        public static void SaveProject(string filePath, ProjectData project)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));

            project.SavedAt = DateTime.Now;

            var serializer = new DataContractJsonSerializer(typeof(ProjectData), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            });

            // Serializes into an in-memory buffer first so the JSON text can be re-indented before
            // anything reaches the disk; File.WriteAllText then creates or overwrites filePath in
            // one call.
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, project);
                var json = Encoding.UTF8.GetString(ms.ToArray());
                json = FormatJson(json);
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
        }

        /// <summary>
        /// The existence check gives a FileNotFoundException that carries the path. The
        /// data-contract serializer does not run the constructors of these classes when reading, so
        /// a member absent from the file comes back as null, zero or false rather than the defaults
        /// those constructors set.
        /// </summary>
        public static ProjectData LoadProject(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));
            if (!File.Exists(filePath)) throw new FileNotFoundException("Arquivo de projeto nao encontrado.", filePath);

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            var serializer = new DataContractJsonSerializer(typeof(ProjectData));

            // The text is turned back into UTF-8 bytes because the serializer reads from a stream,
            // not from a string.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (ProjectData)serializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Re-indents compact JSON in one pass with two spaces per nesting level, tracking whether
        /// each character is inside a string so braces, commas and colons within values are copied
        /// unchanged. Example: {"a":[1,2]} becomes six lines: '{', '  "a": [', '    1,', '    2', '
        /// ]', '}'.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;

            var sb = new StringBuilder();
            int indent = 0;
            bool inString = false;
            bool escaped = false;

            foreach (char c in json)
            {
                // A quote toggles string state only when it is not preceded by an escaping
                // backslash, so an escaped quote inside a value does not end the string.
                if (c == '"' && !escaped)
                {
                    inString = !inString;
                    sb.Append(c);
                    continue;
                }

                if (!inString)
                {
                    switch (c)
                    {
                        case '{':
                        case '[':
                            sb.Append(c);
                            sb.AppendLine();
                            // The level goes up after the bracket is written, so the contents that
                            // follow are indented one step further than the bracket itself.
                            indent++;
                            sb.Append(new string(' ', indent * 2));
                            break;
                        case '}':
                        case ']':
                            sb.AppendLine();
                            // The level goes down before the indentation is written, so the
                            // closing bracket lines up with the line that opened it.
                            indent--;
                            sb.Append(new string(' ', indent * 2));
                            sb.Append(c);
                            break;
                        case ',':
                            sb.Append(c);
                            sb.AppendLine();
                            sb.Append(new string(' ', indent * 2));
                            break;
                        case ':':
                            sb.Append(c);
                            sb.Append(' ');
                            break;
                        default:
                            // Whitespace outside strings is dropped so any spacing already in the
                            // input does not pile up with the inserted indentation.
                            if (!char.IsWhiteSpace(c)) sb.Append(c);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                    // A backslash marks the next character as escaped unless it is itself escaped:
                    // with two backslashes before a quote, the second one clears the flag, so that
                    // quote closes the string.
                    escaped = c == '\\' && !escaped;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty list for null. A group is flattened only one level, each direct child
        /// in order. The order is kept because a Transform3DGroup applies its children in sequence,
        /// so a different order would place the model differently.
        /// </summary>
        public static List<Transform3DData> ExtractTransforms(Transform3D transform)
        {
            var result = new List<Transform3DData>();
            if (transform == null) return result;

            if (transform is Transform3DGroup group)
            {
                foreach (var t in group.Children)
                    ExtractSingleTransform(t, result);
            }
            else
            {
                ExtractSingleTransform(transform, result);
            }

            return result;
        }

        /// <summary>
        /// Records only translate, axis-angle rotate and scale transforms; any other transform,
        /// including a nested group or a rotation not given as AxisAngleRotation3D, adds nothing.
        /// Layouts: Translate [x, y, z], RotateAxisAngle [axis x, axis y, axis z, angle], Scale [x,
        /// y, z]. RebuildTransforms reads the same type strings and positions, so the two methods
        /// must change together.
        /// </summary>
        private static void ExtractSingleTransform(Transform3D transform, List<Transform3DData> result)
        {
            if (transform is TranslateTransform3D translate)
            {
                result.Add(new Transform3DData("Translate", new[] { translate.OffsetX, translate.OffsetY, translate.OffsetZ }));
            }
            else if (transform is RotateTransform3D rotate)
            {
                if (rotate.Rotation is AxisAngleRotation3D aa)
                {
                    result.Add(new Transform3DData("RotateAxisAngle", new[] { aa.Axis.X, aa.Axis.Y, aa.Axis.Z, aa.Angle }));
                }
            }
            else if (transform is ScaleTransform3D scale)
            {
                result.Add(new Transform3DData("Scale", new[] { scale.ScaleX, scale.ScaleY, scale.ScaleZ }));
            }
        }

        /// <summary>
        /// Always returns a group, which is empty for a null list. Entries with no values, an
        /// unknown Type, or fewer numbers than their layout needs are skipped instead of throwing.
        /// For example, a Translate with two values is dropped and the rest still load.
        /// </summary>
        public static Transform3DGroup RebuildTransforms(List<Transform3DData> transforms)
        {
            var group = new Transform3DGroup();
            if (transforms == null) return group;

            foreach (var t in transforms)
            {
                if (t.Values == null || t.Values.Length == 0) continue;

                switch (t.Type)
                {
                    case "Translate":
                        if (t.Values.Length >= 3)
                            group.Children.Add(new TranslateTransform3D(t.Values[0], t.Values[1], t.Values[2]));
                        break;

                    case "RotateAxisAngle":
                        if (t.Values.Length >= 4)
                        {
                            // The fourth value is the angle in degrees, the unit
                            // AxisAngleRotation3D uses.
                            var axisAngleRot = new AxisAngleRotation3D(new Vector3D(t.Values[0], t.Values[1], t.Values[2]), t.Values[3]);
                            group.Children.Add(new RotateTransform3D(axisAngleRot));
                        }
                        break;

                    case "Scale":
                        if (t.Values.Length >= 3)
                            group.Children.Add(new ScaleTransform3D(t.Values[0], t.Values[1], t.Values[2]));
                        break;
                }
            }

            return group;
        }

        /// <summary>
        /// Serializable copy of a Point3D; the parameterless constructor is for the serializer, and
        /// ToPoint3D restores the WPF value.
        /// </summary>
        [DataContract]
        public class Point3DData
        {
            [DataMember]
            public double X { get; set; }
            [DataMember]
            public double Y { get; set; }
            [DataMember]
            public double Z { get; set; }

            public Point3DData() { }
            public Point3DData(Point3D p) { X = p.X; Y = p.Y; Z = p.Z; }
            public Point3D ToPoint3D() => new Point3D(X, Y, Z);
        }

        /// <summary>
        /// Same copy scheme as Point3DData, for Vector3D.
        /// </summary>
        [DataContract]
        public class Vector3DData
        {
            [DataMember]
            public double X { get; set; }
            [DataMember]
            public double Y { get; set; }
            [DataMember]
            public double Z { get; set; }

            public Vector3DData() { }
            public Vector3DData(Vector3D v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vector3D ToVector3D() => new Vector3D(X, Y, Z);
        }

        [DataContract]
        public class PlaneData
        {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public int Index { get; set; }
            [DataMember]
            public bool IsSystemPlane { get; set; }
            [DataMember]
            public bool IsVisible { get; set; }
            [DataMember]
            public Point3DData Origin { get; set; }
            [DataMember]
            public Vector3DData Normal { get; set; }
            [DataMember]
            public Vector3DData U { get; set; }
            [DataMember]
            public Vector3DData V { get; set; }
            [DataMember]
            public double HalfUPos { get; set; }
            [DataMember]
            public double HalfUNeg { get; set; }
            [DataMember]
            public double HalfVPos { get; set; }
            [DataMember]
            public double HalfVNeg { get; set; }
            [DataMember]
            public int ParentIndex { get; set; }
            [DataMember]
            public double ParentDistance { get; set; }
            [DataMember]
            public int ParentSideSign { get; set; }
            [DataMember]
            public double RotationX { get; set; }
            [DataMember]
            public double RotationY { get; set; }
            [DataMember]
            public double RotationZ { get; set; }
            [DataMember]
            public double InclinationX { get; set; }
            [DataMember]
            public double InclinationY { get; set; }
            [DataMember]
            public double InclinationZ { get; set; }

            /// <summary>
            /// Each new plane gets a fresh GUID string as Id, and ParentIndex starts at -1 rather
            /// than 0, so a new plane does not default to the first index.
            /// </summary>
            public PlaneData()
            {
                Id = Guid.NewGuid().ToString();
                ParentIndex = -1;
                IsVisible = true;
                RotationX = 0;
                RotationY = 0;
                RotationZ = 0;
                InclinationX = 0;
                InclinationY = 0;
                InclinationZ = 0;
            }
        }

        [DataContract]
        public class SensorData
        {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public Point3DData Center { get; set; }
            [DataMember]
            public double Radius { get; set; }
            [DataMember]
            public int LinkedPlaneIndex { get; set; }
            [DataMember]
            public int LinkedStlIndex { get; set; }

            /// <summary>
            /// LinkedPlaneIndex and LinkedStlIndex start at -1 for the same reason as ParentIndex
            /// in PlaneData.
            /// </summary>
            public SensorData()
            {
                Id = Guid.NewGuid().ToString();
                LinkedPlaneIndex = -1;
                LinkedStlIndex = -1;
            }
        }

        [DataContract]
        public class PlaneLinkData
        {
            [DataMember]
            public int PlaneIndex { get; set; }
            [DataMember]
            public Point3DData LastOrigin { get; set; }
            [DataMember]
            public Vector3DData LastNormal { get; set; }
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public List<int> LinkedStlIndices { get; set; }

            /// <summary>
            /// Starts with an empty list so a newly created link can take indices without a null
            /// check.
            /// </summary>
            public PlaneLinkData()
            {
                LinkedStlIndices = new List<int>();
            }
        }

        /// <summary>
        /// Type holds one of the strings written by ExtractSingleTransform, and Values holds the
        /// numbers in that type's layout.
        /// </summary>
        [DataContract]
        public class Transform3DData
        {
            [DataMember]
            public string Type { get; set; }
            [DataMember]
            public double[] Values { get; set; }

            public Transform3DData() { }
            public Transform3DData(string type, double[] values) { Type = type; Values = values; }
        }

        [DataContract]
        public class StlModelData
        {
            [DataMember]
            public string FilePath { get; set; }
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public bool IsVisible { get; set; }
            [DataMember]
            public List<Transform3DData> Transforms { get; set; }
            [DataMember]
            public string ModelId { get; set; }

            /// <summary>
            /// New models are visible and start with an empty transform list.
            /// </summary>
            public StlModelData()
            {
                IsVisible = true;
                Transforms = new List<Transform3DData>();
            }
        }

        [DataContract]
        public class TreeStateData
        {
            [DataMember]
            public List<string> ExpandedKeys { get; set; }

            public TreeStateData()
            {
                ExpandedKeys = new List<string>();
            }
        }

        [DataContract]
        public class SketchGeometryData
        {
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public string Type { get; set; }
            [DataMember]
            public bool IsVisible { get; set; }
            [DataMember]
            public Point3DData Center { get; set; }
            [DataMember]
            public double Radius { get; set; }
            [DataMember]
            public Point3DData EdgeP1 { get; set; }
            [DataMember]
            public Point3DData EdgeP2 { get; set; }

            public SketchGeometryData()
            {
                IsVisible = true;
            }
        }

        [DataContract]
        public class SketchData
        {
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public bool IsVisible { get; set; }
            [DataMember]
            public int LinkedPlaneIndex { get; set; }
            [DataMember]
            public List<SketchGeometryData> Geometries { get; set; }

            public SketchData()
            {
                IsVisible = true;
                LinkedPlaneIndex = -1;
                Geometries = new List<SketchGeometryData>();
            }
        }

        [DataContract]
        public class ProjectData
        {
            [DataMember]
            public string FileId { get; set; }
            [DataMember]
            public string Version { get; set; }
            [DataMember]
            public DateTime SavedAt { get; set; }
            [DataMember]
            public string StlPath { get; set; }
            [DataMember]
            public List<StlModelData> StlModels { get; set; }
            [DataMember]
            public List<PlaneData> Planes { get; set; }
            [DataMember]
            public List<SensorData> Sensors { get; set; }
            [DataMember]
            public List<PlaneLinkData> PlaneLinks { get; set; }
            [DataMember]
            public List<Transform3DData> StlTransforms { get; set; }
            [DataMember]
            public List<SketchData> Sketches { get; set; }
            [DataMember]
            public int SelectedPlaneIndex { get; set; }
            [DataMember]
            public int SelectedSensorIndex { get; set; }
            [DataMember]
            public int ActiveSketchIndex { get; set; }
            [DataMember]
            public TreeStateData TreeState { get; set; }

            /// <summary>
            /// Every new project gets Version "1.2", which LoadProject does not check. All lists
            /// and TreeState start as empty objects rather than null, and the three selection
            /// indices start at -1.
            /// </summary>
            public ProjectData()
            {
                Version = "1.2";
                SavedAt = DateTime.Now;
                StlModels = new List<StlModelData>();
                Planes = new List<PlaneData>();
                Sensors = new List<SensorData>();
                PlaneLinks = new List<PlaneLinkData>();
                StlTransforms = new List<Transform3DData>();
                SelectedPlaneIndex = -1;
                SelectedSensorIndex = -1;
                TreeState = new TreeStateData();
                Sketches = new List<SketchData>();
                ActiveSketchIndex = -1;
            }
        }
    }
}
