/*
 * Lets the user build sketches on reference planes in the 3D viewport and fill them with points,
 * lines and circles, made by clicking or derived from selected STL edges. Each click is projected
 * onto the active sketch's plane and snapped to reference points taken from every visible sketch,
 * while a snap marker and a rubber-band line preview follow the cursor. The state is shared across
 * methods: _sketches, _activeSketch, _planeComponents (the origin, normal and U/V axes of each
 * plane mesh), the selected edges and the mode flags. A menu handler checks the sketch and plane,
 * then sets a mode flag, and the matching ...NoHit method reads and clears that flag when it
 * creates the geometry. Each geometry entry keeps its own visual, which is added to or removed
 * from the viewport as it is shown, hidden, deleted or undone.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes every selected edge whose endpoints match p1 and p2 in either order, takes its
        /// highlight visual out of the viewport, then updates the selection flag and logs the new
        /// total.
        /// </summary>
        private void RemoverArestaDaSelecao(Point3D p1, Point3D p2)
        {
            // The loop runs backwards so that RemoveAt does not shift an entry the loop has not
            // reached yet. Every duplicate match is removed, not just the first.
            for (int i = _selectedEdges.Count - 1; i >= 0; i--)
            {
                var entry = _selectedEdges[i];
                // Direction does not matter: the pair (A,B) matches a stored edge (B,A).
                bool match = (ArePointsEqual(entry.P1, p1) && ArePointsEqual(entry.P2, p2))
                          || (ArePointsEqual(entry.P1, p2) && ArePointsEqual(entry.P2, p1));
                if (match)
                {
                    if (entry.Visual != null && viewport.Children.Contains(entry.Visual))
                        viewport.Children.Remove(entry.Visual);
                    _selectedEdges.RemoveAt(i);
                }
            }
            // The flag follows the list, so it turns false only when the last edge is removed.
            _hasSelectedEdge = _selectedEdges.Count > 0;
            RegistrarAcao("Aresta", $"Aresta removida da selecao [{_selectedEdges.Count} total]");
        }

        /// <summary>
        /// Takes every edge highlight out of the viewport before emptying the list, so no orphan
        /// visuals are left behind, and resets the flag that the edge-based menu commands check.
        /// </summary>
        private void LimparArestasSelecionadas()
        {
            for (int i = 0; i < _selectedEdges.Count; i++)
            {
                var entry = _selectedEdges[i];
                if (entry.Visual != null && viewport.Children.Contains(entry.Visual))
                    viewport.Children.Remove(entry.Visual);
            }
            _selectedEdges.Clear();
            _hasSelectedEdge = false;
        }

        /// <summary>
        /// Plain alias of LimparArestasSelecionadas.
        /// </summary>
        private void LimparArestaSelecionada()
        {
            LimparArestasSelecionadas();
        }

        /// <summary>
        /// The snap radius is proportional to CalcSphereRadius. For example, with a sphere radius
        /// of 2 and a SnapFactor of 1.5, only references closer than 3 units capture the cursor.
        /// </summary>
        private double CalcSnapTolerance()
        {
            return CalcSphereRadius() * SnapFactor;
        }

        /// <summary>
        /// Decides whether the pressed mouse buttons mean camera navigation. Any editing drag, a
        /// line that already has its first point, offset-line mode or a creation mode returns false
        /// first, so a press in those states is treated as editing. Otherwise any pressed button
        /// counts as camera interaction.
        /// </summary>
        private bool EstaInteragindoComCamera()
        {
            if (_isDraggingLinePoint) return false;
            if (_isDraggingCirclePoint) return false;
            if (_isDraggingSmartAnnotation) return false;
            if (_isNewSketchLineMode && _sketchLineFirstPoint.HasValue) return false;
            if (_isOffsetLineMode) return false;
            if (IsGeometryCreationModeActive()) return false;

            if (Mouse.LeftButton == MouseButtonState.Pressed) return true;
            if (Mouse.MiddleButton == MouseButtonState.Pressed) return true;
            if (Mouse.RightButton == MouseButtonState.Pressed) return true;
            return false;
        }

        /// <summary>
        /// Lists the click-driven creation modes. The reference-point and offset-line flags are not
        /// part of this set.
        /// </summary>
        private bool IsGeometryCreationModeActive()
        {
            return _isNewSketchCircleMode || _isNewSketchPointMode || _isNewSketchLineMode || _isNewSensorMode || _isMeasureMode || _isTrimMode;
        }

        /// <summary>
        /// Rebuilds the snap candidates on every call. Only visible sketches that have a linked
        /// plane with known components are used, and hidden geometries are skipped. The candidates
        /// are not limited to the active sketch, so the cursor can snap to points that lie on other
        /// planes.
        /// </summary>
        private List<Point3D> ColetarPontosDeReferencia()
        {
            var refs = new List<Point3D>();
            foreach (var sketch in _sketches)
            {
                if (!sketch.IsVisible || sketch.LinkedPlane == null) continue;
                if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var pc)) continue;

                foreach (var geo in sketch.Geometries)
                {
                    if (!geo.IsVisible) continue;

                    // A circle gives its center and four quadrant points along the plane's U and V
                    // axes. For example, center (0,0,0), r=2, U=(1,0,0) and V=(0,1,0) give
                    // (±2,0,0) and (0,±2,0). A circle with a non-positive radius gives nothing.
                    if (geo.Type == "Circunferencia" && geo.Radius > 0)
                    {
                        refs.Add(geo.Center);
                        double r = geo.Radius;
                        refs.Add(geo.Center + pc.U * r);
                        refs.Add(geo.Center - pc.U * r);
                        refs.Add(geo.Center + pc.V * r);
                        refs.Add(geo.Center - pc.V * r);
                    }
                    else if (geo.Type == "Linha")
                    {
                        // A line gives both endpoints and its midpoint. For example,
                        // (0,0,0)-(4,2,0) adds (2,1,0).
                        refs.Add(geo.EdgeP1);
                        refs.Add(geo.EdgeP2);
                        var mid = new Point3D((geo.EdgeP1.X + geo.EdgeP2.X) / 2, (geo.EdgeP1.Y + geo.EdgeP2.Y) / 2, (geo.EdgeP1.Z + geo.EdgeP2.Z) / 2);
                        refs.Add(mid);
                    }
                    else if (geo.Type == "Ponto")
                    {
                        refs.Add(geo.Center);
                    }
                }
            }
            return refs;
        }

        /// <summary>
        /// Returns the closest reference whose 3D distance is strictly below the snap tolerance, or
        /// null when none qualifies or there are no references at all.
        /// </summary>
        private Point3D? SnapToNearestReference(Point3D posicao)
        {
            var refs = ColetarPontosDeReferencia();
            if (refs.Count == 0) return null;

            double tol = CalcSnapTolerance();
            double bestDist = double.MaxValue;
            Point3D? best = null;

            for (int i = 0; i < refs.Count; i++)
            {
                double d = (refs[i] - posicao).Length;
                // Because the comparison is strict, a later candidate at exactly the same distance
                // does not replace the earlier one, so ties keep the first reference collected.
                if (d < tol && d < bestDist)
                {
                    bestDist = d;
                    best = refs[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Falls back to the unsnapped point, so callers always get a usable position.
        /// </summary>
        private Point3D AplicarSnap(Point3D projetado)
        {
            var snapped = SnapToNearestReference(projetado);
            if (snapped.HasValue)
                return snapped.Value;
            return projetado;
        }

        /// <summary>
        /// Called with a screen position. It casts a ray through that position, finds where the ray
        /// meets a sketch plane, and shows a single marker at the snap point there, or removes the
        /// marker when nothing snaps.
        /// </summary>
        private void AtualizarSnapIndicator(Point pos)
        {
            var rayOpt = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (!rayOpt.HasValue)
            {
                LimparSnapIndicator();
                return;
            }

            var ray = rayOpt.Value;

            Point3D? hit = null;
            // The active sketch's plane is tried first. When it yields a hit, that plane decides
            // the result even in sensor or measure mode.
            if (_activeSketch != null && _activeSketch.LinkedPlane != null)
            {
                if (_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
                {
                    var plane = new Plane3D(pc.Origin, pc.Normal);
                    hit = plane.IntersectRay(ray);
                }
            }

            if (!hit.HasValue)
            {
                // Without a hit on the active plane, sensor and measure modes try every visible
                // sketch plane. Each plane's snap is scored by its distance from that plane's own
                // ray hit, and the smallest distance wins.
                if (_isNewSensorMode || _isMeasureMode)
                {
                    double anyBest = double.MaxValue;
                    Point3D? anySnap = null;
                    foreach (var sketch in _sketches)
                    {
                        if (!sketch.IsVisible || sketch.LinkedPlane == null) continue;
                        if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var pc)) continue;
                        var plane = new Plane3D(pc.Origin, pc.Normal);
                        var h = plane.IntersectRay(ray);
                        if (!h.HasValue) continue;
                        var s = SnapToNearestReference(h.Value);
                        if (s.HasValue)
                        {
                            double d = (s.Value - h.Value).Length;
                            if (d < anyBest)
                            {
                                anyBest = d;
                                anySnap = s.Value;
                            }
                        }
                    }
                    if (anySnap.HasValue)
                    {
                        // The marker is left alone while the snap point stays the same, so mouse
                        // moves inside the snap radius do not add and remove viewport children.
                        if (_lastSnapPoint.HasValue && ArePointsEqual(_lastSnapPoint.Value, anySnap.Value)) return;
                        LimparSnapIndicator();
                        _lastSnapPoint = anySnap.Value;
                        _snapIndicatorMarker = new PointsVisual3D
                        {
                            Color = SnapIndicatorColor,
                            Size = SnapIndicatorSize,
                        };
                        _snapIndicatorMarker.Points.Add(anySnap.Value);
                        viewport.Children.Add(_snapIndicatorMarker);
                        return;
                    }
                    LimparSnapIndicator();
                    return;
                }
            }

            // Reached when the ray misses the active plane, or there is no active plane, outside
            // sensor and measure modes.
            if (!hit.HasValue)
            {
                LimparSnapIndicator();
                return;
            }

            var snapped = SnapToNearestReference(hit.Value);
            if (!snapped.HasValue)
            {
                LimparSnapIndicator();
                return;
            }

            // Same reuse check as above: an unchanged snap point keeps the existing marker.
            if (_lastSnapPoint.HasValue && ArePointsEqual(_lastSnapPoint.Value, snapped.Value))
                return;

            LimparSnapIndicator();
            _lastSnapPoint = snapped.Value;
            _snapIndicatorMarker = new PointsVisual3D
            {
                Color = SnapIndicatorColor,
                Size = SnapIndicatorSize,
            };
            _snapIndicatorMarker.Points.Add(snapped.Value);
            viewport.Children.Add(_snapIndicatorMarker);
        }

        /// <summary>
        /// Also resets _lastSnapPoint, so the next update always builds a new marker instead of
        /// assuming one is shown.
        /// </summary>
        private void LimparSnapIndicator()
        {
            if (_snapIndicatorMarker != null)
            {
                if (viewport.Children.Contains(_snapIndicatorMarker))
                    viewport.Children.Remove(_snapIndicatorMarker);
                _snapIndicatorMarker = null;
            }
            _lastSnapPoint = null;
        }

        // ===== Esboco =====

        private void MenuNovoEsboco_Click(object sender, RoutedEventArgs e)
        {
            // A new sketch needs a plane chosen in the tree, and that plane must have entries in
            // _planeComponents, because every later geometry operation reads its axes.
            if (_selectedPlaneMesh == null)
            {
                MessageBox.Show("Selecione um plano no TreeView antes de criar um esboco.");
                return;
            }

            if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out _))
            {
                MessageBox.Show("Plano invalido.");
                return;
            }

            // The name number comes from the current sketch count plus one; it is not checked
            // against existing names. The new sketch becomes the active one right away.
            int idx = _sketches.Count + 1;
            var entry = new SketchEntry
            {
                Name = $"Esboco {idx}",
                LinkedPlane = _selectedPlaneMesh,
                IsVisible = true
            };
            _sketches.Add(entry);
            _activeSketch = entry;

            // The plane's position in _planeMeshes is used only to get its display name for the
            // log.
            int planeIndex = _planeMeshes.IndexOf(_selectedPlaneMesh);
            string planeName = GetPlaneDisplayName(planeIndex);
            RegistrarAcao("Esboco", entry.Name + " criado no " + planeName);
            PopulateDesignTree();
        }

        private void MenuGeometriaCircunferencia_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir uma geometria.");
                return;
            }

            // This rejects a sketch whose plane was unlinked or has no components, before circle
            // mode can start.
            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            // Other modes are turned off before the circle flag is set. The flag stays on until
            // CriarCircunferenciaNoHit finishes or the user cancels there.
            DesativarTodosModosAtivos();
            _isNewSketchCircleMode = true;
            RegistrarAcao("Geometria", "Modo circunferencia ativado no " + (_activeSketch.Name ?? "Esboco"));
        }

        private void MenuGeometriaPontoLivre_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir um ponto.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            DesativarTodosModosAtivos();
            _isNewSketchPointMode = true;
            // The free-point and reference-point modes exclude each other, so the reference flag
            // is cleared explicitly.
            _isNewSketchPointRefMode = false;
            RegistrarAcao("Geometria", "Modo ponto livre ativado no " + (_activeSketch.Name ?? "Esboco"));
        }

        private void MenuGeometriaPontoArestaStl_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir pontos.");
                return;
            }

            // Both the flag and the list count are checked, so an empty selection is rejected even
            // if the flag was left set.
            if (!_hasSelectedEdge || _selectedEdges.Count == 0)
            {
                MessageBox.Show("Selecione uma ou mais arestas STL antes de inserir pontos.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            // Shared vertices are created only once. For example, two edges that meet at one
            // vertex give three points, not four.
            var pontosCriados = ColetarPontosDasArestasNoPlano(pc);

            int criados = 0;
            foreach (var ponto in pontosCriados)
            {
                CriarPontoNoEsboco(ponto);
                criados++;
            }

            RegistrarAcao("Geometria", $"{criados} ponto(s) criado(s) a partir de arestas STL no {_activeSketch.Name}");
            // The edge selection is cleared only after the points exist, because
            // ColetarPontosDasArestasNoPlano reads _selectedEdges.
            LimparArestasSelecionadas();
            PopulateDesignTree();
        }

        private void MenuGeometriaPontoReferencia_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir pontos.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out _))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            // An existing selection is used immediately, with a circle taking precedence over a
            // line. Only when nothing is selected does the handler enter reference mode and wait
            // for a click on a highlighted geometry.
            if (_hasSelectedCircle && _selectedCircleGeo != null)
            {
                CriarPontosDeReferenciaCircunferencia(_selectedCircleSketch, _selectedCircleGeo);
                PopulateDesignTree();
                return;
            }

            if (_hasSelectedLine && _selectedLineGeo != null)
            {
                CriarPontosDeReferenciaLinha(_selectedLineGeo);
                PopulateDesignTree();
                return;
            }

            DesativarTodosModosAtivos();
            _isNewSketchPointRefMode = true;
            _isNewSketchPointMode = false;
            RegistrarAcao("Geometria", "Modo ponto em referencia ativado � selecione uma geometria de esboco");
        }

        private void CriarPontosDeReferenciaCircunferencia(SketchEntry sketch, SketchGeometryEntry geo)
        {
            // Five points are created: the center, then the four U/V quadrant points. The quadrant
            // points are skipped when the circle's sketch has no plane components. The points go
            // into the active sketch, and the circle's own sketch only supplies the axes.
            if (geo == null || geo.Radius <= 0) return;

            PlaneComponents pc = null;
            if (sketch != null && sketch.LinkedPlane != null)
            {
                _planeComponents.TryGetValue(sketch.LinkedPlane, out pc);
            }

            // The first CriarPontoNoEsboco call clears the circle selection. The method is still
            // safe because geo and sketch were passed in as arguments rather than read again from
            // the selection fields.
            CriarPontoNoEsboco(geo.Center);

            if (pc != null)
            {
                double r = geo.Radius;
                var u = pc.U;
                var v = pc.V;
                CriarPontoNoEsboco(geo.Center + u * r);
                CriarPontoNoEsboco(geo.Center - u * r);
                CriarPontoNoEsboco(geo.Center + v * r);
                CriarPontoNoEsboco(geo.Center - v * r);
            }

            RegistrarAcao("Geometria", $"5 pontos de referencia criados a partir de {geo.Name} no {_activeSketch.Name}");
        }

        private void CriarPontosDeReferenciaLinha(SketchGeometryEntry geo)
        {
            // Creates three points: both endpoints and the midpoint. No plane axes are needed for
            // this.
            if (geo == null) return;

            CriarPontoNoEsboco(geo.EdgeP1);
            CriarPontoNoEsboco(geo.EdgeP2);

            var mid = new Point3D(
                (geo.EdgeP1.X + geo.EdgeP2.X) / 2,
                (geo.EdgeP1.Y + geo.EdgeP2.Y) / 2,
                (geo.EdgeP1.Z + geo.EdgeP2.Z) / 2);
            CriarPontoNoEsboco(mid);

            RegistrarAcao("Geometria", $"3 pontos de referencia criados a partir de {geo.Name} no {_activeSketch.Name}");
        }

        private void CriarPontoLivreNoHit(Point3D hit)
        {
            if (_activeSketch == null)
            {
                _isNewSketchPointMode = false;
                MessageBox.Show("Crie ou selecione um esboco antes de inserir um ponto.");
                return;
            }

            // If the plane is missing, point mode ends without a message, unlike the case with no
            // active sketch.
            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                _isNewSketchPointMode = false;
                return;
            }

            // The click is projected onto the plane before snapping. A snap target from another
            // sketch can still move the point off this plane.
            Point3D snappedHit = ProjectToPlane(hit, pc.Origin, pc.Normal);
            snappedHit = AplicarSnap(snappedHit);

            CriarPontoNoEsboco(snappedHit);

            // Free-point mode is one-shot: each click places a single point and leaves the mode.
            _isNewSketchPointMode = false;
            LimparSnapIndicator();
            PopulateDesignTree();
        }

        /// <summary>
        /// Reads the hover highlight, not the selection, with circles taking precedence over lines.
        /// When nothing is highlighted, reference mode stays on so the user can click again.
        /// </summary>
        private void CriarPontoReferenciaNoClique()
        {
            if (_activeSketch == null)
            {
                _isNewSketchPointRefMode = false;
                return;
            }

            if (_hasHighlightedCircle && _highlightedCircleGeo != null)
            {
                CriarPontosDeReferenciaCircunferencia(_highlightedCircleSketch, _highlightedCircleGeo);
                _isNewSketchPointRefMode = false;
                PopulateDesignTree();
                return;
            }

            if (_hasHighlightedLine && _highlightedLineGeo != null)
            {
                CriarPontosDeReferenciaLinha(_highlightedLineGeo);
                _isNewSketchPointRefMode = false;
                PopulateDesignTree();
                return;
            }
        }

        private void CriarPontoNoEsboco(Point3D posicao)
        {
            // Any circle or line selection is cleared before the new point is added.
            if (_hasSelectedCircle) LimparCircleSelection();
            if (_hasSelectedLine) LimparLineSelection();

            // Without an active sketch, nothing is drawn and no entry is stored.
            if (_activeSketch == null) return;

            // The visual is added to the viewport whether or not the active sketch is currently
            // visible.
            var circleMesh = CriarPontoVisual(posicao);
            viewport.Children.Add(circleMesh);

            var geoEntry = new SketchGeometryEntry
            {
                Name = GerarNomeUnicoGeometria(_activeSketch, "Ponto"),
                Type = "Ponto",
                Center = posicao,
                Visual = circleMesh,
                IsVisible = true
            };
            _activeSketch.Geometries.Add(geoEntry);
        }

        /// <summary>
        /// Draws a red sphere with a radius of 0.4 × CalcRadius. It is used both for stored points
        /// and for the temporary first-point marker of a line.
        /// </summary>
        private ModelVisual3D CriarPontoVisual(Point3D posicao)
        {
            double circleRadius = CalcRadius() * 0.4;
            var circleMesh = new SphereVisual3D
            {
                Center = posicao,
                Radius = circleRadius,
                Material = MaterialHelper.CreateMaterial(Color.FromRgb(220, 40, 40))
            };
            return circleMesh;
        }

        /// <summary>
        /// Two points count as equal when each coordinate differs by less than 1e-6, which is a box
        /// test rather than a distance test. The scan is linear over the list.
        /// </summary>
        private bool PontoJaExiste(List<Point3D> pontos, Point3D p)
        {
            for (int i = 0; i < pontos.Count; i++)
            {
                if (Math.Abs(pontos[i].X - p.X) < 1e-6 &&
                    Math.Abs(pontos[i].Y - p.Y) < 1e-6 &&
                    Math.Abs(pontos[i].Z - p.Z) < 1e-6)
                    return true;
            }
            return false;
        }

        private void MenuGeometriaLinhaLivre_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir uma linha.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            DesativarTodosModosAtivos();
            _isNewSketchLineMode = true;
            // The first point is reset so that a point left over from an earlier, abandoned line
            // is not reused.
            _sketchLineFirstPoint = null;
            RegistrarAcao("Geometria", "Modo linha livre ativado no " + (_activeSketch.Name ?? "Esboco") + " — duplo clique no primeiro ponto");
        }

        private void MenuGeometriaLinhaArestaStl_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir linhas.");
                return;
            }

            if (!_hasSelectedEdge || _selectedEdges.Count == 0)
            {
                MessageBox.Show("Selecione uma ou mais arestas STL antes de inserir linhas.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            int criadas = 0;
            // Iterates over a snapshot of the selection list, not the live list.
            var arestas = _selectedEdges.ToList();
            foreach (var edge in arestas)
            {
                Point3D p1 = ProjectToPlane(edge.P1, pc.Origin, pc.Normal);
                Point3D p2 = ProjectToPlane(edge.P2, pc.Origin, pc.Normal);
                // An edge parallel to the plane normal projects to a single point and is skipped
                // instead of becoming a zero-length line.
                if ((p2 - p1).Length < 1e-9) continue;

                CriarLinhaNoEsboco(p1, p2);
                criadas++;
            }

            // When nothing was converted, the edge selection is kept and nothing is logged.
            if (criadas == 0)
            {
                MessageBox.Show("Nenhuma aresta pode ser convertida (projecao degenerada).");
                return;
            }

            RegistrarAcao("Geometria", $"{criadas} linha(s) criada(s) a partir de arestas STL no {_activeSketch.Name}");
            LimparArestasSelecionadas();
            PopulateDesignTree();
        }

        /// <summary>
        /// Runs on each click in line mode, in two stages. The first click stores the snapped first
        /// point and shows a marker. The second click builds the line, asks for its length and
        /// leaves the mode.
        /// </summary>
        private void CriarLinhaLivreNoHit(Point3D hit)
        {
            if (_activeSketch == null)
            {
                _isNewSketchLineMode = false;
                _sketchLineFirstPoint = null;
                LimparLinhaPreview();
                MessageBox.Show("Crie ou selecione um esboco antes de inserir uma linha.");
                return;
            }

            // Any failure here ends the mode and clears the first point and the preview, so no
            // half-built line remains.
            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                _isNewSketchLineMode = false;
                _sketchLineFirstPoint = null;
                LimparLinhaPreview();
                return;
            }

            Point3D snappedHit = ProjectToPlane(hit, pc.Origin, pc.Normal);
            snappedHit = AplicarSnap(snappedHit);

            if (!_sketchLineFirstPoint.HasValue)
            {
                // Marker visual for the stored first point. It is removed when the line is
                // finished or cancelled.
                _sketchLineFirstPoint = snappedHit;

                var firstMarker = CriarPontoVisual(snappedHit);
                viewport.Children.Add(firstMarker);
                _sketchLineFirstPointMarker = firstMarker;

                RegistrarAcao("Geometria", "Primeiro ponto da linha definido — duplo clique no segundo ponto");
                return;
            }

            Point3D p1 = _sketchLineFirstPoint.Value;
            Point3D p2 = snappedHit;

            // Shift is applied after snapping, in the same order as AtualizarLinhaPreview, so the
            // final line matches the preview.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                p2 = RestringirPontoOrtogonal(p1, p2, pc.U, pc.V);
            }

            double defaultLen = (p2 - p1).Length;
            // Two points that nearly coincide only show a warning. The first point and the mode
            // stay, so the user can click again.
            if (defaultLen < 1e-9)
            {
                MessageBox.Show("Os dois pontos estao muito proximos. Selecione pontos distintos.");
                return;
            }

            // The preview is removed before the modal dialog opens. If the user retries,
            // AtualizarLinhaPreview creates a new one because the field is null.
            LimparLinhaPreview();

            // The suggested length is the clicked distance, shown with up to six decimals.
            string input = PedirTextoAoUsuario(
                "Comprimento da Linha",
                "Informe o comprimento da linha:",
                defaultLen.ToString("0.######"));

            // A null result means the dialog was cancelled. The whole line operation is abandoned,
            // and the first-point marker is removed.
            if (input == null)
            {
                if (_sketchLineFirstPointMarker != null && viewport != null && viewport.Children.Contains(_sketchLineFirstPointMarker))
                {
                    viewport.Children.Remove(_sketchLineFirstPointMarker);
                }
                _sketchLineFirstPointMarker = null;
                _isNewSketchLineMode = false;
                _sketchLineFirstPoint = null;
                LimparSnapIndicator();
                return;
            }

            // Commas are turned into dots so that decimal-comma input parses under the invariant
            // culture. Invalid or non-positive input keeps the first point, so the user can retry.
            if (!double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double userLen) || userLen <= 0)
            {
                MessageBox.Show("Valor invalido. Informe um numero positivo.");
                return;
            }

            // A length that differs from the default moves p2 along the p1→p2 direction. For
            // example, p1=(0,0,0), p2=(3,4,0) and an input of 10 give p2=(6,8,0). Accepting the
            // displayed default can also trigger this step, because the text is rounded: a clicked
            // length of 5.0000000004 shows as "5", so p2 is moved to a length of exactly 5.
            if (Math.Abs(userLen - defaultLen) > 1e-9)
            {
                var direction = (p2 - p1);
                direction.Normalize();
                p2 = p1 + direction * userLen;
            }

            if (_sketchLineFirstPointMarker != null && viewport != null && viewport.Children.Contains(_sketchLineFirstPointMarker))
            {
                viewport.Children.Remove(_sketchLineFirstPointMarker);
            }
            _sketchLineFirstPointMarker = null;

            CriarLinhaNoEsboco(p1, p2);

            _isNewSketchLineMode = false;
            _sketchLineFirstPoint = null;
            LimparSnapIndicator();
            PopulateDesignTree();
        }

        /// <summary>
        /// Clears any selection, then draws the line and stores it in the active sketch under a
        /// unique "Linha N" name. The length is logged.
        /// </summary>
        private void CriarLinhaNoEsboco(Point3D p1, Point3D p2)
        {
            if (_hasSelectedCircle) LimparCircleSelection();
            if (_hasSelectedLine) LimparLineSelection();

            if (_activeSketch == null) return;

            var lineMesh = CriarLinhaVisual(p1, p2);
            viewport.Children.Add(lineMesh);

            var geoEntry = new SketchGeometryEntry
            {
                Name = GerarNomeUnicoGeometria(_activeSketch, "Linha"),
                Type = "Linha",
                EdgeP1 = p1,
                EdgeP2 = p2,
                Visual = lineMesh,
                IsVisible = true
            };
            _activeSketch.Geometries.Add(geoEntry);

            RegistrarAcao("Geometria", $"{geoEntry.Name} criada no {_activeSketch.Name} (Comp={(p2 - p1).Length:0.######})");
        }

        /// <summary>
        /// LinesVisual3D treats its points as pairs, so two points make one segment.
        /// </summary>
        private ModelVisual3D CriarLinhaVisual(Point3D p1, Point3D p2)
        {
            var linesVisual = new LinesVisual3D
            {
                Color = GeometryDefaultColor,
                Thickness = 2.0
            };
            linesVisual.Points.Add(p1);
            linesVisual.Points.Add(p2);

            return linesVisual;
        }

        // Pontos distintos das arestas STL selecionadas, projetados no plano
        private List<Point3D> ColetarPontosDasArestasNoPlano(PlaneComponents pc)
        {
            // Each selected edge contributes its two projected endpoints, kept in order of first
            // appearance and with duplicates removed by PontoJaExiste.
            var pontos = new List<Point3D>();
            foreach (var edge in _selectedEdges)
            {
                Point3D p1 = ProjectToPlane(edge.P1, pc.Origin, pc.Normal);
                Point3D p2 = ProjectToPlane(edge.P2, pc.Origin, pc.Normal);
                if (!PontoJaExiste(pontos, p1)) pontos.Add(p1);
                if (!PontoJaExiste(pontos, p2)) pontos.Add(p2);
            }
            return pontos;
        }

        private void MenuConverterCircunferencia_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de inserir uma circunferencia.");
                return;
            }

            // A circle fit needs at least three distinct, non-collinear projected endpoints. A
            // single edge gives only two points, so it always fails at the fit step.
            if (!_hasSelectedEdge || _selectedEdges.Count == 0)
            {
                MessageBox.Show("Selecione uma ou mais arestas STL antes de inserir uma circunferencia.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            if (!AjustarCircunferencia(ColetarPontosDasArestasNoPlano(pc), pc, out Point3D centro, out double raio))
            {
                MessageBox.Show("Nenhuma circunferencia pode ser convertida (projecao degenerada).");
                return;
            }

            CriarCircunferenciaNoEsboco(centro, raio, pc);
            RegistrarAcao("Geometria", $"Circunferencia criada a partir de {_selectedEdges.Count} aresta(s) STL no {_activeSketch.Name}");
            // The edge selection is cleared only after the fit, because the fit reads the selected
            // edges.
            LimparArestaSelecionada();
            PopulateDesignTree();
        }

        // Circunferencia de minimos quadrados pelos pontos, nas coordenadas U/V do plano (centradas na media)
        private bool AjustarCircunferencia(List<Point3D> pontos, PlaneComponents pc, out Point3D centro, out double raio)
        {
            // The out values are zeroed first, so every false return leaves a defined center and
            // radius.
            centro = new Point3D();
            raio = 0;
            if (pontos.Count < 3) return false;

            // Points are expressed in the plane's 2D U/V coordinates, and the mean is subtracted
            // before fitting to keep the sums well-conditioned.
            var coords = pontos.Select(p =>
            {
                WorldToPlane(p, pc.Origin, pc.U, pc.V, out double u, out double v);
                return new Point(u, v);
            }).ToList();
            double mediaU = coords.Average(c => c.X), mediaV = coords.Average(c => c.Y);

            // Because the data is centered, the sums of u and of v are zero. The least-squares
            // equations for u²+v²+a·u+b·v+k=0 then split into a 2×2 system for a and b, and k =
            // -mean(u²+v²).
            double suu = 0, svv = 0, suv = 0, suz = 0, svz = 0, sz = 0;
            foreach (var c in coords)
            {
                double u = c.X - mediaU, v = c.Y - mediaV, z = u * u + v * v;
                suu += u * u; svv += v * v; suv += u * v; suz += u * z; svz += v * z; sz += z;
            }

            // u2 + v2 + a.u + b.v + k = 0
            double det = suu * svv - suv * suv;
            // For collinear points the 2×2 determinant is zero. The threshold scales with
            // (suu+svv)², so the test does not depend on the units. Three points along U give
            // svv=suv=0, hence det=0, and the method returns false.
            if (det <= 1e-12 * (suu + svv) * (suu + svv)) return false;
            // Cramer's rule for suu·a + suv·b = -suz and suv·a + svv·b = -svz. For example, the
            // points (±1,0) and (0,±1) give suu=svv=2, suv=suz=svz=0, sz=4, so a=b=0, k=-1 and
            // r²=1.
            double a = (suv * svz - suz * svv) / det;
            double b = (suv * suz - svz * suu) / det;
            double k = -sz / coords.Count;
            double raio2 = (a * a + b * b) / 4 - k;
            if (raio2 <= 1e-18) return false;

            raio = Math.Sqrt(raio2);
            // The center is (-a/2, -b/2) relative to the mean. It is converted back to world
            // coordinates with the same origin and axes that were used to flatten the points.
            centro = PlaneToWorld(mediaU - a / 2, mediaV - b / 2, pc.Origin, pc.U, pc.V);
            return true;
        }

        private void CriarCircunferenciaNoHit(Point3D hit)
        {
            if (_activeSketch == null)
            {
                _isNewSketchCircleMode = false;
                MessageBox.Show("Crie ou selecione um esboco antes de inserir uma geometria.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                _isNewSketchCircleMode = false;
                return;
            }

            // The center is the click projected onto the plane, then snapped.
            Point3D centro = AplicarSnap(ProjectToPlane(hit, pc.Origin, pc.Normal));

            // The suggested radius is 5 × CalcRadius.
            string input = PedirTextoAoUsuario(
                "Raio da Circunferencia",
                "Informe o raio da circunferencia:",
                (CalcRadius() * 5).ToString("0.######"));

            // Cancelling the dialog leaves circle mode. Invalid input keeps the mode and shows a
            // warning, so the next click can try again.
            if (input == null)
            {
                _isNewSketchCircleMode = false;
                LimparSnapIndicator();
                return;
            }

            if (!double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double raio) || raio <= 0)
            {
                MessageBox.Show("Valor invalido. Informe um numero positivo.");
                return;
            }

            CriarCircunferenciaNoEsboco(centro, raio, pc);

            _isNewSketchCircleMode = false;
            LimparSnapIndicator();
            PopulateDesignTree();
        }

        private void CriarCircunferenciaNoEsboco(Point3D centro, double raio, PlaneComponents pc)
        {
            if (_hasSelectedCircle) LimparCircleSelection();
            if (_hasSelectedLine) LimparLineSelection();

            if (_activeSketch == null) return;

            // Passing equal start and end angles (0, 0) draws a full circle.
            var circleVisual = CriarCircunferenciaVisual(centro, raio, pc.Normal, pc.U, pc.V, 0, 0);
            viewport.Children.Add(circleVisual);

            var geoEntry = new SketchGeometryEntry
            {
                Name = GerarNomeUnicoGeometria(_activeSketch, "Circunferencia"),
                Type = "Circunferencia",
                Center = centro,
                Radius = raio,
                Visual = circleVisual,
                IsVisible = true
            };
            _activeSketch.Geometries.Add(geoEntry);

            RegistrarAcao("Geometria", $"{geoEntry.Name} criada no {_activeSketch.Name} (R={raio:0.######}, D={raio * 2:0.######})");
        }

        // Circunferencia inteira, ou o arco de startAngle a endAngle (de U para V); angulos iguais = inteira.
        // A normal do plano ja esta dada por U e V.
        private ModelVisual3D CriarCircunferenciaVisual(Point3D center, double radius, Vector3D normal, Vector3D u, Vector3D v,
                                                        double startAngle, double endAngle)
        {
            // Built the same way as a line visual, with the circle drawn as many short segments in
            // the same color and thickness.
            var circleVisual = new LinesVisual3D
            {
                Color = GeometryDefaultColor,
                Thickness = 2.0
            };
            AdicionarSegmentosCircunferencia(circleVisual.Points, center, radius, u, v, startAngle, endAngle);
            return circleVisual;
        }

        private void AdicionarSegmentosCircunferencia(Point3DCollection pontos, Point3D centro, double raio, Vector3D u, Vector3D v,
                                                      double anguloInicial, double anguloFinal)
        {
            // The span runs from U toward V. A negative span wraps around by 2π, and a span below
            // 1e-6 is treated as a full turn, which is how equal angles give a whole circle.
            double vao = anguloFinal - anguloInicial;
            if (vao < 0) vao += 2.0 * Math.PI;
            if (vao < 1e-6) vao = 2.0 * Math.PI;

            // Uses 72 segments per full turn, prorated by the span, with a minimum of 4. A quarter
            // arc (π/2) gets 18 segments, and an arc of 0.01 rad gets 4.
            int segmentos = Math.Max(4, (int)Math.Ceiling(72 * vao / (2.0 * Math.PI)));
            Point3D anterior = centro + u * (raio * Math.Cos(anguloInicial)) + v * (raio * Math.Sin(anguloInicial));
            for (int i = 1; i <= segmentos; i++)
            {
                double angulo = anguloInicial + vao * i / segmentos;
                Point3D atual = centro + u * (raio * Math.Cos(angulo)) + v * (raio * Math.Sin(angulo));
                // Each segment is added as its own point pair, because LinesVisual3D draws pairs.
                // Shared vertices are therefore stored twice.
                pontos.Add(anterior);
                pontos.Add(atual);
                anterior = atual;
            }
        }

        // Refaz os visuais do esboco a partir da geometria (apos mover, redimensionar ou aparar)
        private void ReconstruirVisuaisEsboco(SketchEntry sketch)
        {
            // Existing visual objects are updated in place, so their viewport membership and any
            // references held by selection state stay valid.
            if (sketch == null) return;

            PlaneComponents pc = null;
            if (sketch.LinkedPlane != null)
                _planeComponents.TryGetValue(sketch.LinkedPlane, out pc);

            foreach (var geo in sketch.Geometries)
            {
                // Point spheres only need their center moved.
                if (geo.Visual is SphereVisual3D ponto)
                {
                    ponto.Center = geo.Center;
                }
                else if (geo.Visual is LinesVisual3D linhas && (geo.Type == "Linha" || pc != null))
                {
                    linhas.Points.Clear();
                    if (geo.Type == "Linha")
                    {
                        linhas.Points.Add(geo.EdgeP1);
                        linhas.Points.Add(geo.EdgeP2);
                    }
                    else
                    {
                        AdicionarSegmentosCircunferencia(linhas.Points, geo.Center, geo.Radius, pc.U, pc.V, geo.StartAngle, geo.EndAngle);
                    }
                }
            }
        }

        // Linha elastica entre o primeiro ponto e o cursor, com o mesmo snap e Shift do clique final
        private void AtualizarLinhaPreview(Point pos)
        {
            // The preview exists only after the first point of a line is set, and only when the
            // active sketch has a usable plane.
            if (!_sketchLineFirstPoint.HasValue || _activeSketch == null || _activeSketch.LinkedPlane == null) return;
            if (!_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc)) return;

            Point3D? cursor = ProjetarCursorNoPlanoDoEsboco(pos, _activeSketch);
            if (!cursor.HasValue) return;

            Point3D p1 = _sketchLineFirstPoint.Value;
            Point3D p2 = AplicarSnap(cursor.Value);
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                p2 = RestringirPontoOrtogonal(p1, p2, pc.U, pc.V);

            // The preview visual is created lazily once and then reused; each mouse move only
            // replaces its two points.
            if (_linePreviewVisual == null)
            {
                _linePreviewVisual = new LinesVisual3D
                {
                    Color = LinePreviewColor,
                    Thickness = 1.5
                };
                viewport.Children.Add(_linePreviewVisual);
            }
            _linePreviewVisual.Points.Clear();
            _linePreviewVisual.Points.Add(p1);
            _linePreviewVisual.Points.Add(p2);
        }

        private void LimparLinhaPreview()
        {
            // The field is set to null after removal, so the next preview update creates a fresh
            // visual.
            if (_linePreviewVisual != null && viewport.Children.Contains(_linePreviewVisual))
                viewport.Children.Remove(_linePreviewVisual);
            _linePreviewVisual = null;
        }

        private string GerarNomeUnicoGeometria(SketchEntry sketch, string prefixo)
        {
            // Picks the smallest unused number for this prefix within this sketch, filling gaps.
            // With Linha 1 and Linha 3 present, the result is "Linha 2". Names are not checked
            // against other sketches.
            int numero = 1;
            while (sketch.Geometries.Any(g => g.Name == prefixo + " " + numero))
                numero++;
            return prefixo + " " + numero;
        }

        // Poe ou tira o visual da geometria do viewport; ao tirar, desfaz destaque e selecao dela
        private void MostrarVisualGeometria(SketchGeometryEntry geo, bool mostrar)
        {
            // Before hiding, any highlight or selection that points at this geometry is cleared,
            // so hover and selection state never refers to a geometry that is off screen.
            if (!mostrar)
            {
                if (_highlightedLineGeo == geo) LimparLineHighlight();
                if (_selectedLineGeo == geo) LimparLineSelection();
                if (_highlightedCircleGeo == geo) LimparCircleHighlight();
                if (_selectedCircleGeo == geo) LimparCircleSelection();
            }

            // Adding and removing check whether the visual is already present, so calling this
            // twice with the same flag does nothing extra.
            if (geo.Visual == null) return;
            bool presente = viewport.Children.Contains(geo.Visual);
            if (mostrar && !presente)
                viewport.Children.Add(geo.Visual);
            else if (!mostrar && presente)
                viewport.Children.Remove(geo.Visual);
        }

        private void AlternarVisibilidadeGeometria(SketchGeometryEntry geo)
        {
            // The visual is shown only if both the geometry's flag and its sketch's flag are on.
            // If no owning sketch is found, the geometry's own flag decides alone.
            geo.IsVisible = !geo.IsVisible;
            SketchEntry sketch = EncontrarEsbocoDaGeometria(geo);
            MostrarVisualGeometria(geo, geo.IsVisible && (sketch == null || sketch.IsVisible));
            RegistrarAcao("Geometria", (geo.Name ?? "Geometria") + (geo.IsVisible ? " visivel" : " oculta"));
        }

        private void RemoverGeometria(SketchEntry sketch, SketchGeometryEntry geo)
        {
            // Geometries that are not in this sketch are ignored.
            int indice = sketch.Geometries.IndexOf(geo);
            if (indice < 0) return;

            MostrarVisualGeometria(geo, false);
            sketch.Geometries.RemoveAt(indice);
            RemoverAnotacoesMIParaGeometria(geo);
            RegistrarAcao("Geometria", $"{geo.Name} removida do {sketch.Name}");

            // The undo action holds on to the same entry and visual. It reinserts the entry at its
            // old index, clamped to the current count (index 5 with 3 items left becomes an append
            // at 3), and restores the visual according to both visibility flags.
            PushUndo("Remover " + geo.Name, () =>
            {
                sketch.Geometries.Insert(Math.Min(indice, sketch.Geometries.Count), geo);
                MostrarVisualGeometria(geo, geo.IsVisible && sketch.IsVisible);
                PopulateDesignTree();
            });
        }

        private void RemoverEsboco(SketchEntry sketch)
        {
            int indice = _sketches.IndexOf(sketch);
            if (indice < 0) return;

            // The visuals and measurement annotations of every geometry are removed before the
            // sketch leaves the list.
            foreach (var geo in sketch.Geometries)
            {
                MostrarVisualGeometria(geo, false);
                RemoverAnotacoesMIParaGeometria(geo);
            }
            _sketches.RemoveAt(indice);
            // Removing the active sketch leaves no sketch active, so the creation menus refuse to
            // run until another one is chosen.
            if (_activeSketch == sketch) _activeSketch = null;
            RegistrarAcao("Esboco", (sketch.Name ?? "Esboco") + " removido");

            // Undo puts the sketch back at its clamped index and shows its visible geometries
            // again. It does not make the sketch active again.
            PushUndo("Remover " + (sketch.Name ?? "Esboco"), () =>
            {
                _sketches.Insert(Math.Min(indice, _sketches.Count), sketch);
                foreach (var geo in sketch.Geometries)
                    MostrarVisualGeometria(geo, geo.IsVisible && sketch.IsVisible);
                PopulateDesignTree();
            });
        }

        /// <summary>
        /// Hides every geometry visual, clears all smart-measure annotations and empties the list.
        /// No undo step is pushed.
        /// </summary>
        private void RemoverTodosEsbocos()
        {
            foreach (var sketch in _sketches)
            {
                foreach (var geo in sketch.Geometries)
                    MostrarVisualGeometria(geo, false);
            }
            LimparAnotacoesMedirInteligente();
            _sketches.Clear();
            _activeSketch = null;
        }

        private void VincularEsbocoAPlano(SketchEntry sketch)
        {
            if (sketch == null) return;

            if (_planeMeshes.Count == 0)
            {
                MessageBox.Show("Nenhum plano disponivel para vincular.");
                return;
            }

            // The dialog receives every plane: a display name and an index for each. The current
            // link's index is also passed, and IndexOf gives -1 when the sketch is unlinked.
            List<string> planoNomes = Enumerable.Range(0, _planeMeshes.Count).Select(GetPlaneDisplayName).ToList();
            List<int> planosDisponiveis = Enumerable.Range(0, _planeMeshes.Count).ToList();

            SelectPlaneForLinkWindow dlg = new SelectPlaneForLinkWindow(
                planoNomes,
                planosDisponiveis,
                _planeMeshes.IndexOf(sketch.LinkedPlane),
                OnPlaneSelectionHighlightChanged);
            dlg.Owner = this;
            bool? confirmed = dlg.ShowDialog();
            // Plane highlights raised by the dialog callback are cleared whether the dialog was
            // confirmed or cancelled.
            LimparTodosPlaneHighlights();

            // A link is made only when ShowDialog returned true, the dialog reports Confirmed, and
            // a valid index was chosen.
            if (confirmed != true || !dlg.Confirmed || dlg.SelectedPlaneIndex < 0) return;

            // Only the link changes. Stored geometry coordinates are not moved onto the new plane.
            sketch.LinkedPlane = _planeMeshes[dlg.SelectedPlaneIndex];
            RegistrarAcao("Esboco", (sketch.Name ?? "Esboco") + " vinculado ao " + GetPlaneDisplayName(dlg.SelectedPlaneIndex));
            PopulateDesignTree();
        }

        private void DesvincularEsbocoDePlano(SketchEntry sketch)
        {
            if (sketch == null) return;

            // Once unlinked, the sketch's geometries no longer feed snapping, and the creation
            // commands reject it as the active sketch.
            sketch.LinkedPlane = null;
            RegistrarAcao("Esboco", (sketch.Name ?? "Esboco") + " desvinculado do plano");
            PopulateDesignTree();
        }

        /// <summary>
        /// Keeps only the larger of the offsets of p2-p1 along U and along V, so the line becomes
        /// horizontal or vertical in plane terms. Ties favor U. For example, p1 at the origin,
        /// p2=(3,1,0), U=x and V=y give (3,0,0). The result is a true projection only when U and V
        /// are unit vectors.
        /// </summary>
        private Point3D RestringirPontoOrtogonal(Point3D p1, Point3D p2, Vector3D u, Vector3D v)
        {
            var delta = p2 - p1;
            double dU = Vector3D.DotProduct(delta, u);
            double dV = Vector3D.DotProduct(delta, v);
            if (Math.Abs(dU) >= Math.Abs(dV))
            {
                return p1 + u * dU;
            }
            else
            {
                return p1 + v * dV;
            }
        }
    }
}
