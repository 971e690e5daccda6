/*
 * Manages the editable geometry of 2D sketches in the main window. It appends arcs to a sketch and
 * locks or unlocks whole geometries or single reference points, recolouring their visuals to
 * match. It drags a selected circle's centre or quadrant points across the sketch plane, keeps an
 * undo stack bound to a menu item and Ctrl+Z, and rebuilds the design tree without losing which
 * nodes were expanded. A circle drag runs as TentarIniciarCircleDrag, then ProcessarCircleDragMove
 * on each mouse move, then FinalizarCircleDrag; the drag fields filled at the start are cleared at
 * the end. Lock changes and the end of a drag call PopulateDesignTree so the tree shows the new
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        // =====================================================================
        //  DRAG AND DROP DO PONTO DA CIRCUNFERÊNCIA SELECIONADA
        // =====================================================================

        // -- Helper: Cria arco no esboco
        private void CriarArcoNoEsbocoInterno(SketchEntry sketch, Point3D centro, double raio, double startAngle, double endAngle, PlaneComponents comps)
        {
            // With no sketch nothing is created, neither the visual nor the entry.
            if (sketch == null) return;
            
            // The span is taken counter-clockwise from start to end and wrapped into one turn. For
            // example, start 6.11 rad and end 0.17 rad give -5.94 + 6.28 = 0.34 rad.
            double angSpan = endAngle - startAngle;
            if (angSpan < 0) angSpan += 2.0 * Math.PI;
            // Equal start and end angles give a span of 0, so they are rejected here instead of
            // producing a full circle; any span under 1e-6 rad is dropped the same way.
            if (angSpan < 1e-6) return;

            // Criar visual do arco
            var arcVisual = CriarCircunferenciaVisual(centro, raio, comps.Normal, comps.U, comps.V, startAngle, endAngle);
            
            // The visual is put in the viewport only when the sketch is shown, but the entry below
            // keeps a reference to it and is stored either way.
            if (sketch.IsVisible)
                viewport.Children.Add(arcVisual);

            // Arcs are stored with Type "Circunferencia", the same as circles; only StartAngle and
            // EndAngle set them apart.
            var arcGeo = new SketchGeometryEntry
            {
                Name = GerarNomeUnicoGeometria(sketch, "Arco"),
                Type = "Circunferencia",
                Center = centro,
                Radius = raio,
                StartAngle = startAngle,
                EndAngle = endAngle,
                Visual = arcVisual,
                IsVisible = true
            };
            // The arc is appended last, after its name was made unique against the existing
            // geometries.
            sketch.Geometries.Add(arcGeo);
        }

        // =====================================================================
        //  BLOQUEIO DE PONTOS  -  HandleBloquearGeometria / DesbloquearGeometria
        // =====================================================================

        private void MenuBloquearGeometria_Click(object sender, RoutedEventArgs e)
        {
            // Any active mode is switched off first, so the lock never runs inside a pending tool
            // operation.
            DesativarTodosModosAtivos();

            // A selected line and a selected circle are both locked in one click; the message
            // appears only when neither selection is present.
            bool hasAction = false;
            if (_hasSelectedLine && _selectedLineGeo != null)
            {
                BloquearGeometriaCompleta(_selectedLineSketch, _selectedLineGeo);
                hasAction = true;
            }
            if (_hasSelectedCircle && _selectedCircleGeo != null)
            {
                BloquearGeometriaCompleta(_selectedCircleSketch, _selectedCircleGeo);
                hasAction = true;
            }
            if (!hasAction)
                System.Windows.MessageBox.Show("Selecione uma geometria (linha ou circunferencia) antes de bloquear.");
        }

        /// <summary>
        /// Mirrors the lock handler: both selections are unlocked if present, and a message is
        /// shown only when neither is.
        /// </summary>
        private void MenuDesbloquearGeometria_Click(object sender, RoutedEventArgs e)
        {
            DesativarTodosModosAtivos();

            bool hasAction = false;
            if (_hasSelectedLine && _selectedLineGeo != null)
            {
                DesbloquearGeometriaCompleta(_selectedLineSketch, _selectedLineGeo);
                hasAction = true;
            }
            if (_hasSelectedCircle && _selectedCircleGeo != null)
            {
                DesbloquearGeometriaCompleta(_selectedCircleSketch, _selectedCircleGeo);
                hasAction = true;
            }
            if (!hasAction)
                System.Windows.MessageBox.Show("Selecione uma geometria bloqueada para desbloquear.");
        }

        /// <summary>
        /// Locking is type-agnostic here: all four flags are set whatever the geometry type. A
        /// second lock only writes a log entry and does not refresh the tree.
        /// </summary>
        private void BloquearGeometriaCompleta(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null) return;
            if (geo.IsLocked)
            {
                RegistrarAcao("Bloqueio", $"{geo.Name} ja esta bloqueada");
                return;
            }
            geo.IsLocked = true;
            geo.LockedP1 = true;
            geo.LockedP2 = true;
            geo.LockedCenter = true;
            AplicarCorBloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} bloqueada (corpo completo)");
            PopulateDesignTree();
        }

        private void DesbloquearGeometriaCompleta(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null) return;
            // The geometry counts as unlocked only if all four flags are false. A single locked
            // end is enough to trigger a full unlock that clears every flag.
            if (!geo.IsLocked && !geo.LockedP1 && !geo.LockedP2 && !geo.LockedCenter)
            {
                RegistrarAcao("Bloqueio", $"{geo.Name} nao esta bloqueada");
                return;
            }
            geo.IsLocked = false;
            geo.LockedP1 = false;
            geo.LockedP2 = false;
            geo.LockedCenter = false;
            AplicarCorDesbloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} desbloqueada");
            PopulateDesignTree();
        }

        /// <summary>
        /// Lines only. IsLocked becomes true once both ends are locked, but the locked colour is
        /// applied as soon as one end is.
        /// </summary>
        private void BloquearReferenciaP1(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Type != "Linha") return;
            geo.LockedP1 = true;
            if (geo.LockedP1 && geo.LockedP2)
                geo.IsLocked = true;
            AplicarCorBloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} P1 bloqueado");
            PopulateDesignTree();
        }

        private void BloquearReferenciaP2(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Type != "Linha") return;
            geo.LockedP2 = true;
            if (geo.LockedP1 && geo.LockedP2)
                geo.IsLocked = true;
            AplicarCorBloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} P2 bloqueado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Circles and points have one reference, the centre, so locking it also marks the whole
        /// geometry as locked.
        /// </summary>
        private void BloquearReferenciaCentro(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null) return;
            if (geo.Type != "Circunferencia" && geo.Type != "Ponto") return;
            geo.LockedCenter = true;
            geo.IsLocked = true;
            AplicarCorBloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} centro bloqueado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Clearing one end always clears IsLocked. The default colour returns only when the other
        /// end is free too, so a line with P2 still locked keeps the locked colour.
        /// </summary>
        private void DesbloquearReferenciaP1(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Type != "Linha") return;
            geo.LockedP1 = false;
            geo.IsLocked = false;
            if (!geo.LockedP1 && !geo.LockedP2)
                AplicarCorDesbloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} P1 desbloqueado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Same as the P1 version, for the second end.
        /// </summary>
        private void DesbloquearReferenciaP2(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Type != "Linha") return;
            geo.LockedP2 = false;
            geo.IsLocked = false;
            if (!geo.LockedP1 && !geo.LockedP2)
                AplicarCorDesbloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} P2 desbloqueado");
            PopulateDesignTree();
        }

        /// <summary>
        /// There is no type check here. LockedCenter and IsLocked are cleared and the default
        /// colour is restored for any geometry type.
        /// </summary>
        private void DesbloquearReferenciaCentro(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null) return;
            geo.LockedCenter = false;
            geo.IsLocked = false;
            AplicarCorDesbloqueio(geo);
            RegistrarAcao("Bloqueio", $"{geo.Name} centro desbloqueado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Line visuals change colour in place. Sphere visuals get a new material. Any other visual
        /// type, or a missing visual, is left as it is.
        /// </summary>
        private void AplicarCorBloqueio(SketchGeometryEntry geo)
        {
            if (geo == null || geo.Visual == null) return;
            if (geo.Visual is LinesVisual3D lines)
                lines.Color = GeometryLockedColor;
            else if (geo.Visual is SphereVisual3D sphere)
                sphere.Material = MaterialHelper.CreateMaterial(GeometryLockedColor);
        }

        /// <summary>
        /// Lines also get their thickness reset to 2. Spheres go back to a fixed red rather than
        /// GeometryDefaultColor.
        /// </summary>
        private void AplicarCorDesbloqueio(SketchGeometryEntry geo)
        {
            if (geo == null || geo.Visual == null) return;
            if (geo.Visual is LinesVisual3D lines)
            {
                lines.Color = GeometryDefaultColor;
                lines.Thickness = 2;
            }
            else if (geo.Visual is SphereVisual3D sphere)
                sphere.Material = MaterialHelper.CreateMaterial(Color.FromRgb(220, 40, 40));
        }

        /// <summary>
        /// A fully locked geometry reports every point as locked. For a line with only LockedP1, P1
        /// gives true, P2 gives false and Mid gives true, since the midpoint depends on both ends.
        /// An unknown point name or type gives false.
        /// </summary>
        private bool PontoEstaBloqueado(SketchGeometryEntry geo, string pontoTipo)
        {
            if (geo == null) return false;
            if (geo.IsLocked) return true;
            if (geo.Type == "Linha")
            {
                if (pontoTipo == "P1") return geo.LockedP1;
                if (pontoTipo == "P2") return geo.LockedP2;
                if (pontoTipo == "Mid") return geo.LockedP1 || geo.LockedP2;
            }
            else if (geo.Type == "Circunferencia" || geo.Type == "Ponto")
                return geo.LockedCenter;
            return false;
        }

        private bool GeometriaPossuiBloqueio(SketchGeometryEntry geo)
        {
            // True if any of the four flags is set, so a line with one locked end already counts
            // as having a lock.
            return geo != null && (geo.IsLocked || geo.LockedP1 || geo.LockedP2 || geo.LockedCenter);
        }

        private Color ObterCorGeometria(SketchGeometryEntry geo)
        {
            // Any lock, partial or full, selects the locked colour.
            if (geo != null && GeometriaPossuiBloqueio(geo))
                return GeometryLockedColor;
            return GeometryDefaultColor;
        }

        // =====================================================================
        //  CIRCUNFERENCIA DRAG  -  MOVE CENTER AND RESIZE VIA QUADRANT POINTS
        // =====================================================================

        private double CalcCircleDragTolerance()
        {
            // Drag hit testing uses the same tolerance as snapping, so a point can be grabbed from
            // the same distance it snaps at.
            return CalcSnapTolerance();
        }

        // Detecta o ponto proximo e inicia o drag
        private bool TentarIniciarCircleDrag(Point pos)
        {
            // A drag needs a selected circle with its sketch. The checks then run in order:
            // preconditions, projection onto the plane, nearest point, and per-point lock. Any
            // failure returns false with no state changed.
            if (!_hasSelectedCircle || _selectedCircleGeo == null || _selectedCircleSketch == null)
                return false;
            
            var geo = _selectedCircleGeo;
            var sketch = _selectedCircleSketch;
            
            if (!ValidarPreCondicoesDragCircle(geo, sketch))
                return false;

            var hitOnPlane = ProjetarCursorNoPlanoDoEsboco(pos, sketch);
            if (!hitOnPlane.HasValue)
                return false;

            string tipoPonto = DeterminarPontoProximoCircle(hitOnPlane.Value, geo, sketch);
            if (tipoPonto == null)
                return false;

            if (!ValidarBloqueioParaDrag(geo, tipoPonto))
                return false;

            // Drag state is set only after every check passes.
            IniciarDragCircle(geo, sketch, hitOnPlane.Value, tipoPonto);
            return true;
        }

        // =====================================================================
        //  Métodos auxiliares para TentarIniciarCircleDrag
        // =====================================================================

        private bool ValidarPreCondicoesDragCircle(SketchGeometryEntry geo, SketchEntry sketch)
        {
            // A fully locked circle cannot be dragged at all. Otherwise its sketch must be linked
            // to a plane that has entries in _planeComponents.
            if (geo.IsLocked) return false;
            if (sketch.LinkedPlane == null) return false;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var comps))
                return false;
            return true;
        }

        private bool ValidarBloqueioParaDrag(SketchGeometryEntry geo, string tipo)
        {
            // A centre drag is refused by LockedCenter and a resize by IsDimensionLocked; each
            // lock blocks only its own kind of drag.
            if (tipo == "Center" && geo.LockedCenter) return false;
            if (tipo == "Quadrant" && geo.IsDimensionLocked) return false;
            return true;
        }

        private Point3D? ProjetarCursorNoPlanoDoEsboco(Point pos, SketchEntry sketch)
        {
            if (sketch.LinkedPlane == null)
                return null;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var comps))
                return null;
            
            // The screen position becomes a 3D ray, and the ray is cut with the plane through the
            // sketch origin along its normal. A missing ray or missing plane data gives null, and
            // callers skip that position.
            var ray = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (!ray.HasValue)
                return null;
            
            var r = ray.Value;
            var sketchPlane = new Plane3D(comps.Origin, comps.Normal);
            return sketchPlane.IntersectRay(r);
        }

        private string DeterminarPontoProximoCircle(Point3D hitOnPlane, SketchGeometryEntry geo, SketchEntry sketch)
        {
            // Both distances are measured in 3D from the hit point, which already lies on the
            // sketch plane.
            double tol = CalcCircleDragTolerance();
            
            // Distancia ao centro
            double distCenter = (hitOnPlane - geo.Center).Length;
            
            // Distancia aos pontos de quadrante (right, left, top, bottom)
            var quadrantPts = ObterPontosQuadranteCircle(geo, sketch);
            // Only the smallest quadrant distance is kept, not which quadrant it was, because any
            // quadrant resizes the circle the same way.
            double minDistQuadrant = double.MaxValue;
            foreach (var qp in quadrantPts)
            {
                double dist = (hitOnPlane - qp).Length;
                if (dist < minDistQuadrant) minDistQuadrant = dist;
            }

            // Determinar qual ponto esta mais proximo (dentro da tolerancia)
            string result = null;
            // The nearest candidate inside the tolerance wins, and comparisons are strict so a tie
            // keeps "Center". With tol 0.5, centre 0.3 and quadrant 0.2 the result is "Quadrant";
            // if both are 0.6 the result is null.
            double bestDist = double.MaxValue;
            if (distCenter < tol && distCenter < bestDist)
            {
                bestDist = distCenter;
                result = "Center";
            }
            if (minDistQuadrant < tol && minDistQuadrant < bestDist)
            {
                bestDist = minDistQuadrant;
                result = "Quadrant";
            }
            return result;
        }

        /// <summary>
        /// The points are centre ± U·r and centre ± V·r in the plane's own axes. Without plane data
        /// the list is empty, so the quadrant distance stays at MaxValue and can never be chosen.
        /// </summary>
        private List<Point3D> ObterPontosQuadranteCircle(SketchGeometryEntry geo, SketchEntry sketch)
        {
            var result = new List<Point3D>();
            if (sketch.LinkedPlane == null)
                return result;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var comps))
                return result;
            
            double r = geo.Radius;
            Point3D c = geo.Center;
            
            result.Add(c + comps.U * r);           // right
            result.Add(c - comps.U * r);           // left
            result.Add(c + comps.V * r);           // top
            result.Add(c - comps.V * r);           // bottom
            
            return result;
        }

        /// <summary>
        /// The original centre and radius and the first hit are stored once. Each centre move is
        /// then computed from these start values rather than step by step, so small errors do not
        /// add up.
        /// </summary>
        private void IniciarDragCircle(SketchGeometryEntry geo, SketchEntry sketch, Point3D hitOnPlane, string tipo)
        {
            _isDraggingCirclePoint = true;
            _circleDragPointType = tipo;
            _circleDragGeo = geo;
            _circleDragSketch = sketch;
            _circleDragOrigCenter = geo.Center;
            _circleDragOrigRadius = geo.Radius;
            _circleDragStartHit = hitOnPlane;

            // Navigation is switched off so the left-drag does not also rotate or pan the camera.
            // Capturing the mouse keeps move events arriving when the cursor leaves the viewport.
            DesabilitarNavegacaoViewportParaCircleDrag();
            viewport.CaptureMouse();
        }

        private void DesabilitarNavegacaoViewportParaCircleDrag()
        {
            // The previous settings are saved so that FinalizarCircleDrag restores exactly what
            // was set before, not blanket true values.
            _circleDragPrevIsZoomEnabled = viewport.IsZoomEnabled;
            _circleDragPrevIsPanEnabled = viewport.IsPanEnabled;
            _circleDragPrevIsRotationEnabled = viewport.IsRotationEnabled;
            viewport.IsZoomEnabled = false;
            viewport.IsPanEnabled = false;
            viewport.IsRotationEnabled = false;
        }

        private void RestaurarNavegacaoViewportAposCircleDrag()
        {
            viewport.IsZoomEnabled = _circleDragPrevIsZoomEnabled;
            viewport.IsPanEnabled = _circleDragPrevIsPanEnabled;
            viewport.IsRotationEnabled = _circleDragPrevIsRotationEnabled;
        }

        // Processa o movimento do drag
        private void ProcessarCircleDragMove(Point pos)
        {
            // Moves are ignored when no drag is running. A move whose ray misses the plane is
            // skipped, and the geometry stays where it was.
            if (!_isDraggingCirclePoint || _circleDragGeo == null || _circleDragSketch == null)
                return;

            var hitOnPlane = ProjetarCursorNoPlanoDoEsboco(pos, _circleDragSketch);
            if (!hitOnPlane.HasValue)
                return;

            if (_circleDragPointType == "Center")
                ProcessarDragCentro(hitOnPlane.Value);
            else if (_circleDragPointType == "Quadrant")
                ProcessarDragQuadrante(hitOnPlane.Value);

            // Visuals are rebuilt only after the geometry changed. The selection overlay is
            // redrawn last because it copies points from the rebuilt circle visual.
            ReconstruirVisuaisEsboco(_circleDragSketch);
            AtualizarLeaderLinesMIParaGeometria(_circleDragGeo, _circleDragSketch);
            AtualizarCircleSelectionVisualsDuranteDrag();
        }

        private void ProcessarDragCentro(Point3D hitOnPlane)
        {
            // Calcular delta
            Vector3D delta = hitOnPlane - _circleDragStartHit;
            // The new centre is the original centre plus the cursor's travel since the grab, so
            // the grab offset is kept. Centre (0,0,0), grab at (0.1,0,0) and cursor at (5.1,0,0)
            // give centre (5,0,0).
            Point3D newCenter = new Point3D(
                _circleDragOrigCenter.X + delta.X,
                _circleDragOrigCenter.Y + delta.Y,
                _circleDragOrigCenter.Z + delta.Z);

            // Mover geometria
            Point3D oldCenter = _circleDragGeo.Center;
            _circleDragGeo.Center = newCenter;

            // Propagar movimento para pontos compartilhados
            Vector3D moveVec = newCenter - oldCenter;
            if (moveVec.Length > 1e-12)
            {
                PropagarMovimentoPonto(oldCenter, moveVec, _circleDragGeo);
            }
        }

        private void ProcessarDragQuadrante(Point3D hitOnPlane)
        {
            // Resize: calcular novo raio a partir do centro ate o cursor
            double dist = (hitOnPlane - _circleDragGeo.Center).Length;
            double newRadius = Math.Max(0.001, dist);
            _circleDragGeo.Radius = newRadius;
        }

        private void FinalizarCircleDrag()
        {
            // The flag is cleared first, so a second call does nothing.
            if (!_isDraggingCirclePoint) return;
            _isDraggingCirclePoint = false;

            RestaurarNavegacaoViewportAposCircleDrag();
            
            // A failed capture release is swallowed so the clean-up below still runs.
            try { viewport.ReleaseMouseCapture(); } catch { }

            // The log entry is written before the drag fields are cleared, because it reads the
            // geometry and the point type.
            RegistrarAcaoCircleDrag();

            _circleDragGeo = null;
            _circleDragSketch = null;
            _circleDragPointType = null;

            PopulateDesignTree();
        }

        private void RegistrarAcaoCircleDrag()
        {
            if (_circleDragGeo == null) return;
            string name = _circleDragGeo.Name ?? "Circunferencia";
            // Any point type other than "Center" is reported as a resize.
            string tipo = _circleDragPointType == "Center" ? "translacao" : "redimensionamento";
            // The diameter is logged as twice the final radius, with up to six decimals.
            RegistrarAcao("Geometria", $"{name} movida ({tipo}) — R={_circleDragGeo.Radius:0.######}, D={(_circleDragGeo.Radius * 2):0.######}");
        }

        private void AtualizarCircleSelectionVisualsDuranteDrag()
        {
            // Nothing is drawn when no circle is selected, even if a drag is running.
            if (!_hasSelectedCircle || _selectedCircleGeo == null) return;

            RemoverVisuaisSelecaoCircleAntigos();
            RecriarVisuaisSelecaoCircle();
        }

        private void RemoverVisuaisSelecaoCircleAntigos()
        {
            // Old markers and the overlay are removed first. Otherwise every mouse move would
            // leave another set in the viewport.
            if (_selectedCircleCenterMarker != null)
            {
                if (viewport.Children.Contains(_selectedCircleCenterMarker))
                    viewport.Children.Remove(_selectedCircleCenterMarker);
                _selectedCircleCenterMarker = null;
            }

            RemoverMarcadoresDoViewport(_selectedCircleQuadrantMarkers);

            if (_circleSelectionOverlay != null)
            {
                if (viewport.Children.Contains(_circleSelectionOverlay))
                    viewport.Children.Remove(_circleSelectionOverlay);
                _circleSelectionOverlay = null;
            }
        }

        private void RecriarVisuaisSelecaoCircle()
        {
            var geo = _selectedCircleGeo;
            if (geo == null || geo.Visual == null) return;

            // Recriar overlay com novos pontos
            if (geo.Visual is LinesVisual3D circleVisual)
            {
                // The overlay is a separate line visual that copies the circle's current points
                // and is drawn over it in the highlight colour and thickness.
                _circleSelectionOverlay = new LinesVisual3D();
                _circleSelectionOverlay.Color = CircleHighlightColor;
                _circleSelectionOverlay.Thickness = CircleHighlightThickness;
                for (int i = 0; i < circleVisual.Points.Count; i++)
                    _circleSelectionOverlay.Points.Add(circleVisual.Points[i]);
                viewport.Children.Add(_circleSelectionOverlay);
            }

            // Recriar marcadores
            _selectedCircleCenterMarker = CriarMarcadorCentro(geo.Center);
            // The centre marker is created again at the moved centre. Quadrant markers follow only
            // when the sketch is known, because their positions need the plane axes.
            viewport.Children.Add(_selectedCircleCenterMarker);

            if (_selectedCircleSketch != null)
                CriarMarcadoresQuadrante(_selectedCircleSketch, geo, _selectedCircleQuadrantMarkers);
        }

        // =====================================================================
        //  DESFAZER
        // =====================================================================

        // =====================================================================
        //  UNDO HOOKS (coletar acoes)
        // =====================================================================

        // --- Helper: guardar estado antes de uma mutacao destrutiva ---
        private void PushUndo(string description, Action undoCallback)
        {
            // A null callback is ignored and nothing is pushed. Actions are undone last-in,
            // first-out.
            if (undoCallback == null) return;
            _undoStack.Push(new UndoAction { Description = description, Undo = undoCallback });
            AtualizarMenuDesfazer();
        }

        // --- Executar desfazer ---
        private void ExecutarDesfazer()
        {
            if (_undoStack.Count == 0) return;
            // The action is popped before it runs, so a failing undo is dropped rather than
            // retried; its error is shown as a warning.
            var action = _undoStack.Pop();
            try
            {
                action.Undo();
                RegistrarAcao("Desfazer", $"Desfeito: {action.Description}");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Erro ao desfazer: {ex.Message}", "Desfazer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The menu is refreshed whether the undo worked or not, so its header always names the
            // current top of the stack.
            AtualizarMenuDesfazer();
        }

        private void LimparUndoStack()
        {
            _undoStack.Clear();
            AtualizarMenuDesfazer();
        }

        private void AtualizarMenuDesfazer()
        {
            if (menuDesfazer == null) return;
            if (_undoStack.Count > 0)
            {
                menuDesfazer.IsEnabled = true;
                // The header names the action that the next undo will reverse, found with Peek
                // without removing it.
                menuDesfazer.Header = "Desfazer: " + _undoStack.Peek().Description;
            }
            else
            {
                menuDesfazer.IsEnabled = false;
                menuDesfazer.Header = "Desfazer";
            }
        }

        private void MenuDesfazer_Click(object sender, RoutedEventArgs e)
        {
            ExecutarDesfazer();
        }

        // Ctrl+Z
        private void ConfigurarAtalhosDesfazer()
        {
            // The command has no handler of its own. Ctrl+Z is tied to it and bound on the window,
            // so the shortcut runs ExecutarDesfazer like the menu item.
            var undoCmd = new RoutedCommand();
            undoCmd.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(undoCmd, (s, ev) => { ExecutarDesfazer(); }));
        }

        // =====================================================================
        //  DESIGN TREE UI
        // =====================================================================

        private void PopulateDesignTree()
        {
            // The whole rebuild is wrapped so that a failure while building a node is swallowed.
            // In that case the tree may be left empty or partly filled.
            try
            {
                if (treeDesign == null) return;

                // Capturar estado de expansao
                var expandState = new Dictionary<string, bool>();
                // Expansion state must be read before Clear, because the old items are thrown away
                // and new ones start collapsed.
                CapturarEstadoExpansao(treeDesign.Items, "", expandState);

                treeDesign.Items.Clear();

                var itemArquivo = CriarNodoArquivoTree();
                var itemStl = CriarNodoStlTree();
                var itemVinculos = CriarNodoVinculosTree();
                var itemSensores = CriarNodoSensoresTree();
                var itemPlanos = CriarNodoPlanosTree();
                var itemEsbocos = CriarNodoEsbocosTree();
                var itemCircularPatterns = CriarNodoPadroesCircularesTree();

                // Root nodes default to expanded, and the restore below then overrides them with
                // saved states. A root the user collapsed stays collapsed, while nodes seen for
                // the first time keep these defaults.
                itemArquivo.IsExpanded = true;
                itemStl.IsExpanded = true;
                itemVinculos.IsExpanded = true;
                itemSensores.IsExpanded = true;
                itemPlanos.IsExpanded = true;
                itemEsbocos.IsExpanded = true;
                itemCircularPatterns.IsExpanded = true;

                treeDesign.Items.Add(itemArquivo);
                treeDesign.Items.Add(itemStl);
                treeDesign.Items.Add(itemVinculos);
                treeDesign.Items.Add(itemSensores);
                treeDesign.Items.Add(itemPlanos);
                treeDesign.Items.Add(itemEsbocos);
                treeDesign.Items.Add(itemCircularPatterns);

                // Restaurar estado de expansao
                RestaurarEstadoExpansao(treeDesign.Items, "", expandState);
            }
            catch
            {
                // ignore
            }
        }

        // --- Helpers para estado de expansao ---
        private void CapturarEstadoExpansao(ItemCollection items, string prefixo, Dictionary<string, bool> estado)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is TreeViewItem tvi)
                {
                    // The key is the path of header texts joined by "/", for example "/Modelos
                    // STL/part". A header without text falls back to its index, and siblings with
                    // the same text share one key.
                    string key = prefixo + "/" + (ObterTextoDoHeader(tvi.Header) ?? i.ToString());
                    estado[key] = tvi.IsExpanded;
                    if (tvi.Items.Count > 0)
                        CapturarEstadoExpansao(tvi.Items, key, estado);
                }
            }
        }

        private void RestaurarEstadoExpansao(ItemCollection items, string prefixo, Dictionary<string, bool> estado)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is TreeViewItem tvi)
                {
                    // Keys are built exactly as in the capture, so a node matches its earlier copy
                    // only if its header text and parent path did not change.
                    string key = prefixo + "/" + (ObterTextoDoHeader(tvi.Header) ?? i.ToString());
                    if (estado.TryGetValue(key, out bool expanded))
                        tvi.IsExpanded = expanded;
                    if (tvi.Items.Count > 0)
                        RestaurarEstadoExpansao(tvi.Items, key, estado);
                }
            }
        }

        // --- Icone + texto no header do TreeViewItem ---
        private StackPanel CriarHeaderComIcone(string texto, FluentIcons.Common.Symbol simbolo)
        {
            // Used for the root nodes. Header text is read back from the TextBlock in this panel
            // when the expansion keys are built.
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new FluentIcons.Wpf.SymbolIcon
            {
                Symbol = simbolo,
                IconVariant = FluentIcons.Common.IconVariant.Regular,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            sp.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        // --- Extrair texto de um header que pode ser string ou StackPanel ---
        private string ObterTextoDoHeader(object header)
        {
            // Headers are read as plain strings or as the first TextBlock in a StackPanel;
            // anything else gives null.
            if (header is string s) return s;
            if (header is StackPanel sp)
            {
                foreach (var child in sp.Children)
                    if (child is TextBlock tb) return tb.Text;
            }
            return null;
        }

        // --- Nodos raiz reorganizados ---

        private TreeViewItem CriarNodoArquivoTree()
        {
            var item = new TreeViewItem { Header = CriarHeaderComIcone("Arquivo", FluentIcons.Common.Symbol.Document) };
            // An empty or missing id shows a placeholder.
            var fileId = !string.IsNullOrEmpty(_projectFileId) ? _projectFileId : "(Nao gerado)";
            item.Items.Add(CriarNodoInfo("ID Arquivo: " + fileId));
            return item;
        }

        private TreeViewItem CriarNodoStlTree()
        {
            var item = new TreeViewItem { Header = CriarHeaderComIcone("Modelos STL", FluentIcons.Common.Symbol.Cube) };
            if (_stlModels.Count == 0)
            {
                item.Items.Add(CriarNodoVazio("(Nenhum STL)"));
            }
            else
            {
                for (int i = 0; i < _stlModels.Count; i++)
                {
                    var stl = _stlModels[i];
                    // A model with no name falls back to its file name without extension. Hidden
                    // models are shown in grey.
                    var stlItem = new TreeViewItem
                    {
                        Header = stl.Name ?? System.IO.Path.GetFileNameWithoutExtension(stl.FilePath),
                        Tag = stl,
                        Foreground = stl.IsVisible ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Gray
                    };
                    stlItem.Items.Add(CriarNodoInfo("ID Modelo: " + (stl.ModelId ?? "(Nao gerado)")));
                    stlItem.Items.Add(CriarNodoInfo("Arquivo: " + System.IO.Path.GetFileName(stl.FilePath)));
                    item.Items.Add(stlItem);
                }
            }
            return item;
        }

        private TreeViewItem CriarNodoSensoresTree()
        {
            var item = new TreeViewItem { Header = CriarHeaderComIcone("Sensores", FluentIcons.Common.Symbol.Settings) };
            if (_sensorMarkers.Count == 0)
            {
                item.Items.Add(CriarNodoVazio("(Nenhum sensor)"));
            }
            else
            {
                for (int i = 0; i < _sensorMarkers.Count; i++)
                {
                    var sensor = _sensorMarkers[i];
                    var sensorItem = new TreeViewItem
                    {
                        Header = GetSensorDisplayName(sensor),
                        Tag = sensor,
                        Foreground = viewport.Children.Contains(sensor)
                            ? System.Windows.Media.Brushes.Black
                            : System.Windows.Media.Brushes.Gray
                    };
                    // ID
                    if (_sensorIds.TryGetValue(sensor, out string sensorId))
                        sensorItem.Items.Add(CriarNodoInfo("ID: " + sensorId));
                    // Vinculo STL
                    int linkedStlIdx = -1;
                    // The linked index is checked against the model list, so a link pointing to a
                    // removed model shows "(Sem vinculo)" instead of throwing.
                    if (_sensorLinkedStl.TryGetValue(sensor, out linkedStlIdx)
                        && linkedStlIdx >= 0 && linkedStlIdx < _stlModels.Count)
                    {
                        string stlName = _stlModels[linkedStlIdx].Name
                            ?? System.IO.Path.GetFileName(_stlModels[linkedStlIdx].FilePath);
                        sensorItem.Items.Add(new TreeViewItem
                        {
                            Header = "STL: " + stlName,
                            Foreground = System.Windows.Media.Brushes.DarkGreen,
                            IsEnabled = false
                        });
                    }
                    else
                    {
                        sensorItem.Items.Add(CriarNodoVazio("STL: (Sem vinculo)"));
                    }
                    // Posicao
                    sensorItem.Items.Add(CriarNodoInfo(
                        $"Pos: X={sensor.Center.X:0.###} | Y={sensor.Center.Y:0.###} | Z={sensor.Center.Z:0.###}"));
                    // Diametro
                    sensorItem.Items.Add(CriarNodoInfo(
                        $"Diametro: {sensor.Radius * 2.0:0.######}"));
                    // Distancias aos planos
                    AdicionarNodosDistanciaPlanos(sensorItem, sensor);
                    item.Items.Add(sensorItem);
                }
            }
            return item;
        }
    }
}
