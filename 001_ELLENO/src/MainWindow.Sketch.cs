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
        private void RemoverArestaDaSelecao(Point3D p1, Point3D p2)
        {
            for (int i = _selectedEdges.Count - 1; i >= 0; i--)
            {
                var entry = _selectedEdges[i];
                bool match = (ArePointsEqual(entry.P1, p1) && ArePointsEqual(entry.P2, p2))
                          || (ArePointsEqual(entry.P1, p2) && ArePointsEqual(entry.P2, p1));
                if (match)
                {
                    if (entry.Visual != null && viewport.Children.Contains(entry.Visual))
                        viewport.Children.Remove(entry.Visual);
                    _selectedEdges.RemoveAt(i);
                }
            }
            _hasSelectedEdge = _selectedEdges.Count > 0;
            RegistrarAcao("Aresta", $"Aresta removida da selecao [{_selectedEdges.Count} total]");
        }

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

        private void LimparArestaSelecionada()
        {
            LimparArestasSelecionadas();
        }

        private double CalcSnapTolerance()
        {
            return CalcSphereRadius() * SnapFactor;
        }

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

        private bool IsGeometryCreationModeActive()
        {
            return _isNewSketchCircleMode || _isNewSketchPointMode || _isNewSketchLineMode || _isNewSensorMode || _isMeasureMode || _isTrimMode;
        }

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
                if (d < tol && d < bestDist)
                {
                    bestDist = d;
                    best = refs[i];
                }
            }
            return best;
        }

        private Point3D AplicarSnap(Point3D projetado)
        {
            var snapped = SnapToNearestReference(projetado);
            if (snapped.HasValue)
                return snapped.Value;
            return projetado;
        }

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

            int idx = _sketches.Count + 1;
            var entry = new SketchEntry
            {
                Name = $"Esboco {idx}",
                LinkedPlane = _selectedPlaneMesh,
                IsVisible = true
            };
            _sketches.Add(entry);
            _activeSketch = entry;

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

            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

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

            var pontosCriados = new List<Point3D>();
            foreach (var edge in _selectedEdges)
            {
                Point3D p1 = ProjectToPlane(edge.P1, pc.Origin, pc.Normal);
                Point3D p2 = ProjectToPlane(edge.P2, pc.Origin, pc.Normal);
                if (!PontoJaExiste(pontosCriados, p1)) pontosCriados.Add(p1);
                if (!PontoJaExiste(pontosCriados, p2)) pontosCriados.Add(p2);
            }

            int criados = 0;
            foreach (var ponto in pontosCriados)
            {
                CriarPontoNoEsboco(ponto);
                criados++;
            }

            RegistrarAcao("Geometria", $"{criados} ponto(s) criado(s) a partir de arestas STL no {_activeSketch.Name}");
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
            if (geo == null || geo.Radius <= 0) return;

            PlaneComponents pc = null;
            if (sketch != null && sketch.LinkedPlane != null)
            {
                _planeComponents.TryGetValue(sketch.LinkedPlane, out pc);
            }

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

            if (_activeSketch.LinkedPlane == null || !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var pc))
            {
                _isNewSketchPointMode = false;
                return;
            }

            Point3D snappedHit = ProjectToPlane(hit, pc.Origin, pc.Normal);
            snappedHit = AplicarSnap(snappedHit);

            CriarPontoNoEsboco(snappedHit);

            _isNewSketchPointMode = false;
            LimparSnapIndicator();
            PopulateDesignTree();
        }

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
            if (_hasSelectedCircle) LimparCircleSelection();
            if (_hasSelectedLine) LimparLineSelection();

            if (_activeSketch == null) return;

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
            var arestas = _selectedEdges.ToList();
            foreach (var edge in arestas)
            {
                Point3D p1 = ProjectToPlane(edge.P1, pc.Origin, pc.Normal);
                Point3D p2 = ProjectToPlane(edge.P2, pc.Origin, pc.Normal);
                if ((p2 - p1).Length < 1e-9) continue;

                CriarLinhaNoEsboco(p1, p2);
                criadas++;
            }

            if (criadas == 0)
            {
                MessageBox.Show("Nenhuma aresta pode ser convertida (projecao degenerada).");
                return;
            }

            RegistrarAcao("Geometria", $"{criadas} linha(s) criada(s) a partir de arestas STL no {_activeSketch.Name}");
            LimparArestasSelecionadas();
            PopulateDesignTree();
        }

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
                _sketchLineFirstPoint = snappedHit;

                var firstMarker = CriarPontoVisual(snappedHit);
                viewport.Children.Add(firstMarker);
                _sketchLineFirstPointMarker = firstMarker;

                RegistrarAcao("Geometria", "Primeiro ponto da linha definido — duplo clique no segundo ponto");
                return;
            }

            Point3D p1 = _sketchLineFirstPoint.Value;
            Point3D p2 = snappedHit;

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                p2 = RestringirPontoOrtogonal(p1, p2, pc.U, pc.V);
            }

            double defaultLen = (p2 - p1).Length;
            if (defaultLen < 1e-9)
            {
                MessageBox.Show("Os dois pontos estao muito proximos. Selecione pontos distintos.");
                return;
            }

            LimparLinhaPreview();

            string input = PedirTextoAoUsuario(
                "Comprimento da Linha",
                "Informe o comprimento da linha:",
                defaultLen.ToString("0.######"));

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

            if (!double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double userLen) || userLen <= 0)
            {
                MessageBox.Show("Valor invalido. Informe um numero positivo.");
                return;
            }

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
