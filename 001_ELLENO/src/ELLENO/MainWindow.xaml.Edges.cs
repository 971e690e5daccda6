/*
 * Drives mouse-hover highlighting and click selection in the 3D viewport for three kinds of
 * target: sketch circles, sketch lines and individual triangle edges of loaded STL meshes. On each
 * mouse move the preview handler first defers to drag and camera states, then tries circles, then
 * lines, then mesh edges, and stops at the first that matches. Circle and line detection cast a
 * ray from the cursor onto each visible sketch's plane; edge detection uses a viewport hit test
 * and scans the hit mesh's triangles. Highlight and selection state is kept in paired fields
 * (flag, geometry, overlay visual, marker list), and each Aplicar or Selecionar method has a
 * matching Limpar method that removes its overlays from the viewport and restores the base colour.
 * The Selecionar methods read the current highlight fields, so they do nothing unless a hover pass
 * has already set a highlight.
 */
using HelixToolkit.Wpf;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the tunnelling PreviewMouseMove, so it sees every move before bubbling MouseMove
        /// handlers do.
        /// </summary>
        private void EdgeHighlight_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // While a resize, sphere drag or plane drag is active, existing highlights are left
            // untouched and no new hover work is done.
            if (_isAltResizing || _isDirectSphereDrag || _isDraggingPlane)
                return;
            // During camera interaction every hover visual is cleared, so highlights from the old
            // view do not linger over moved geometry.
            if (EstaInteragindoComCamera())
            {
                LimparEdgeHighlight();
                LimparCircleHighlight();
                LimparLineHighlight();
                LimparSnapIndicator();
                return;
            }
            // Active drags take priority over hovering; marking the event handled keeps later
            // bubbling MouseMove handlers from also reacting to the move.
            if (_isDraggingSmartAnnotation)
            {
                Point posMA = e.GetPosition(viewport.Viewport);
                ProcessarDragEtiquetaMIMove(posMA);
                e.Handled = true;
                return;
            }
            if (_isDraggingLinePoint)
            {
                Point posLine = e.GetPosition(viewport.Viewport);
                ProcessarLineDragMove(posLine);
                e.Handled = true;
                return;
            }
            if (_isDraggingCirclePoint)
            {
                Point posCircle = e.GetPosition(viewport.Viewport);
                ProcessarCircleDragMove(posCircle);
                e.Handled = true;
                return;
            }
            // Any exception in the hover pass is caught and ignored, so a failure leaves whatever
            // highlight state had been reached up to that point.
            try
            {
                var pos = e.GetPosition(viewport.Viewport);

                // The snap indicator is shown only while a geometry-creation mode is active and is
                // cleared in every other case.
                if (IsGeometryCreationModeActive())
                {
                    AtualizarSnapIndicator(pos);
                }
                else
                {
                    LimparSnapIndicator();
                }

                // The rubber-band preview is drawn only after the first point of the new line has
                // been picked.
                if (_isNewSketchLineMode && _sketchLineFirstPoint.HasValue)
                {
                    AtualizarLinhaPreview(pos);
                }
                if (_isOffsetLineMode)
                {
                    AtualizarOffsetPreview(pos);
                }

                // Circles take precedence: when one is near the cursor, the line and edge
                // highlights are cleared and the mesh hit test is skipped entirely.
                if (DetectarCircunferenciaProxima(pos))
                {
                    LimparEdgeHighlight();
                    LimparLineHighlight();
                    return;
                }
                else
                {
                    LimparCircleHighlight();
                }

                // Lines come second, so a sketch line is matched only when no circle is within
                // range.
                if (DetectarLinhaProxima(pos))
                {
                    LimparEdgeHighlight();
                    LimparCircleHighlight();
                    return;
                }
                else
                {
                    LimparLineHighlight();
                }

                // Mesh edges are considered only when neither a sketch circle nor a sketch line
                // matched; the first hit in the list is treated as the closest.
                var hits = Viewport3DHelper.FindHits(viewport.Viewport, pos);
                if (hits == null || hits.Count == 0)
                {
                    LimparEdgeHighlight();
                    return;
                }

                var closest = hits[0];
                if (!(closest.Model is GeometryModel3D))
                {
                    LimparEdgeHighlight();
                    return;
                }

                // Only a GeometryModel3D that is a direct child of some _stlModels entry's
                // ModelGroup (compared by reference) qualifies; any other hit model clears the
                // edge highlight.
                var hitModel = (GeometryModel3D)closest.Model;
                bool isStlModel = false;
                for (int i = 0; i < _stlModels.Count; i++)
                {
                    var entry = _stlModels[i];
                    if (entry.ModelGroup != null)
                    {
                        for (int j = 0; j < entry.ModelGroup.Children.Count; j++)
                        {
                            if (entry.ModelGroup.Children[j] == (Model3D)hitModel)
                            {
                                isStlModel = true;
                                break;
                            }
                        }
                        if (isStlModel) break;
                    }
                }
                if (!isStlModel)
                {
                    LimparEdgeHighlight();
                    return;
                }

                // Edge search needs indexed triangle data; a mesh without positions or indices
                // cannot yield an edge.
                var mesh = hitModel.Geometry as MeshGeometry3D;
                if (mesh == null || mesh.Positions == null || mesh.TriangleIndices == null)
                {
                    LimparEdgeHighlight();
                    return;
                }

                var hit = closest.Position;
                Point3D bestP1 = new Point3D();
                Point3D bestP2 = new Point3D();
                double bestDist = double.MaxValue;
                bool found = false;

                var positions = mesh.Positions;
                var indices = mesh.TriangleIndices;
                // The mesh's vertices are local to the model, so they are run through the visual's
                // ancestor transforms before being compared with the hit position.
                Transform3D cumTransform = null;
                ModelVisual3D hitVisual = closest.Visual as ModelVisual3D;
                if (hitVisual != null)
                    cumTransform = GetCumulativeTransform(hitVisual);

                // Walks the index list three at a time; a trailing incomplete triple is ignored
                // and any triangle with an out-of-range index is skipped. The whole mesh is
                // scanned on every mouse move.
                for (int i = 0; i + 2 < indices.Count; i += 3)
                {
                    int i0 = indices[i];
                    int i1 = indices[i + 1];
                    int i2 = indices[i + 2];
                    if (i0 < 0 || i0 >= positions.Count ||
                        i1 < 0 || i1 >= positions.Count ||
                        i2 < 0 || i2 >= positions.Count)
                        continue;

                    var v0 = positions[i0];
                    var v1 = positions[i1];
                    var v2 = positions[i2];

                    if (cumTransform != null)
                    {
                        v0 = cumTransform.Transform(v0);
                        v1 = cumTransform.Transform(v1);
                        v2 = cumTransform.Transform(v2);
                    }

                    // All three edges of every triangle are tested, so an edge shared by two
                    // triangles is tested twice; because TestarAresta only accepts a strictly
                    // smaller distance, the first occurrence wins. There is no distance threshold,
                    // so any mesh with one valid triangle always produces an edge.
                    TestarAresta(hit, v0, v1, ref bestP1, ref bestP2, ref bestDist, ref found);
                    TestarAresta(hit, v1, v2, ref bestP1, ref bestP2, ref bestDist, ref found);
                    TestarAresta(hit, v2, v0, ref bestP1, ref bestP2, ref bestDist, ref found);
                }

                if (!found)
                {
                    LimparEdgeHighlight();
                    return;
                }
                // When the nearest edge is the one already highlighted, the existing visual is
                // kept rather than rebuilt on every move.
                if (_hasHighlightedEdge &&
                    ArePointsEqual(_highlightedEdgeP1, bestP1) &&
                    ArePointsEqual(_highlightedEdgeP2, bestP2))
                {
                    return;
                }

                // Removes the previous edge visual before storing the new endpoints, because
                // LimparEdgeHighlight also resets _hasHighlightedEdge.
                LimparEdgeHighlight();
                _highlightedEdgeP1 = bestP1;
                _highlightedEdgeP2 = bestP2;
                _highlightedEdgeModel = hitModel;
                _hasHighlightedEdge = true;

                // The endpoints already carry the cumulative transform, so this overlay is drawn
                // directly in viewport coordinates using the shared hover colour and thickness.
                _edgeHighlightVisual = new LinesVisual3D();
                _edgeHighlightVisual.Color = CircleHighlightColor;
                _edgeHighlightVisual.Thickness = CircleHighlightThickness;
                _edgeHighlightVisual.Points.Add(bestP1);
                _edgeHighlightVisual.Points.Add(bestP2);
                viewport.Children.Add(_edgeHighlightVisual);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when a visible circle lies within threshold of the cursor's projection onto
        /// its sketch plane. Distance to a circle is |distance to centre − radius|; for example,
        /// radius 10 with the hit point 10.5 from the centre gives 0.5, which is accepted if
        /// CalcRadius() returns 5, because the threshold is then 1.5.
        /// </summary>
        private bool DetectarCircunferenciaProxima(Point pos)
        {
            var rayNullable = MainWindow.Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (!rayNullable.HasValue) return false;
            var ray = rayNullable.Value;
            double bestDist = double.MaxValue;
            SketchGeometryEntry bestGeo = null;
            SketchEntry bestSketch = null;
            // The tolerance scales with CalcRadius(), so it is in world units and is the same for
            // every sketch in this pass.
            double threshold = CalcRadius() * 0.3;
            foreach (var sketch in _sketches)
            {
                if (!sketch.IsVisible) continue;
                if (sketch.LinkedPlane == null) continue;
                PlaneComponents pc;
                if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out pc)) continue;
                var plane = new MainWindow.Plane3D(pc.Origin, pc.Normal);
                var hitPoint = plane.IntersectRay(ray);
                // A ray parallel to the plane gives no intersection, and that sketch is skipped.
                if (!hitPoint.HasValue) continue;
                var hp = hitPoint.Value;
                foreach (var geo in sketch.Geometries)
                {
                    if (!geo.IsVisible) continue;
                    if (geo.Type != "Circunferencia") continue;
                    if (geo.Radius <= 0) continue;
                    double dist = (hp - geo.Center).Length;
                    double distFromCircle = Math.Abs(dist - geo.Radius);
                    // The nearest circle is kept across all sketches, not just within one sketch,
                    // and it must also fall under the threshold.
                    if (distFromCircle < threshold && distFromCircle < bestDist)
                    {
                        bestDist = distFromCircle;
                        bestGeo = geo;
                        bestSketch = sketch;
                    }
                }
            }
            if (bestGeo == null) return false;
            // Reports a match without rebuilding anything when the same circle is still
            // highlighted.
            if (_hasHighlightedCircle && _highlightedCircleGeo == bestGeo) return true;
            LimparCircleHighlight();
            AplicarCircleHighlight(bestSketch, bestGeo);
            return true;
        }

        /// <summary>
        /// Recolours the circle's own visual and adds an overlay copy of its points, a centre
        /// marker and four quadrant markers. When the visual is not a LinesVisual3D nothing is set,
        /// so the caller can report a match while _hasHighlightedCircle stays false.
        /// </summary>
        private void AplicarCircleHighlight(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Visual == null) return;
            var lv = geo.Visual as LinesVisual3D;
            if (lv == null) return;
            _circleOriginalColor = lv.Color;
            _circleOriginalThickness = lv.Thickness;
            _highlightedCircleGeo = geo;
            _highlightedCircleSketch = sketch;
            _hasHighlightedCircle = true;
            lv.Color = CircleHighlightColor;
            lv.Thickness = CircleHighlightThickness;
            _circleHighlightOverlay = new LinesVisual3D();
            _circleHighlightOverlay.Color = CircleHighlightColor;
            _circleHighlightOverlay.Thickness = CircleHighlightThickness;
            // The overlay receives its own copy of the point list rather than sharing the
            // collection with the original visual.
            for (int i = 0; i < lv.Points.Count; i++)
                _circleHighlightOverlay.Points.Add(lv.Points[i]);
            viewport.Children.Add(_circleHighlightOverlay);
            _circleHighlightCenterMarker = CriarMarcadorCentro(geo.Center);
            viewport.Children.Add(_circleHighlightCenterMarker);
            CriarMarcadoresQuadrante(sketch, geo, _circleHighlightQuadrantMarkers);
        }

        /// <summary>
        /// Does nothing unless a circle highlight is active.
        /// </summary>
        private void LimparCircleHighlight()
        {
            if (!_hasHighlightedCircle) return;
            if (_circleHighlightCenterMarker != null)
            {
                if (viewport.Children.Contains(_circleHighlightCenterMarker))
                    viewport.Children.Remove(_circleHighlightCenterMarker);
                _circleHighlightCenterMarker = null;
            }
            RemoverMarcadoresDoViewport(_circleHighlightQuadrantMarkers);
            if (_circleHighlightOverlay != null)
            {
                if (viewport.Children.Contains(_circleHighlightOverlay))
                    viewport.Children.Remove(_circleHighlightOverlay);
                _circleHighlightOverlay = null;
            }
            if (_highlightedCircleGeo != null)
            {
                // A circle that is also the current selection keeps its highlight colour here, so
                // it stays visibly selected after the cursor leaves it.
                if (!_hasSelectedCircle || _selectedCircleGeo != _highlightedCircleGeo)
                {
                    var lv = _highlightedCircleGeo.Visual as LinesVisual3D;
                    if (lv != null)
                    {
                        // The base colour is recomputed from the geometry with a fixed thickness
                        // of 2.0, rather than taken from the values stored when the highlight was
                        // applied.
                        lv.Color = ObterCorGeometria(_highlightedCircleGeo);
                        lv.Thickness = 2.0;
                    }
                }
            }
            _hasHighlightedCircle = false;
            _highlightedCircleGeo = null;
            _highlightedCircleSketch = null;
        }

        /// <summary>
        /// Acts as a toggle with single selection: clicking the selected circle deselects it, and
        /// clicking any other highlighted circle replaces the previous selection.
        /// </summary>
        private void SelecionarCircunferenciaHighlighted()
        {
            if (!_hasHighlightedCircle || _highlightedCircleGeo == null) return;
            if (_hasSelectedCircle && _selectedCircleGeo == _highlightedCircleGeo)
            {
                LimparCircleSelection();
                return;
            }
            LimparCircleSelection();
            _selectedCircleGeo = _highlightedCircleGeo;
            _selectedCircleSketch = _highlightedCircleSketch;
            _hasSelectedCircle = true;
            var lv = _selectedCircleGeo.Visual as LinesVisual3D;
            if (lv != null)
            {
                _circleSelectionOverlay = new LinesVisual3D();
                _circleSelectionOverlay.Color = CircleHighlightColor;
                _circleSelectionOverlay.Thickness = CircleHighlightThickness;
                for (int i = 0; i < lv.Points.Count; i++)
                    _circleSelectionOverlay.Points.Add(lv.Points[i]);
                viewport.Children.Add(_circleSelectionOverlay);
            }
            _selectedCircleCenterMarker = CriarMarcadorCentro(_selectedCircleGeo.Center);
            viewport.Children.Add(_selectedCircleCenterMarker);
            CriarMarcadoresQuadrante(_selectedCircleSketch, _selectedCircleGeo, _selectedCircleQuadrantMarkers);
            // The log shows radius and diameter, so R=2.5 is logged as D=5.
            RegistrarAcao("Geometria",
                string.Format("{0} selecionada (R={1:0.######}, D={2:0.######})",
                    _selectedCircleGeo.Name, _selectedCircleGeo.Radius, _selectedCircleGeo.Radius * 2));
        }

        /// <summary>
        /// Restores the base colour unconditionally, even if the same circle is currently hovered;
        /// the hover overlay, if present, still remains.
        /// </summary>
        private void LimparCircleSelection()
        {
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
            if (_selectedCircleGeo != null && _selectedCircleGeo.Visual != null)
            {
                var lv = _selectedCircleGeo.Visual as LinesVisual3D;
                if (lv != null)
                {
                    lv.Color = ObterCorGeometria(_selectedCircleGeo);
                    lv.Thickness = 2.0;
                }
            }
            _hasSelectedCircle = false;
            _selectedCircleGeo = null;
            _selectedCircleSketch = null;
        }

        /// <summary>
        /// A single point of size 8 in the shared highlight colour marks the circle centre.
        /// </summary>
        private PointsVisual3D CriarMarcadorCentro(Point3D centro)
        {
            var m = new PointsVisual3D();
            m.Color = CircleHighlightColor;
            m.Size = 8;
            m.Points.Add(centro);
            return m;
        }

        /// <summary>
        /// Places markers at c ± r·U and c ± r·V using the sketch plane's axes; for example,
        /// c=(0,0,0), r=2, U=(1,0,0) and V=(0,1,0) give (2,0,0), (−2,0,0), (0,2,0) and (0,−2,0).
        /// The markers are appended to destino in that order, and the matching Limpar method later
        /// removes and clears them.
        /// </summary>
        private void CriarMarcadoresQuadrante(SketchEntry sketch, SketchGeometryEntry geo, System.Collections.Generic.List<PointsVisual3D> destino)
        {
            if (sketch == null || sketch.LinkedPlane == null) return;
            if (geo == null || geo.Radius <= 0) return;
            PlaneComponents pc;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out pc)) return;
            var c = geo.Center;
            var r = geo.Radius;
            var u = pc.U;
            var v = pc.V;
            var mq0 = c + u * r;
            var mq2 = c - u * r;
            var mq1 = c + v * r;
            var mq3 = c - v * r;
            var m0 = CriarMarcadorPonto(mq0);
            var m1 = CriarMarcadorPonto(mq2);
            var m2 = CriarMarcadorPonto(mq1);
            var m3 = CriarMarcadorPonto(mq3);
            viewport.Children.Add(m0);
            viewport.Children.Add(m1);
            viewport.Children.Add(m2);
            viewport.Children.Add(m3);
            destino.Add(m0);
            destino.Add(m1);
            destino.Add(m2);
            destino.Add(m3);
        }

        /// <summary>
        /// Mirrors circle detection but measures the clamped distance from the plane hit point to
        /// the segment EdgeP1–EdgeP2, using the same 0.3 × CalcRadius() tolerance.
        /// </summary>
        private bool DetectarLinhaProxima(Point pos)
        {
            var rayNullable = MainWindow.Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (!rayNullable.HasValue) return false;
            var ray = rayNullable.Value;
            double bestDist = double.MaxValue;
            SketchGeometryEntry bestGeo = null;
            SketchEntry bestSketch = null;
            double threshold = CalcRadius() * 0.3;
            foreach (var sketch in _sketches)
            {
                if (!sketch.IsVisible) continue;
                if (sketch.LinkedPlane == null) continue;
                PlaneComponents pc;
                if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out pc)) continue;
                var plane = new MainWindow.Plane3D(pc.Origin, pc.Normal);
                var hitPoint = plane.IntersectRay(ray);
                if (!hitPoint.HasValue) continue;
                var hp = hitPoint.Value;
                foreach (var geo in sketch.Geometries)
                {
                    if (!geo.IsVisible) continue;
                    // Only geometry whose Type is exactly "Linha" is considered; circles are
                    // handled by the earlier pass.
                    if (geo.Type != "Linha") continue;
                    double dist = DistanciaPontoSegmento(hp, geo.EdgeP1, geo.EdgeP2);
                    if (dist < threshold && dist < bestDist)
                    {
                        bestDist = dist;
                        bestGeo = geo;
                        bestSketch = sketch;
                    }
                }
            }
            if (bestGeo == null) return false;
            // Reports a match without rebuilding anything when the same line is still highlighted.
            if (_hasHighlightedLine && _highlightedLineGeo == bestGeo) return true;
            LimparLineHighlight();
            AplicarLineHighlight(bestSketch, bestGeo);
            return true;
        }

        /// <summary>
        /// The line overlay is built from EdgeP1 and EdgeP2 rather than copied from the visual's
        /// points, and markers go on both ends and the midpoint.
        /// </summary>
        private void AplicarLineHighlight(SketchEntry sketch, SketchGeometryEntry geo)
        {
            if (geo == null || geo.Visual == null) return;
            var lv = geo.Visual as LinesVisual3D;
            if (lv == null) return;
            _lineOriginalColor = lv.Color;
            _lineOriginalThickness = lv.Thickness;
            _highlightedLineGeo = geo;
            _highlightedLineSketch = sketch;
            _hasHighlightedLine = true;
            lv.Color = CircleHighlightColor;
            lv.Thickness = CircleHighlightThickness;
            _lineHighlightOverlay = new LinesVisual3D();
            _lineHighlightOverlay.Color = CircleHighlightColor;
            _lineHighlightOverlay.Thickness = CircleHighlightThickness;
            _lineHighlightOverlay.Points.Add(geo.EdgeP1);
            _lineHighlightOverlay.Points.Add(geo.EdgeP2);
            viewport.Children.Add(_lineHighlightOverlay);
            CriarMarcadoresLinha(geo.EdgeP1, geo.EdgeP2, _lineHighlightMarkers);
        }

        /// <summary>
        /// Works like LimparCircleHighlight, leaving a line that is also the current selection in
        /// its highlight colour.
        /// </summary>
        private void LimparLineHighlight()
        {
            if (!_hasHighlightedLine) return;
            RemoverMarcadoresDoViewport(_lineHighlightMarkers);
            if (_lineHighlightOverlay != null)
            {
                if (viewport.Children.Contains(_lineHighlightOverlay))
                    viewport.Children.Remove(_lineHighlightOverlay);
                _lineHighlightOverlay = null;
            }
            if (_highlightedLineGeo != null)
            {
                if (!_hasSelectedLine || _selectedLineGeo != _highlightedLineGeo)
                {
                    var lv = _highlightedLineGeo.Visual as LinesVisual3D;
                    if (lv != null)
                    {
                        lv.Color = ObterCorGeometria(_highlightedLineGeo);
                        lv.Thickness = 2.0;
                    }
                }
            }
            _hasHighlightedLine = false;
            _highlightedLineGeo = null;
            _highlightedLineSketch = null;
        }

        /// <summary>
        /// Toggle with single selection, like the circle version; the overlay is created even
        /// though the base visual is not checked for type here.
        /// </summary>
        private void SelecionarLinhaHighlighted()
        {
            if (!_hasHighlightedLine || _highlightedLineGeo == null) return;
            if (_hasSelectedLine && _selectedLineGeo == _highlightedLineGeo)
            {
                LimparLineSelection();
                return;
            }
            LimparLineSelection();
            _selectedLineGeo = _highlightedLineGeo;
            _selectedLineSketch = _highlightedLineSketch;
            _hasSelectedLine = true;
            _lineSelectionOverlay = new LinesVisual3D();
            _lineSelectionOverlay.Color = CircleHighlightColor;
            _lineSelectionOverlay.Thickness = CircleHighlightThickness;
            _lineSelectionOverlay.Points.Add(_selectedLineGeo.EdgeP1);
            _lineSelectionOverlay.Points.Add(_selectedLineGeo.EdgeP2);
            viewport.Children.Add(_lineSelectionOverlay);
            CriarMarcadoresLinha(_selectedLineGeo.EdgeP1, _selectedLineGeo.EdgeP2, _lineSelectionMarkers);
            double length = (_selectedLineGeo.EdgeP2 - _selectedLineGeo.EdgeP1).Length;
            RegistrarAcao("Geometria",
                string.Format("{0} selecionada (L={1:0.######})",
                    _selectedLineGeo.Name, length));

            // The follow-up step runs only when a line has just become selected, not when a click
            // deselects it.
            TentarProcessarLinhaParaPlanoPerpendicularL();
        }

        /// <summary>
        /// Unlike LimparLineHighlight, this has no flag guard, so it is safe to call when nothing
        /// is selected.
        /// </summary>
        private void LimparLineSelection()
        {
            RemoverMarcadoresDoViewport(_lineSelectionMarkers);
            if (_lineSelectionOverlay != null)
            {
                if (viewport.Children.Contains(_lineSelectionOverlay))
                    viewport.Children.Remove(_lineSelectionOverlay);
                _lineSelectionOverlay = null;
            }
            if (_selectedLineGeo != null && _selectedLineGeo.Visual != null)
            {
                var lv = _selectedLineGeo.Visual as LinesVisual3D;
                if (lv != null)
                {
                    lv.Color = ObterCorGeometria(_selectedLineGeo);
                    lv.Thickness = 2.0;
                }
            }
            _hasSelectedLine = false;
            _selectedLineGeo = null;
            _selectedLineSketch = null;
        }

        /// <summary>
        /// Adds three markers: both endpoints and the midpoint. For example, (0,0,0) and (4,2,0)
        /// give a midpoint of (2,1,0).
        /// </summary>
        private void CriarMarcadoresLinha(Point3D p1, Point3D p2, System.Collections.Generic.List<PointsVisual3D> destino)
        {
            var center = new Point3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);
            var m0 = CriarMarcadorPonto(p1);
            var m1 = CriarMarcadorPonto(p2);
            var m2 = CriarMarcadorPonto(center);
            viewport.Children.Add(m0);
            viewport.Children.Add(m1);
            viewport.Children.Add(m2);
            destino.Add(m0);
            destino.Add(m1);
            destino.Add(m2);
        }

        private PointsVisual3D CriarMarcadorPonto(Point3D ponto)
        {
            var m = new PointsVisual3D();
            m.Color = CircleHighlightColor;
            m.Size = 8;
            m.Points.Add(ponto);
            return m;
        }

        /// <summary>
        /// Removes only markers that are still in the viewport, then empties the list so the same
        /// list instance can be refilled by the next highlight or selection.
        /// </summary>
        private void RemoverMarcadoresDoViewport(System.Collections.Generic.List<PointsVisual3D> marcadores)
        {
            for (int i = 0; i < marcadores.Count; i++)
            {
                if (viewport.Children.Contains(marcadores[i]))
                    viewport.Children.Remove(marcadores[i]);
            }
            marcadores.Clear();
        }

        /// <summary>
        /// Collects the Transform of every ModelVisual3D from the hit visual up to the root,
        /// innermost first. Transform3DGroup applies its children in order, so local transforms are
        /// applied before their parents'. Returns null when there are no transforms, which callers
        /// treat as the identity.
        /// </summary>
        private Transform3D GetCumulativeTransform(ModelVisual3D visual)
        {
            var group = new Transform3DGroup();
            DependencyObject current = visual;
            System.Collections.Generic.List<Transform3D> transforms = new System.Collections.Generic.List<Transform3D>();
            while (current != null)
            {
                var mv = current as ModelVisual3D;
                if (mv != null && mv.Transform != null)
                {
                    transforms.Add(mv.Transform);
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            for (int i = 0; i < transforms.Count; i++)
            {
                group.Children.Add(transforms[i]);
            }
            if (group.Children.Count > 0)
                return group;
            return null;
        }

        /// <summary>
        /// Updates the running best only on a strictly smaller distance, so ties keep the earlier
        /// edge. Because bestDist starts at double.MaxValue, the first finite distance always sets
        /// found.
        /// </summary>
        private void TestarAresta(Point3D p, Point3D a, Point3D b,
            ref Point3D bestP1, ref Point3D bestP2, ref double bestDist, ref bool found)
        {
            double dist = DistanciaPontoSegmento(p, a, b);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestP1 = a;
                bestP2 = b;
                found = true;
            }
        }

        /// <summary>
        /// Projects p onto line ab and clamps the parameter to [0,1]. For example, a=(0,0,0),
        /// b=(2,0,0) and p=(3,1,0) give t=6/4=1.5, clamped to 1, so the closest point is (2,0,0)
        /// and the distance is √2. A segment with squared length below 1e-12 is treated as the
        /// single point a.
        /// </summary>
        private double DistanciaPontoSegmento(Point3D p, Point3D a, Point3D b)
        {
            Vector3D ab = b - a;
            Vector3D ap = p - a;
            double lenSq = ab.LengthSquared;
            if (lenSq < 1e-12)
                return ap.Length;
            double t = Vector3D.DotProduct(ap, ab) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            Point3D closest = new Point3D(
                a.X + ab.X * t,
                a.Y + ab.Y * t,
                a.Z + ab.Z * t);
            return (p - closest).Length;
        }

        /// <summary>
        /// Compares each axis separately with an absolute tolerance of 1e-9, so it is only
        /// meaningful for coordinates copied from the same source.
        /// </summary>
        private bool ArePointsEqual(Point3D a, Point3D b)
        {
            return Math.Abs(a.X - b.X) < 1e-9 &&
                   Math.Abs(a.Y - b.Y) < 1e-9 &&
                   Math.Abs(a.Z - b.Z) < 1e-9;
        }

        /// <summary>
        /// Unguarded, so it can be called at any time; the stored endpoints are left as they are,
        /// and only the flag marks them invalid.
        /// </summary>
        private void LimparEdgeHighlight()
        {
            if (_edgeHighlightVisual != null)
            {
                if (viewport.Children.Contains(_edgeHighlightVisual))
                    viewport.Children.Remove(_edgeHighlightVisual);
                _edgeHighlightVisual = null;
            }
            _hasHighlightedEdge = false;
            _highlightedEdgeModel = null;
        }

        /// <summary>
        /// Ctrl adds to a multi-edge selection. With Ctrl held, an already-selected edge is removed
        /// and a new edge is appended. Without Ctrl, the whole selection is cleared and the
        /// highlighted edge becomes the only selected one, even if it was already selected.
        /// </summary>
        private void SelecionarArestaHighlighted()
        {
            if (!_hasHighlightedEdge) return;

            bool ctrl = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
                        System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);

            if (ArestaJaSelecionada(_highlightedEdgeP1, _highlightedEdgeP2))
            {
                if (ctrl)
                {
                    RemoverArestaDaSelecao(_highlightedEdgeP1, _highlightedEdgeP2);
                    return;
                }
                else
                {
                    LimparArestasSelecionadas();
                }
            }
            else
            {
                if (!ctrl)
                {
                    LimparArestasSelecionadas();
                }
            }

            // Selected edges get their own blue, thicker visual, independent of the hover visual,
            // so clearing the hover does not remove them.
            var selVisual = new LinesVisual3D();
            selVisual.Color = Color.FromRgb(0, 100, 255);
            selVisual.Thickness = 4;
            selVisual.Points.Add(_highlightedEdgeP1);
            selVisual.Points.Add(_highlightedEdgeP2);
            viewport.Children.Add(selVisual);

            var entry = new SelectedEdgeEntry
            {
                P1 = _highlightedEdgeP1,
                P2 = _highlightedEdgeP2,
                Visual = selVisual
            };
            _selectedEdges.Add(entry);
            _hasSelectedEdge = true;

            double length = (_highlightedEdgeP2 - _highlightedEdgeP1).Length;
            RegistrarAcao("Aresta", string.Format(
                "Aresta selecionada (L={0:0.######}) [{1} total]",
                length, _selectedEdges.Count));
        }

        /// <summary>
        /// Matches edges regardless of direction, so A→B and B→A count as the same edge.
        /// </summary>
        private bool ArestaJaSelecionada(Point3D p1, Point3D p2)
        {
            for (int i = 0; i < _selectedEdges.Count; i++)
            {
                var e = _selectedEdges[i];
                if ((ArePointsEqual(e.P1, p1) && ArePointsEqual(e.P2, p2)) ||
                    (ArePointsEqual(e.P1, p2) && ArePointsEqual(e.P2, p1)))
                    return true;
            }
            return false;
        }
    }
}
