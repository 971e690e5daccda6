/*
 * Holds the main window's state and start-up, plus helpers that find what a viewport hit belongs
 * to and that carry linked objects along when a plane moves. Hits are matched to sensor spheres,
 * or to a plane through its mesh, grid, or corner and edge spheres, all looked up in
 * _planeComponents. When a plane with a PlaneLink is translated or rotated, the same transforms
 * are appended to each linked STL. Sensors linked to those STLs are moved point by point, and
 * sketches on that plane have their stored points moved and their visuals rebuilt. On load the
 * camera is made orthographic, with clip planes that follow the scene size, and the mouse,
 * keyboard and undo handlers are wired.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using IOPath = System.IO.Path;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // HELPERS — Detecção precisa de hits em SphereVisual3D
        // ================================================================

        private SphereVisual3D BuscarHitSensorNaListaDeHits(IList<Viewport3DHelper.HitResult> hits)
        {
            // Returns the first hit, in list order, whose visual is a registered sensor marker.
            // Returns null for empty input, when there are no sensors, or when nothing matches.
            if (hits == null || hits.Count == 0) return null;
            if (_sensorMarkers == null || _sensorMarkers.Count == 0) return null;

            for (int i = 0; i < hits.Count; i++)
            {
                var h = hits[i];
                if (h == null) continue;

                var sphere = h.Visual as SphereVisual3D;
                if (sphere != null && _sensorMarkers.Contains(sphere))
                    return sphere;
            }

            return null;
        }

        // ================================================================
        // HELPERS — Localizar plano pelo hit
        // ================================================================

        private ModelVisual3D GetPlaneFromHit(Viewport3DHelper.HitResult hit)
        {
            // Resolves a hit to its plane key in three ways: the mesh itself, the plane's grid
            // lines, or one of its corner or edge spheres. The last two scan every plane. Returns
            // null if nothing matches.
            if (hit == null) return null;

            var mesh = hit.Visual as ModelVisual3D;
            if (mesh != null && _planeComponents.ContainsKey(mesh))
                return mesh;

            var grid = hit.Visual as LinesVisual3D;
            if (grid != null)
            {
                foreach (var kv in _planeComponents)
                    if (kv.Value.Grid == grid) return kv.Key;
            }

            var sph = hit.Visual as SphereVisual3D;
            if (sph != null)
            {
                foreach (var kv in _planeComponents)
                    if (kv.Value.CornerSpheres.Contains(sph) || kv.Value.EdgeSpheres.Contains(sph))
                        return kv.Key;
            }

            return null;
        }

        // ================================================================
        // HELPERS — Localizar plano dono de uma esfera (todos os planos)
        // ================================================================

        private ModelVisual3D FindPlaneOwnerOfSphere(SphereVisual3D sph, out bool isCorner,
                                                     out int cornerIndex,
                                                     out bool isEdge,
                                                     out string edgeOrientation)
        {
            // The out values are set to "not found" before any return. Within each plane, corners
            // are checked before edges. A corner yields its index in CornerSpheres; an edge yields
            // its orientation from EdgeOrientation, or "U" when none is stored.
            isCorner = false;
            cornerIndex = -1;
            isEdge = false;
            edgeOrientation = null;

            if (sph == null) return null;

            foreach (var kv in _planeComponents)
            {
                var comps = kv.Value;

                int ci = comps.CornerSpheres.IndexOf(sph);
                if (ci >= 0)
                {
                    isCorner = true;
                    cornerIndex = ci;
                    return kv.Key;
                }

                if (comps.EdgeSpheres.Contains(sph))
                {
                    isEdge = true;
                    string ori;
                    edgeOrientation = comps.EdgeOrientation.TryGetValue(sph, out ori) ? ori : "U";
                    return kv.Key;
                }
            }

            return null;
        }

        // ================================================================
        // HELPERS — Carregar variáveis globais do plano a partir do dicionário
        // ================================================================

        private void LoadPlaneGlobalsFrom(ModelVisual3D planoMesh)
        {
            // Copies a registered plane's frame and extents into the _plane* fields; does nothing
            // for a null or unregistered mesh.
            if (planoMesh == null) return;

            PlaneComponents p;
            if (!_planeComponents.TryGetValue(planoMesh, out p)) return;

            _planeOrigin = p.Origin;
            _planeNormal = p.Normal;
            _planeU = p.U;
            _planeV = p.V;
            _planeHalfUPos = p.HalfUPos;
            _planeHalfUNeg = p.HalfUNeg;
            _planeHalfVPos = p.HalfVPos;
            _planeHalfVNeg = p.HalfVNeg;

            // The lists and dictionary are new copies, so adding or removing spheres through these
            // fields leaves the plane's own collections unchanged; the sphere objects themselves
            // are shared.
            _planeCornerSpheres = p.CornerSpheres.ToList();
            _planeEdgeSpheres = p.EdgeSpheres.ToList();
            _edgeOrientation = p.EdgeOrientation.ToDictionary(
                                 k => k.Key, v => v.Value);
        }

        // ================================================================
        // HELPERS — Sistema de vínculo Plano <-> STLs
        // ================================================================

        private bool IsPlaneLinked(ModelVisual3D m)
        {
            // Matches by mesh reference. GetPlaneLink returns the first link for the mesh, or
            // null.
            return _linkedPlanes.Any(lp => lp.PlaneMesh == m);
        }

        private PlaneLink GetPlaneLink(ModelVisual3D m)
        {
            return _linkedPlanes.FirstOrDefault(lp => lp.PlaneMesh == m);
        }

        private void RemoverVinculoDoPlano(ModelVisual3D m)
        {
            // Only the first link found for the mesh is removed.
            if (m == null) return;
            var existing = _linkedPlanes.FirstOrDefault(lp => lp.PlaneMesh == m);
            if (existing != null)
                _linkedPlanes.Remove(existing);
        }

        /// <summary>
        /// Appends a translation to the transform group of every STL linked to the plane, and moves
        /// the sensors linked to those STLs by the same vector. Moves shorter than 0.0001 are
        /// ignored. Each call adds a new child, so the group gains one entry per applied move.
        /// </summary>
        private void ApplyLinkedPlaneTranslationToStl(Vector3D translation, ModelVisual3D planoMesh)
        {
            var link = GetPlaneLink(planoMesh);
            if (link == null) return;
            if (translation.Length < 0.0001) return;

            foreach (int si in link.LinkedStlIndices)
            {
                if (si < 0 || si >= _stlModels.Count) continue;
                var stlEntry = _stlModels[si];
                // Indices outside _stlModels and models without a group are skipped, and the
                // sensors linked to them are not moved either.
                if (stlEntry.ModelGroup == null) continue;

                var group = EnsureTransformGroup(stlEntry.ModelGroup);
                group.Children.Add(new TranslateTransform3D(translation.X, translation.Y, translation.Z));

                ApplySensorTranslationForStl(si, translation);
            }
        }

        /// <summary>
        /// Rotates the linked STLs by the rotation that turns oldN into newN, about center, by
        /// appending translate, rotate and translate back. Angles under 0.001 degrees return
        /// without any change.
        /// </summary>
        private void ApplyLinkedPlaneRotationToStl(Vector3D oldN, Vector3D newN,
                                                    Point3D center, ModelVisual3D pm)
        {
            var link = GetPlaneLink(pm);
            if (link == null) return;

            var rot = CalculateRotationBetweenVectors(oldN, newN);
            if (Math.Abs(rot.Angle) < 0.001) return;

            foreach (int si in link.LinkedStlIndices)
            {
                if (si < 0 || si >= _stlModels.Count) continue;
                var stlEntry = _stlModels[si];
                if (stlEntry.ModelGroup == null) continue;

                var group = EnsureTransformGroup(stlEntry.ModelGroup);
                group.Children.Add(new TranslateTransform3D(-center.X, -center.Y, -center.Z));
                group.Children.Add(new RotateTransform3D(rot));
                group.Children.Add(new TranslateTransform3D(center.X, center.Y, center.Z));

                ApplySensorRotationForStl(si, rot, center);
            }

            // LastNormal is updated only when a rotation was applied; the early returns leave it
            // unchanged.
            PlaneComponents p;
            if (_planeComponents.TryGetValue(pm, out p))
                link.LastNormal = p.Normal;
        }

        /// <summary>
        /// The Euler variant takes angles in degrees and does nothing when all three are under
        /// 0.001.
        /// </summary>
        private void ApplyLinkedPlaneEulerRotationToStl(double dX, double dY, double dZ,
                                                         Point3D center, ModelVisual3D pm)
        {
            var link = GetPlaneLink(pm);
            if (link == null) return;
            if (Math.Abs(dX) < 0.001 && Math.Abs(dY) < 0.001 && Math.Abs(dZ) < 0.001) return;

            foreach (int si in link.LinkedStlIndices)
            {
                if (si < 0 || si >= _stlModels.Count) continue;
                var stlEntry = _stlModels[si];
                if (stlEntry.ModelGroup == null) continue;

                var group = EnsureTransformGroup(stlEntry.ModelGroup);
                group.Children.Add(new TranslateTransform3D(-center.X, -center.Y, -center.Z));

                // Each axis is added only if its angle reaches 0.001, in X, Y, Z order.
                // Transform3DGroup applies children in order, which is the same order
                // RotacionarEuler uses for sensors and sketch points, so models and points end up
                // in the same place.
                if (Math.Abs(dX) >= 0.001)
                    group.Children.Add(new RotateTransform3D(
                        new AxisAngleRotation3D(new Vector3D(1, 0, 0), dX)));
                if (Math.Abs(dY) >= 0.001)
                    group.Children.Add(new RotateTransform3D(
                        new AxisAngleRotation3D(new Vector3D(0, 1, 0), dY)));
                if (Math.Abs(dZ) >= 0.001)
                    group.Children.Add(new RotateTransform3D(
                        new AxisAngleRotation3D(new Vector3D(0, 0, 1), dZ)));

                group.Children.Add(new TranslateTransform3D(center.X, center.Y, center.Z));

                ApplySensorEulerRotationForStl(si, dX, dY, dZ, center);
            }
        }

        /// <summary>
        /// Scans every sensor and moves those whose linked STL index equals stlIdx.
        /// </summary>
        private void ApplySensorTranslationForStl(int stlIdx, Vector3D translation)
        {
            foreach (var kv in _sensorLinkedStl)
            {
                if (kv.Value != stlIdx) continue;
                var sph = kv.Key;
                sph.Center = new Point3D(sph.Center.X + translation.X,
                                         sph.Center.Y + translation.Y,
                                         sph.Center.Z + translation.Z);
            }
        }

        private void ApplySensorEulerRotationForStl(int stlIdx, double dX, double dY, double dZ,
                                                     Point3D center)
        {
            foreach (var kv in _sensorLinkedStl)
            {
                if (kv.Value != stlIdx) continue;
                var sph = kv.Key;
                // Rotates the sensor's offset from center, then adds center back.
                sph.Center = center + RotacionarEuler(sph.Center - center, dX, dY, dZ);
            }
        }

        // Rotacao Euler X -> Y -> Z (graus) de um vetor, como a aplicada aos STLs vinculados
        private Vector3D RotacionarEuler(Vector3D v, double dX, double dY, double dZ)
        {
            // Angles arrive in degrees and are converted to radians for RotateVectorAroundAxis;
            // for example, dX = 90 passes π/2. An axis under 0.001 is skipped, matching the STL
            // version.
            if (Math.Abs(dX) >= 0.001)
                v = RotateVectorAroundAxis(v, new Vector3D(1, 0, 0), dX * Math.PI / 180.0);
            if (Math.Abs(dY) >= 0.001)
                v = RotateVectorAroundAxis(v, new Vector3D(0, 1, 0), dY * Math.PI / 180.0);
            if (Math.Abs(dZ) >= 0.001)
                v = RotateVectorAroundAxis(v, new Vector3D(0, 0, 1), dZ * Math.PI / 180.0);
            return v;
        }

        private void ApplySensorRotationForStl(int stlIdx, AxisAngleRotation3D rot, Point3D center)
        {
            // rot.Angle is in degrees, as AxisAngleRotation3D uses. The same 0.001 threshold as
            // the STL rotation applies, and the angle is converted to radians below.
            if (Math.Abs(rot.Angle) < 0.001) return;

            foreach (var kv in _sensorLinkedStl)
            {
                if (kv.Value != stlIdx) continue;
                var sph = kv.Key;

                Vector3D v = sph.Center - center;
                double rad = rot.Angle * Math.PI / 180.0;
                v = RotateVectorAroundAxis(v, rot.Axis, rad);
                sph.Center = center + v;
            }
        }

        // ================================================================
        // HELPERS — Esbocos seguem o plano vinculado (como STLs e sensores)
        // ================================================================

        private void ApplySketchTranslationForPlane(ModelVisual3D planoMesh, Vector3D translation)
        {
            // Unlike the STL translation, sketch points are moved with no minimum length.
            AplicarAosEsbocosDoPlano(planoMesh, p => p + translation);
        }

        private void ApplySketchEulerRotationForPlane(ModelVisual3D planoMesh, double dX, double dY, double dZ,
                                                      Point3D center)
        {
            if (Math.Abs(dX) < 0.001 && Math.Abs(dY) < 0.001 && Math.Abs(dZ) < 0.001) return;
            AplicarAosEsbocosDoPlano(planoMesh, p => center + RotacionarEuler(p - center, dX, dY, dZ));
        }

        /// <summary>
        /// For each sketch linked to this plane, applies mover to Center, EdgeP1 and EdgeP2 of
        /// every geometry, whatever its type. It then rebuilds that sketch's visuals and its leader
        /// lines, which read the moved geometry. Selection visuals are refreshed once after all
        /// sketches.
        /// </summary>
        private void AplicarAosEsbocosDoPlano(ModelVisual3D planoMesh, Func<Point3D, Point3D> mover)
        {
            foreach (var sketch in _sketches)
            {
                if (sketch.LinkedPlane != planoMesh) continue;
                foreach (var geo in sketch.Geometries)
                {
                    geo.Center = mover(geo.Center);
                    geo.EdgeP1 = mover(geo.EdgeP1);
                    geo.EdgeP2 = mover(geo.EdgeP2);
                }
                ReconstruirVisuaisEsboco(sketch);
                foreach (var geo in sketch.Geometries)
                    AtualizarLeaderLinesMIParaGeometria(geo, sketch);
            }
            AtualizarLineSelectionVisuals();
            AtualizarCircleSelectionVisualsDuranteDrag();
        }

        /// <summary>
        /// Returns the model's Transform3DGroup. When Transform is null or of another type, a new
        /// empty group is installed in its place. Callers append to the result.
        /// </summary>
        private Transform3DGroup EnsureTransformGroup(Model3DGroup modelGroup)
        {
            var g = modelGroup.Transform as Transform3DGroup;
            if (g == null)
            {
                g = new Transform3DGroup();
                modelGroup.Transform = g;
            }
            return g;
        }

        /// <summary>
        /// Context menu for a plane link offering rename, edit linked STLs, and delete; each
        /// handler captures link.
        /// </summary>
        private void MostrarContextMenuVinculo(PlaneLink link, TreeViewItem treeItem,
                                               MouseButtonEventArgs e)
        {
            var cm = new ContextMenu();

            var miRenomear = new MenuItem { Header = "Renomear Vinculo..." };
            miRenomear.Click += (s, ev) =>
            {
                var nome = PedirTextoAoUsuario("Renomear Vinculo", "Novo nome:", link.Name ?? "");
                if (nome != null) { link.Name = nome; RegistrarAcao("Vinculo", "Vinculo renomeado para: " + nome); PopulateDesignTree(); }
            };
            cm.Items.Add(miRenomear);

            var miEditarStls = new MenuItem { Header = "Editar STLs Vinculados..." };
            miEditarStls.Click += (s, ev) =>
            {
                var stlNames = _stlModels.Select(sE => sE.Name ?? IOPath.GetFileName(sE.FilePath)).ToList();
                // The dialog opens with the current linked indices preselected. On confirm, the
                // whole index list is replaced.
                var dlg = new SelectStlsForLinkWindow(stlNames, link.LinkedStlIndices) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.Confirmed)
                {
                    link.LinkedStlIndices = dlg.SelectedIndices;
                    RegistrarAcao("Vinculo", "STLs vinculados atualizados");
                    PopulateDesignTree();
                }
            };
            cm.Items.Add(miEditarStls);

            cm.Items.Add(new Separator());

            var miExcluir = new MenuItem { Header = "Excluir Vinculo" };
            miExcluir.Click += (s, ev) =>
            {
                // Only the link record is removed; transforms already appended to the STLs stay.
                _linkedPlanes.Remove(link);
                RegistrarAcao("Vinculo", (link.Name ?? "Vinculo") + " removido");
                PopulateDesignTree();
            };
            cm.Items.Add(miExcluir);

            cm.PlacementTarget = treeDesign;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Undo actions, with the most recent on top.
        /// </summary>
        private readonly Stack<UndoAction> _undoStack = new Stack<UndoAction>();
        private readonly List<BillboardTextVisual3D> _smartDimensionAnnotations = new List<BillboardTextVisual3D>();
        private readonly List<LinesVisual3D> _smartDimensionLeaderLines = new List<LinesVisual3D>();
        /// <summary>
        /// Maps from a dimension label (by reference) to its geometry, sketch, leader line and
        /// stored position.
        /// </summary>
        private readonly Dictionary<BillboardTextVisual3D, SketchGeometryEntry> _smartDimAnnotationToGeo = new Dictionary<BillboardTextVisual3D, SketchGeometryEntry>();
        private readonly Dictionary<BillboardTextVisual3D, SketchEntry> _smartDimAnnotationToSketch = new Dictionary<BillboardTextVisual3D, SketchEntry>();
        private readonly Dictionary<BillboardTextVisual3D, LinesVisual3D> _smartDimAnnotationToLeader = new Dictionary<BillboardTextVisual3D, LinesVisual3D>();
        private readonly Dictionary<BillboardTextVisual3D, Point3D> _smartDimAnnotationOriginalPos = new Dictionary<BillboardTextVisual3D, Point3D>();
        /// <summary>
        /// Either 1 or -1, set from the sign of the cursor's projection in
        /// CalcularDistanciaELadoOffset.
        /// </summary>
        private int _offsetSide = 1;
        private readonly List<DateTime> _escPressTimestamps = new List<DateTime>();
        private Model3DGroup _modelGroup = new Model3DGroup();
        /// <summary>
        /// Loaded models plus pattern clones, which are appended here. Plane links and sensors
        /// refer to models by their index in this list.
        /// </summary>
        private readonly List<StlModelEntry> _stlModels = new List<StlModelEntry>();
        private List<Point3D> _planePoints = new List<Point3D>();
        private List<ModelVisual3D> _planeMeshes = new List<ModelVisual3D>();
        private List<SphereVisual3D> _planeCornerSpheres = new List<SphereVisual3D>();
        private List<SphereVisual3D> _planeEdgeSpheres = new List<SphereVisual3D>();
        private Dictionary<SphereVisual3D, string> _edgeOrientation = new Dictionary<SphereVisual3D, string>();
        private readonly List<ModelVisual3D> _currentPlaneCones = new List<ModelVisual3D>();
        private List<SphereVisual3D> _sensorMarkers = new List<SphereVisual3D>();
        private Dictionary<SphereVisual3D, string> _sensorNames = new Dictionary<SphereVisual3D, string>();
        private Dictionary<SphereVisual3D, string> _sensorIds = new Dictionary<SphereVisual3D, string>();
        /// <summary>
        /// Sensor sphere → index in _stlModels, used to move sensors together with their STL.
        /// </summary>
        private Dictionary<SphereVisual3D, int> _sensorLinkedStl = new Dictionary<SphereVisual3D, int>();
        private Dictionary<SphereVisual3D, ModelVisual3D> _sensorLinkedPlane = new Dictionary<SphereVisual3D, ModelVisual3D>();
        private double _sensorMoveStep = 0.05;
        private int _altDraggingCornerIndex = -1;
        private int _directDragCornerIndex = -1;
        /// <summary>
        /// Keyed by the plane's mesh visual; lookups from hits, links and sketches go through this
        /// map.
        /// </summary>
        private readonly Dictionary<ModelVisual3D, PlaneComponents> _planeComponents = new Dictionary<ModelVisual3D, PlaneComponents>();
        private readonly List<ModelVisual3D> _systemPlanes = new List<ModelVisual3D>();
        /// <summary>
        /// Each link lists the STL indices that follow one plane.
        /// </summary>
        private readonly List<PlaneLink> _linkedPlanes = new List<PlaneLink>();
        private List<Point3D> _measurePoints = new List<Point3D>();
        private readonly List<ModelVisual3D> _measureCones = new List<ModelVisual3D>();
        private readonly List<SketchEntry> _sketches = new List<SketchEntry>();
        private readonly List<SelectedEdgeEntry> _selectedEdges = new List<SelectedEdgeEntry>();
        private readonly List<PointsVisual3D> _circleHighlightQuadrantMarkers = new List<PointsVisual3D>();
        private readonly List<PointsVisual3D> _selectedCircleQuadrantMarkers = new List<PointsVisual3D>();
        private readonly List<PointsVisual3D> _lineHighlightMarkers = new List<PointsVisual3D>();
        private readonly List<PointsVisual3D> _lineSelectionMarkers = new List<PointsVisual3D>();
        private readonly List<CircularPatternEntry> _circularPatterns = new List<CircularPatternEntry>();
        private double _lastSphereCamDistance = -1;
        /// <summary>
        /// Cached scene radius for the clip planes. The value -1 and the dirty flag force a
        /// recompute on the next camera change.
        /// </summary>
        private double _cachedSceneRadius = -1;
        private bool _sceneRadiusDirty = true;

        private const double CircleHighlightThickness = 3.0;
        private const int GRID_DIVISIONS = 10;
        private const double SnapFactor = 2.0;
        private const double SnapIndicatorSize = 10;

        // Plano em construcao (espelho do plano ativo)
        private Point3D _planeOrigin;
        private Vector3D _planeNormal;
        private Vector3D _planeU;
        private Vector3D _planeV;
        private double _planeHalfU;
        private double _planeHalfV;
        /// <summary>
        /// Separate positive and negative half extents along U and V, filled from PlaneComponents
        /// by LoadPlaneGlobalsFrom.
        /// </summary>
        private double _planeHalfUPos;
        private double _planeHalfUNeg;
        private double _planeHalfVPos;
        private double _planeHalfVNeg;
        private bool _planeDefined;
        private LinesVisual3D _planeGrid;
        private ModelVisual3D _activePlaneMesh;
        private ModelVisual3D _hoverPreviewPlaneMesh;

        // Modos
        private bool _isNewPlaneMode;
        private bool _isNewSensorMode;
        private bool _isNewSketchLineMode;
        private bool _isNewSketchCircleMode;
        private bool _isNewSketchPointMode;
        private bool _isNewSketchPointRefMode;
        private bool _isMeasureMode;
        private bool _isSmartDimensionMode;
        private bool _isOffsetLineMode;
        private bool _isTrimMode;
        private bool _isPlanoPerpendicularLinhaMode;

        // Arrastos: Alt+Direito, esferas do plano, linha, circunferencia e etiqueta MI
        private bool _isAltResizing;
        private bool _isAltDraggingCorner;
        private bool _isAltDraggingEdge;
        private SphereVisual3D _altDraggingCornerSphere;
        private SphereVisual3D _altDraggingEdgeSphere;
        private string _altDraggingEdgeOrientation;
        private Point3D _altStartHit;
        private double _altStartDistance;
        private double _altStartHalfU;
        private double _altStartHalfV;
        private bool _prevIsZoomEnabled;
        private bool _prevIsPanEnabled;
        private bool _prevIsRotationEnabled;
        private bool _isDirectSphereDrag;
        private bool _isDirectDragCorner;
        private bool _isDirectDragEdge;
        private ModelVisual3D _directDragPlaneMesh;
        private string _directDragEdgeOrientation;
        private bool _prevIsZoomEnabled_Direct;
        private bool _prevIsPanEnabled_Direct;
        private bool _prevIsRotationEnabled_Direct;
        private bool _isDraggingPlane;
        private bool _isDraggingLinePoint;
        private string _lineDragPointType;
        private SketchGeometryEntry _lineDragGeo;
        private SketchEntry _lineDragSketch;
        private Point3D _lineDragOrigP1;
        private Point3D _lineDragOrigP2;
        private Point3D _lineDragStartHit;
        private bool _lineDragEndpointIsFree;
        private bool _lineDragPrevIsZoomEnabled;
        private bool _lineDragPrevIsPanEnabled;
        private bool _lineDragPrevIsRotationEnabled;
        private bool _isDraggingCirclePoint;
        private string _circleDragPointType;
        private SketchGeometryEntry _circleDragGeo;
        private SketchEntry _circleDragSketch;
        private Point3D _circleDragOrigCenter;
        private double _circleDragOrigRadius;
        private Point3D _circleDragStartHit;
        private bool _circleDragPrevIsZoomEnabled;
        private bool _circleDragPrevIsPanEnabled;
        private bool _circleDragPrevIsRotationEnabled;
        private bool _isDraggingSmartAnnotation;
        private BillboardTextVisual3D _draggedAnnotation;
        private SketchGeometryEntry _draggedAnnotationGeo;
        private SketchEntry _draggedAnnotationSketch;
        private LinesVisual3D _draggedAnnotationLeaderLine;
        private Point3D _annotationDragStartHit;
        private Point3D _annotationDragOrigPos;
        /// <summary>
        /// Navigation flags saved by IniciarDragEtiquetaMI and restored by FinalizarDragEtiquetaMI.
        /// Each drag kind keeps its own saved set.
        /// </summary>
        private bool _annotationDragPrevIsZoomEnabled;
        private bool _annotationDragPrevIsPanEnabled;
        private bool _annotationDragPrevIsRotationEnabled;

        // Destaque (hover) e selecao: arestas STL, linhas e circunferencias
        private bool _hasHighlightedEdge;
        private Point3D _highlightedEdgeP1;
        private Point3D _highlightedEdgeP2;
        private GeometryModel3D _highlightedEdgeModel;
        private LinesVisual3D _edgeHighlightVisual;
        private bool _hasSelectedEdge;
        private bool _hasHighlightedLine;
        private SketchGeometryEntry _highlightedLineGeo;
        private SketchEntry _highlightedLineSketch;
        private LinesVisual3D _lineHighlightOverlay;
        private Color _lineOriginalColor;
        private double _lineOriginalThickness;
        private bool _hasSelectedLine;
        private SketchGeometryEntry _selectedLineGeo;
        private SketchEntry _selectedLineSketch;
        private LinesVisual3D _lineSelectionOverlay;
        private bool _hasHighlightedCircle;
        private SketchGeometryEntry _highlightedCircleGeo;
        private SketchEntry _highlightedCircleSketch;
        private LinesVisual3D _circleHighlightOverlay;
        private PointsVisual3D _circleHighlightCenterMarker;
        private Color _circleOriginalColor;
        private double _circleOriginalThickness;
        private bool _hasSelectedCircle;
        private SketchGeometryEntry _selectedCircleGeo;
        private SketchEntry _selectedCircleSketch;
        private LinesVisual3D _circleSelectionOverlay;
        private PointsVisual3D _selectedCircleCenterMarker;

        // Offset de linha
        private SketchGeometryEntry _offsetSourceLine;
        private SketchEntry _offsetSourceSketch;
        private Point3D _offsetSourceP1;
        private Point3D _offsetSourceP2;
        /// <summary>
        /// Non-negative after each measurement; the direction is held in _offsetSide.
        /// </summary>
        private double _offsetDistance;
        private Vector3D _offsetNormalNoPlano;
        private LinesVisual3D _offsetPreviewVisual;

        // Esboco: linha em construcao e snap
        private Point3D? _sketchLineFirstPoint;
        private ModelVisual3D _sketchLineFirstPointMarker;
        private LinesVisual3D _linePreviewVisual;
        private PointsVisual3D _snapIndicatorMarker;
        private Point3D? _lastSnapPoint;

        // Medicao
        private LinesVisual3D _measureLine;
        private MeasureResultWindow _measureResultWindow;

        // Arquivo e hospedeiro (SIA)
        private string _currentProjectPath;
        private string _projectFileId;
        private string _stlPath;
        private int _sensorId;
        private string _connectionString;

        private QuickAccessWindow _quickAccessWindow;
        private DateTime? _lastSpacePressTimestamp;
        private bool _isCameraChangedHandlerRegisteredMI;
        private static bool _temaFluent8SIMCarregado;

        /// <summary>
        /// Leaves _stlPath and _connectionString null, so the Loaded handler takes the plane-only
        /// start-up path.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            GarantirTemaFluent8SIM();
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Stores the sensor id, STL path and connection string for the Loaded handler to read.
        /// </summary>
        public MainWindow(int sensorId, string stlPath, string connectionString)
        {
            InitializeComponent();
            GarantirTemaFluent8SIM();
            _sensorId = sensorId;
            _stlPath = stlPath;
            _connectionString = connectionString;
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Runs on Loaded, when the viewport exists, and wires the camera, input and undo first.
        /// With neither an STL path nor a connection string, only the initial planes are loaded and
        /// the title is updated. Otherwise the sensor and STL are loaded before the planes, and the
        /// project's total sensor count is logged.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ConfigurarCameraOrtografica();
            ConfigurarEventosMouse();
            ConfigurarAtalhosDesfazer();

            if (string.IsNullOrEmpty(_stlPath) && string.IsNullOrEmpty(_connectionString))
            {
                CarregarPlanosIniciais();
                PopulateDesignTree();
                AtualizarTituloJanela();
                return;
            }

            CarregarSensorInicial();
            CarregarStlInicial();
            CarregarPlanosIniciais();
            PopulateDesignTree();

            int totalSensores = CalcularTotalSensoresProjeto();
            RegistrarAcao("Sistema", "Total de sensores no projeto: " + totalSensores.ToString());
        }

        // ================================================================
        // CÂMERA — Ortográfica com clipping automático
        // ================================================================

        private void ConfigurarCameraOrtografica()
        {
            // An existing orthographic camera keeps its view and only gets wide clip planes. Any
            // other camera is replaced by an orthographic one at (0,0,5000) looking down −Z, 4000
            // units wide. A negative near distance keeps geometry behind the camera position
            // visible in an orthographic view.
            var ortho = viewport.Camera as OrthographicCamera;
            if (ortho != null)
            {
                ortho.NearPlaneDistance = -100000;
                ortho.FarPlaneDistance = 100000;
            }
            else
            {
                var novaCamera = new OrthographicCamera
                {
                    Position = new Point3D(0, 0, 5000),
                    LookDirection = new Vector3D(0, 0, -1),
                    UpDirection = new Vector3D(0, 1, 0),
                    Width = 4000,
                    NearPlaneDistance = -100000,
                    FarPlaneDistance = 100000
                };
                viewport.Camera = novaCamera;
            }

            // Changed belongs to the camera object, so the handler is attached to the current
            // camera and, through CameraChanged, to each camera assigned later.
            if (viewport.Camera != null)
                viewport.Camera.Changed += Camera_Changed_AjustarClipping;

            viewport.CameraChanged += (s, ev) =>
            {
                if (viewport.Camera != null)
                    viewport.Camera.Changed += Camera_Changed_AjustarClipping;
            };
        }

        /// <summary>
        /// On every camera change, sets the clip planes to ±max(3 × scene radius, 2 × camera
        /// distance from the world origin). Example: radius 2293.1 with the camera at (0,0,5000)
        /// gives max(6879.4, 10000), so the range is −10000 to 10000. Non-orthographic cameras get
        /// a near plane of 0.001 instead. Exceptions are swallowed.
        /// </summary>
        private void Camera_Changed_AjustarClipping(object sender, EventArgs e)
        {
            try
            {
                var cam = viewport.Camera;
                if (cam == null) return;

                double raioCena;
                // The radius is recomputed only after InvalidarCacheRaioDaCena marks it dirty, or
                // while no positive value is cached.
                if (_sceneRadiusDirty || _cachedSceneRadius <= 0)
                {
                    raioCena = CalcularRaioDaCena();
                    _cachedSceneRadius = raioCena;
                    _sceneRadiusDirty = false;
                }
                else
                {
                    raioCena = _cachedSceneRadius;
                }

                // Distance is measured from the world origin, not from the scene's center.
                double distCamera = (cam.Position - new Point3D(0, 0, 0)).Length;
                double alcance = Math.Max(raioCena * 3, distCamera * 2);

                if (cam is OrthographicCamera)
                {
                    cam.NearPlaneDistance = -alcance;
                    cam.FarPlaneDistance = alcance;
                }
                else
                {
                    cam.NearPlaneDistance = 0.001;
                    cam.FarPlaneDistance = alcance;
                }
            }
            catch
            {
            }
        }

        private void InvalidarCacheRaioDaCena()
        {
            _sceneRadiusDirty = true;
        }

        /// <summary>
        /// For each STL with non-empty bounds, the reach is the distance from the origin to the box
        /// center plus half the box diagonal; the largest reach wins, with 1621.5·√2 (≈2293.1) as
        /// the lower bound. Example: bounds at (0,0,0) of size 100×200×200 give a diagonal of 300
        /// and a center distance of 150, so the reach is 300 and 2293.1 is returned.
        /// </summary>
        private double CalcularRaioDaCena()
        {
            double raio = 0;

            foreach (var stlEntry in _stlModels)
            {
                if (stlEntry.ModelGroup == null) continue;

                var bounds = stlEntry.ModelGroup.Bounds;
                if (bounds.IsEmpty) continue;

                double diagonal = Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ);
                double cx = bounds.X + bounds.SizeX / 2;
                double cy = bounds.Y + bounds.SizeY / 2;
                double cz = bounds.Z + bounds.SizeZ / 2;
                double alcance = Math.Sqrt(cx * cx + cy * cy + cz * cz) + diagonal / 2;
                if (alcance > raio) raio = alcance;
            }

            double raioPlanos = 1621.5 * Math.Sqrt(2);
            if (raioPlanos > raio) raio = raioPlanos;

            if (raio < 1) raio = 5000;

            return raio;
        }

        // ================================================================
        // EVENTOS — Mouse e teclado do viewport
        // ================================================================

        private void ConfigurarEventosMouse()
        {
            // Several handlers share the same Preview events, and WPF invokes them in subscription
            // order, so the AltRight handlers run before the direct sphere-drag and edge-highlight
            // handlers.
            viewport.PreviewMouseDown += AltRight_PreviewMouseDown;
            viewport.PreviewMouseMove += AltRight_PreviewMouseMove;
            viewport.PreviewMouseUp += AltRight_PreviewMouseUp;

            viewport.PreviewMouseMove += DirectSphereDrag_PreviewMouseMove;
            viewport.PreviewMouseUp += DirectSphereDrag_PreviewMouseUp;

            viewport.PreviewMouseMove += EdgeHighlight_PreviewMouseMove;

            this.PreviewKeyDown += MainWindow_PreviewKeyDown;

            // Making the viewport focusable and taking focus on mouse down lets the window's
            // PreviewKeyDown receive keys after a click in the 3D view.
            viewport.Focusable = true;
            viewport.PreviewMouseDown += Viewport_CapturarFoco;

            // Follows the same pattern as the clipping handler: attached to the current camera and
            // attached again when the camera is replaced.
            if (viewport.Camera != null)
                viewport.Camera.Changed += Camera_Changed_AtualizarEsferas;

            viewport.CameraChanged += (s, ev) =>
            {
                if (viewport.Camera != null)
                    viewport.Camera.Changed += Camera_Changed_AtualizarEsferas;
            };
        }

        /// <summary>
        /// Focus moves to the window only when keyboard focus is outside it, so a focused control
        /// inside the window keeps its focus.
        /// </summary>
        private void Viewport_CapturarFoco(object sender, MouseButtonEventArgs e)
        {
            if (!this.IsKeyboardFocusWithin)
                this.Focus();
        }
    }
}
