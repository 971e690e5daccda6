/*
 * Nested types and constants shared by the partial MainWindow class. There are fixed colours and
 * key-timing windows, records for loaded STL models and for sketches with their geometries,
 * selected edges, and circular patterns with their per-copy instances. Two small structs do the
 * math for picking: a ray and a plane, with a ray–plane intersection. Plane-related records hold a
 * plane's visual parts and extents, its link to STL indices, and the last pose it was seen in.
 * PlaneGeometricState derives the centre of a plane rectangle whose extents can differ on each
 * side of its origin.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using LinesHelix = HelixToolkit.Wpf.LinesVisual3D;
using SphereHelix = HelixToolkit.Wpf.SphereVisual3D;

using MessageBox = System.Windows.MessageBox;
using MySql.Data.MySqlClient;
namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        private static readonly Color GeometryLockedColor = Color.FromRgb(180, 30, 30);
        private static readonly Color CircleHighlightColor = Color.FromRgb(10, 10, 10);
        private static readonly Color GeometryDefaultColor = Color.FromRgb(0, 40, 120);
        private static readonly Color SnapIndicatorColor = Color.FromRgb(255, 140, 0);
        private static readonly Color LinePreviewColor = Color.FromRgb(255, 140, 0);
        private static readonly Color OffsetPreviewColor = Color.FromRgb(255, 140, 0);
        /// <summary>
        /// A 1.5-second window and, below it, a 1-second window, both held as TimeSpan values for
        /// timing repeated key presses.
        /// </summary>
        private static readonly TimeSpan TripleEscInterval = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan DoubleSpaceInterval = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Pairs a readable label with a delegate that reverts one change when invoked.
        /// </summary>
        private class UndoAction
        {
            public string Description { get; set; }
            public Action Undo { get; set; }
        }

        private class StlModelEntry
        {
            public string FilePath;
            public string Name;
            public Model3DGroup ModelGroup;
            public ModelVisual3D Visual;
            public bool IsVisible = true;
            public string ModelId;
        }

        /// <summary>
        /// A single record type carries centre/radius fields as well as two endpoint fields, and
        /// the Type string tells which ones are meaningful for a given entry.
        /// </summary>
        private class SketchGeometryEntry
        {
            public string Name;
            public string Type;

            public Point3D Center;
            public double Radius;

            public Point3D EdgeP1;
            public Point3D EdgeP2;

            public ModelVisual3D Visual;
            public bool IsVisible = true;
            public double StartAngle;
            /// <summary>
            /// Angles are in radians, so the defaults of 0 to 2π describe a full turn.
            /// </summary>
            public double EndAngle = 2 * Math.PI;

            /// <summary>
            /// Besides the whole-entry lock, each point and the dimension have their own lock flag.
            /// </summary>
            public bool IsLocked = false;

            public bool LockedP1 = false;
            public bool LockedP2 = false;
            public bool LockedCenter = false;
            public bool IsDimensionLocked = false;
        }

        private class SketchEntry
        {
            public string Name;
            public bool IsVisible = true;
            /// <summary>
            /// Only the list reference is readonly; geometries can still be added to or removed
            /// from it.
            /// </summary>
            public readonly List<SketchGeometryEntry> Geometries = new List<SketchGeometryEntry>();
            public ModelVisual3D LinkedPlane = null;
        }

        private class SelectedEdgeEntry
        {
            public Point3D P1;
            public Point3D P2;
            public LinesHelix Visual;
        }

        /// <summary>
        /// One rotated copy within a circular pattern, holding its own cloned models and sketches
        /// and a flag that marks the copy as skipped.
        /// </summary>
        private class CircularPatternInstance
        {
            public int InstanceIndex;
            public double Angle;
            public bool IsIgnored;
            public List<StlModelEntry> ClonedStls = new List<StlModelEntry>();
            public List<SketchEntry> ClonedSketches = new List<SketchEntry>();
        }

        private class CircularPatternEntry
        {
            public string Name;
            public Point3D Center;
            public double Radius;
            public Vector3D Axis;
            public double AnguloTotal;
            public double AnguloInicial;
            public int Quantidade;
            public bool EspacamentoIgual;
            public bool IsVisible = true;
            /// <summary>
            /// Sources are recorded as integer positions in other lists rather than as object
            /// references, so they depend on those lists keeping their order.
            /// </summary>
            public List<int> SourceStlIndices = new List<int>();
            public List<int> SourceSketchIndices = new List<int>();
            public List<CircularPatternInstance> Instances = new List<CircularPatternInstance>();
        }

        private struct Ray3D
        {
            public Point3D Origin;
            public Vector3D Direction;

            public Ray3D(Point3D o, Vector3D d)
            {
                Origin = o;
                Direction = d;
            }
        }

        private struct Plane3D
        {
            public Point3D Origin;
            public Vector3D Normal;

            /// <summary>
            /// The normal is normalized when the plane is built, so later dot products with it give
            /// true signed distances along the normal.
            /// </summary>
            public Plane3D(Point3D o, Vector3D n)
            {
                Origin = o;
                Normal = n;
                Normal.Normalize();
            }

            public Point3D? IntersectRay(Ray3D ray)
            {
                // A dot product near zero means the ray runs parallel to the plane, so there is no
                // single hit point.
                double denom = Vector3D.DotProduct(Normal, ray.Direction);
                if (Math.Abs(denom) < 1e-9) return null;

                // Solves n·(ro + t·d − O) = 0 for t. For the plane z=0 with normal (0,0,1) and a
                // ray from (0,0,5) along (0,0,−1): denom = −1, numerator = −5, t = 5, and the hit
                // point is (0,0,0). A negative t would put the hit behind the ray origin, so it is
                // rejected.
                double t = Vector3D.DotProduct(Normal, Origin - ray.Origin) / denom;
                if (t < 0) return null;

                return ray.Origin + ray.Direction * t;
            }
        }

        private static class Viewport3DHelperLocal
        {
            /// <summary>
            /// Wraps HelixToolkit's screen-point-to-ray conversion. Both a null ray and any
            /// exception are turned into null, so callers only need to handle that one case.
            /// </summary>
            public static Ray3D? Point2Ray(HelixToolkit.Wpf.HelixViewport3D helixViewport, Point pt)
            {
                try
                {
                    var r = HelixToolkit.Wpf.Viewport3DHelper.GetRay(helixViewport.Viewport, pt);
                    if (r == null)
                        return null;

                    return new Ray3D(r.Origin, r.Direction);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Bundles one plane's grid lines, its corner and edge handle spheres, and its frame. The
        /// four half-extents measure from Origin along +U, −U, +V and −V separately, so the
        /// rectangle does not have to be centred on Origin.
        /// </summary>
        private class PlaneComponents
        {
            public LinesHelix Grid { get; set; }
            public List<SphereHelix> CornerSpheres { get; } = new List<SphereHelix>();
            public List<SphereHelix> EdgeSpheres { get; } = new List<SphereHelix>();
            /// <summary>
            /// Keeps a string label for each edge sphere, looked up by that sphere.
            /// </summary>
            public Dictionary<SphereHelix, string> EdgeOrientation { get; } = new Dictionary<SphereHelix, string>();
            public Point3D Origin { get; set; }
            public Vector3D Normal { get; set; }
            public Vector3D U { get; set; }
            public Vector3D V { get; set; }
            public double HalfUPos { get; set; }
            public double HalfUNeg { get; set; }
            public double HalfVPos { get; set; }
            public double HalfVNeg { get; set; }
            public System.Windows.Media.Media3D.Material OriginalMaterial { get; set; }
            public System.Windows.Media.Media3D.Material OriginalBackMaterial { get; set; }
            public ModelVisual3D ParentMesh { get; set; }
            public double ParentDistance { get; set; }
            public int ParentSideSign { get; set; }
            public bool IsSystemPlane { get; set; }
            public double RotationX { get; set; }
            public double RotationY { get; set; }
            public double RotationZ { get; set; }
            public double InclinationX { get; set; }
            public double InclinationY { get; set; }
            public double InclinationZ { get; set; }
        }

        /// <summary>
        /// Stores a plane mesh together with its origin and normal as last recorded, and the STL
        /// indices tied to it. The constructor creates the index list so that it starts out empty
        /// rather than null.
        /// </summary>
        private class PlaneLink
        {
            public ModelVisual3D PlaneMesh { get; set; }
            public Point3D LastOrigin { get; set; }
            public Vector3D LastNormal { get; set; }
            public string Name { get; set; }
            public List<int> LinkedStlIndices { get; set; }

            public PlaneLink()
            {
                LinkedStlIndices = new List<int>();
            }
        }

        private class ReferenceInfo
        {
            public ModelVisual3D PlaneMesh { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>
        /// A value snapshot of a plane's frame and its asymmetric extents.
        /// </summary>
        private struct PlaneGeometricState
        {
            public Point3D Origin;
            public Vector3D Normal;
            public Vector3D U;
            public Vector3D V;
            public double HalfUPos;
            public double HalfUNeg;
            public double HalfVPos;
            public double HalfVNeg;

            public Point3D GetGeometricCenter()
            {
                // The midpoint of the span from −HalfUNeg to +HalfUPos. With HalfUPos 6 and
                // HalfUNeg 2, uOffset is 2, so the centre lies 2 steps of U from Origin. The same
                // rule applies along V.
                double uOffset = (HalfUPos - HalfUNeg) / 2.0;
                double vOffset = (HalfVPos - HalfVNeg) / 2.0;
                return new Point3D(
                    Origin.X + U.X * uOffset + V.X * vOffset,
                    Origin.Y + U.Y * uOffset + V.Y * vOffset,
                    Origin.Z + U.Z * uOffset + V.Z * vOffset
                );
            }
        }

        private class SketchPlaneVinculoTag
        {
            public SketchEntry Sketch { get; set; }
        }

        private class SensorPlaneVinculoTag
        {
            public SphereHelix Sensor { get; set; }
        }   
    }
}
