/*
 * Implements the plane-related menu commands and plane construction for the main window. The
 * commands cover linking STL models to a plane, unlinking them, removing planes with undo, sensor
 * and measurement modes, and building a plane perpendicular to a sketch line. Every plane is built
 * the same way: shared fields (_planeOrigin, _planeNormal, _planeU, _planeV and four half extents)
 * are set, then CriarPlanoQuad reads them. CriarPlanoQuad adds a translucent quad, a grid and
 * handle spheres under _planeVisualRoot, appends the quad visual to _planeMeshes, and stores a
 * PlaneComponents snapshot keyed by that visual. Callers that need the new plane take the last
 * entry of _planeMeshes, so this append order must hold. Undo steps are closures that capture the
 * plane visual and its components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using WColor = System.Windows.Media.Color;

namespace _ELLENO
{
    public partial class MainWindow
    {
        // ==============================================================================
        // VÍNCULO DE STLs AO PLANO - MULTI-SELECT
        // ==============================================================================

        private void MenuVincularPlano_Click(object sender, RoutedEventArgs e)
        {
            // Linking needs both a selected plane and at least one loaded STL; each missing piece
            // is reported and nothing changes.
            if (_selectedPlaneMesh == null)
            {
                MessageBox.Show("Selecione um plano.");
                return;
            }

            if (_stlModels.Count == 0)
            {
                MessageBox.Show("Nenhum STL carregado.");
                return;
            }

            // A selected plane with no PlaneComponents entry is ignored silently, because a new
            // link takes its origin and normal from those components.
            if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comps))
                return;

            // At most one existing link per plane is looked up. Its indices preselect the dialog,
            // so reopening the command edits that link instead of adding a second one.
            var existing = _linkedPlanes.FirstOrDefault(lp => lp.PlaneMesh == _selectedPlaneMesh);
            List<int> currentSelection = existing != null
                ? existing.LinkedStlIndices
                : new List<int>();

            // The name list keeps the order of _stlModels, so the indices the dialog returns index
            // directly into _stlModels. A null Name falls back to the file name.
            var names = _stlModels
                .Select(s => s.Name ?? Path.GetFileName(s.FilePath))
                .ToList();

            // The callback lets the dialog highlight STLs in the viewport while it is open.
            var dlg = new SelectStlsForLinkWindow(names, currentSelection,
                OnStlSelectionHighlightChanged);
            dlg.Owner = this;
            var result = dlg.ShowDialog();

            // Highlights are cleared before the confirmation check, so they are removed whether
            // the dialog was confirmed or cancelled.
            LimparTodosStlHighlights();

            // Both the dialog result and the window's own Confirmed flag must agree before
            // anything is stored.
            if (result != true || !dlg.Confirmed)
                return;

            // The link name is taken from the plane's position in _planeMeshes at the moment of
            // linking.
            int planeIdx = _planeMeshes.IndexOf(_selectedPlaneMesh);
            string planeName = GetPlaneDisplayName(planeIdx);

            if (existing != null)
            {
                // The whole index list is replaced, so STLs unchecked in the dialog drop out.
                // LastOrigin and LastNormal of the existing link are left as they were.
                existing.LinkedStlIndices = dlg.SelectedIndices;
            }
            else
            {
                // A new link records the plane's current origin and normal as its last known
                // placement.
                var link = new PlaneLink
                {
                    PlaneMesh = _selectedPlaneMesh,
                    LastOrigin = comps.Origin,
                    LastNormal = comps.Normal,
                    Name = planeName,
                    LinkedStlIndices = dlg.SelectedIndices
                };
                _linkedPlanes.Add(link);
            }

            RegistrarAcao("Vinculo", $"STLs vinculados ao {planeName} ({dlg.SelectedIndices.Count})");
            PopulateDesignTree();
        }

        // ==============================================================================
        // DESVINCULAR STLs DO PLANO (limpar tudo ou apenas o selecionado)
        // ==============================================================================

        private void MenuDesvincularPlano_Click(object sender, RoutedEventArgs e)
        {
            if (_linkedPlanes.Count == 0)
            {
                MessageBox.Show("Nenhum vinculo ativo.");
                return;
            }

            // A selected plane that has a link loses only that link. With no selection, or when
            // the selected plane has no link, the code falls through to removing every link.
            if (_selectedPlaneMesh != null)
            {
                var planeLink = _linkedPlanes.FirstOrDefault(lp => lp.PlaneMesh == _selectedPlaneMesh);
                if (planeLink != null)
                {
                    _linkedPlanes.Remove(planeLink);
                    RegistrarAcao("Vinculo", "Desvinculado");
                    PopulateDesignTree();
                    return;
                }
            }

            // A single remaining link is removed without a prompt, even if it belongs to a plane
            // other than the selected one.
            if (_linkedPlanes.Count == 1)
            {
                _linkedPlanes.Clear();
                RegistrarAcao("Vinculo", "Desvinculado");
                PopulateDesignTree();
                return;
            }

            // With two or more links, everything is removed only after the user answers Yes.
            if (MessageBox.Show("Remover todos?", "Vinculos", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _linkedPlanes.Clear();
                RegistrarAcao("Vinculo", "Vinculos removidos");
                PopulateDesignTree();
            }
        }

        // ==============================================================================
        // LIMPAR PLANO
        // ==============================================================================

        private void MenuLimparPlanoSelecionado_Click(object sender, RoutedEventArgs e)
        {
            if (_planeMeshes.Count == 0)
            {
                MessageBox.Show("Nenhum plano.");
                return;
            }

            // With no selection, the last plane in _planeMeshes is the target, which is the most
            // recently appended one.
            ModelVisual3D target = _selectedPlaneMesh ?? _planeMeshes[_planeMeshes.Count - 1];

            // System planes are refused before any state changes.
            if (IsSystemPlane(target))
            {
                MessageBox.Show("Planos de sistema (X, Y, Z) nao podem ser removidos.");
                return;
            }

            // RemoverVinculoDoPlano is called for the target before the plane leaves the lists.
            RemoverVinculoDoPlano(target);

            if (_planeComponents.TryGetValue(target, out var comps))
            {
                // These copies are captured by the undo closure. savedIndex is read before
                // removal, so undo can reinsert the plane at its old position.
                var savedTarget = target;
                var savedComps = comps;
                int savedIndex = _planeMeshes.IndexOf(target);

                RemoverPlanoComponentesDoViewport(target, comps);
                _planeComponents.Remove(target);
                _planeMeshes.Remove(target);
                if (_selectedPlaneMesh == target)
                    _selectedPlaneMesh = null;
                RegistrarAcao("Plano", "Plano removido");
                PopulateDesignTree();

                PushUndo("Remover Plano", () =>
                {
                    // Insert accepts an index equal to Count, which appends. A saved index beyond
                    // the current count falls back to Add. Example: a plane removed from index 4
                    // while the list now holds 3 planes gets appended.
                    if (savedIndex >= 0 && savedIndex <= _planeMeshes.Count)
                        _planeMeshes.Insert(savedIndex, savedTarget);
                    else
                        _planeMeshes.Add(savedTarget);

                    // The components go back under the same key before the rebuild. Each extent
                    // passed is the mean of the two halves, e.g. HalfUPos 30 and HalfUNeg 10 give
                    // 20.
                    _planeComponents[savedTarget] = savedComps;
                    RebuildSpecificPlaneFromExtents(savedTarget,
                        (savedComps.HalfUPos + savedComps.HalfUNeg) / 2,
                        (savedComps.HalfVPos + savedComps.HalfVNeg) / 2);
                    PopulateDesignTree();
                });
            }
            else
            {
                // A plane without components has no known grid or spheres, so only its quad visual
                // is detached, and no undo step is pushed.
                if (_planeVisualRoot != null && _planeVisualRoot.Children.Contains(target))
                    _planeVisualRoot.Children.Remove(target);

                _planeMeshes.Remove(target);
                if (_selectedPlaneMesh == target)
                    _selectedPlaneMesh = null;
                RegistrarAcao("Plano", "Plano removido");
                PopulateDesignTree();
            }
        }

        private void MenuLimparPlanos_Click(object sender, RoutedEventArgs e)
        {
            LimparPlano();
            RegistrarAcao("Plano", "Planos removidos");
            PopulateDesignTree();
        }

        // ==============================================================================
        // SENSORES
        // ==============================================================================

        private void MenuNovoSensor_Click(object sender, RoutedEventArgs e)
        {
            // A sensor needs a selected plane. Other modes are switched off before the sensor flag
            // is set, so only one interaction mode stays active.
            if (_selectedPlaneMesh == null)
            {
                MessageBox.Show("Selecione um plano no TreeView antes de criar um sensor.");
                return;
            }
            DesativarTodosModosAtivos();
            _isNewSensorMode = true;
            RegistrarAcao("Sensor", "Novo sensor iniciado");
        }

        private void MenuLimparSensores_Click(object sender, RoutedEventArgs e)
        {
            LimparTodosSensores();
            PopulateDesignTree();
        }

        private void MenuLimparSensorSelecionado_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no sensor is selected.
            if (_selectedSensor == null) return;
            RemoverSensor(_selectedSensor);
            PopulateDesignTree();
        }

        private void MenuMedirDistancias_Click(object sender, RoutedEventArgs e)
        {
            // Earlier measurements and any collected points are cleared, so the new measurement
            // starts with an empty point buffer.
            DesativarTodosModosAtivos();
            LimparMedicoes();
            _isMeasureMode = true;
            _measurePoints.Clear();
            RegistrarAcao("Medicao", "Modo de medicao ativado");
        }

        private void MenuLimparMedicoes_Click(object sender, RoutedEventArgs e)
        {
            // The measurement form is closed as well as the measurements removed.
            LimparMedicoes();
            FecharFormularioMedicao();
            RegistrarAcao("Medicao", "Medicoes removidas");
        }

        // ==============================================================================
        // PLANO PERPENDICULAR (L) A LINHA - MENU
        // ==============================================================================

        private void MenuPlanoPerpendicularLinha_Click(object sender, RoutedEventArgs e)
        {
            // A line that is already selected creates the plane at once, without entering the
            // selection mode.
            if (_hasSelectedLine && _selectedLineGeo != null && _selectedLineSketch != null)
            {
                ProcessarPlanoPerpendicularComLinha(_selectedLineGeo, _selectedLineSketch);
                return;
            }

            // The mode is entered only if at least one visible line exists in a visible sketch.
            // Otherwise the user is told to draw one.
            if (!ExistemLinhasEmEsbocos())
            {
                MessageBox.Show("Nao existem linhas de esboco para criar plano perpendicular.\nCrie uma linha em um esboco primeiro.");
                return;
            }

            DesativarTodosModosAtivos();
            _isPlanoPerpendicularLinhaMode = true;
            RegistrarAcao("Plano", "Modo Plano Perpendicular L ativado — selecione uma linha de esboco");
        }

        /// <summary>
        /// Verifica se existem linhas visiveis em algum esboco visivel.
        /// </summary>
        private bool ExistemLinhasEmEsbocos()
        {
            // Hidden sketches are skipped entirely, including their visible lines. Only geometries
            // whose Type is exactly "Linha" count.
            for (int si = 0; si < _sketches.Count; si++)
            {
                var sk = _sketches[si];
                if (!sk.IsVisible) continue;

                for (int gi = 0; gi < sk.Geometries.Count; gi++)
                {
                    var geo = sk.Geometries[gi];
                    if (geo.Type == "Linha" && geo.IsVisible)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chamado quando uma linha é selecionada (viewport ou TreeView) enquanto o modo está ativo.
        /// </summary>
        private void TentarProcessarLinhaParaPlanoPerpendicularL()
        {
            // Does nothing unless the perpendicular-plane mode is active.
            if (!_isPlanoPerpendicularLinhaMode) return;

            // A selected line takes priority over a highlighted one. The mode flag is cleared
            // before processing, so the mode ends even if the point dialog is later cancelled.
            if (_hasSelectedLine && _selectedLineGeo != null && _selectedLineSketch != null)
            {
                _isPlanoPerpendicularLinhaMode = false;
                ProcessarPlanoPerpendicularComLinha(_selectedLineGeo, _selectedLineSketch);
                return;
            }

            if (_hasHighlightedLine && _highlightedLineGeo != null && _highlightedLineSketch != null)
            {
                _isPlanoPerpendicularLinhaMode = false;
                ProcessarPlanoPerpendicularComLinha(_highlightedLineGeo, _highlightedLineSketch);
                return;
            }
        }

        /// <summary>
        /// Processa a criação de plano perpendicular à linha selecionada.
        /// </summary>
        private void ProcessarPlanoPerpendicularComLinha(SketchGeometryEntry lineGeo, SketchEntry lineSketch)
        {
            // The type is checked again here because this method is reached from both the menu
            // path and the selection path.
            if (lineGeo == null || lineGeo.Type != "Linha")
                return;

            if (!ValidarLinhaParaPlanoPerpendicularL(lineGeo))
                return;

            // Null means the user cancelled the point dialog; nothing has been changed at that
            // point.
            string pointType = SolicitarPontoDeReferenciaLinha();
            if (pointType == null)
                return;

            Point3D pontoRef = CalcularPontoReferenciaLinha(lineGeo, pointType);

            CriarPlanoPerpendicularALinha(lineGeo, lineSketch, pontoRef);
        }

        /// <summary>
        /// Valida se a linha tem comprimento suficiente para criar um plano.
        /// </summary>
        private bool ValidarLinhaParaPlanoPerpendicularL(SketchGeometryEntry lineGeo)
        {
            // A line shorter than 1e-9 is rejected, because its direction becomes the plane normal
            // and cannot be normalized.
            double lineLength = (lineGeo.EdgeP2 - lineGeo.EdgeP1).Length;
            if (lineLength < 1e-9)
            {
                MessageBox.Show("A linha selecionada tem comprimento insuficiente para criar um plano perpendicular.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Abre janela para seleção do ponto de referência (P1/Mid/P2).
        /// </summary>
        /// <returns>O tipo do ponto selecionado ("P1", "P2", "Mid") ou null se cancelou.</returns>
        private string SolicitarPontoDeReferenciaLinha()
        {
            SelectLinePointWindow selPt = new SelectLinePointWindow();
            selPt.Owner = this;
            bool? r = selPt.ShowDialog();

            if (r == true && selPt.Confirmed)
                return selPt.SelectedPointType;

            return null;
        }

        /// <summary>
        /// Calcula o ponto de referência da linha com base no tipo selecionado.
        /// </summary>
        private Point3D CalcularPontoReferenciaLinha(SketchGeometryEntry lineGeo, string tipo)
        {
            // Any value other than "P2" or "Mid" yields P1, so an unexpected string falls back to
            // the first endpoint.
            if (tipo == "P2")
                return lineGeo.EdgeP2;
            else if (tipo == "Mid")
                return new Point3D(
                    (lineGeo.EdgeP1.X + lineGeo.EdgeP2.X) / 2.0,
                    (lineGeo.EdgeP1.Y + lineGeo.EdgeP2.Y) / 2.0,
                    (lineGeo.EdgeP1.Z + lineGeo.EdgeP2.Z) / 2.0);
            else
                return lineGeo.EdgeP1;
        }

        /// <summary>
        /// Cria um plano perpendicular à linha.
        /// </summary>
        private void CriarPlanoPerpendicularALinha(SketchGeometryEntry lineGeo, SketchEntry lineSketch, Point3D pontoRef)
        {
            // The line direction becomes the plane normal, so the plane cuts across the line at
            // pontoRef.
            Vector3D normalLinha = lineGeo.EdgeP2 - lineGeo.EdgeP1;
            normalLinha.Normalize();

            CalcularVetoresUVPerpendiculares(normalLinha, out Vector3D u, out Vector3D v);

            // The value is used as each of the four half extents, so the plane side is twice it. A
            // 40-unit line gives 30, which makes a 60-unit plane unless a minimum applies.
            double tamanhoPlano = CalcularTamanhoPlanoPerpendicularL(lineGeo);

            DefinirCamposPlanoECriar(pontoRef, normalLinha, u, v, tamanhoPlano);

            RegistrarCriacaoPlanoPerpendicularL(lineGeo);
        }

        /// <summary>
        /// Calcula vetores U e V perpendiculares à normal da linha.
        /// </summary>
        private void CalcularVetoresUVPerpendiculares(Vector3D normal, out Vector3D u, out Vector3D v)
        {
            // When the normal is within about 25 degrees of the Y axis (|dot| > 0.9), the hint
            // switches to X, so the cross product stays far from zero. Example: normal (0,1,0)
            // gives u = (0,0,-1) and v = (-1,0,0).
            Vector3D upHint = new Vector3D(0, 1, 0);
            if (Math.Abs(Vector3D.DotProduct(normal, upHint)) > 0.9)
                upHint = new Vector3D(1, 0, 0);

            u = Vector3D.CrossProduct(normal, upHint);
            u.Normalize();

            // v is built from two perpendicular unit vectors, so it is already close to unit
            // length; the Normalize call only removes rounding drift.
            v = Vector3D.CrossProduct(normal, u);
            v.Normalize();
        }

        /// <summary>
        /// Calcula o tamanho do plano perpendicular com base na linha e no modelo.
        /// </summary>
        private double CalcularTamanhoPlanoPerpendicularL(SketchGeometryEntry lineGeo)
        {
            // Start at 75% of the line length, raise to a quarter of the largest model dimension,
            // then floor at 10. Example: a 20-unit line gives 15; with a model 200 units long the
            // minimum is 50, so 50 is returned.
            double lineLength = (lineGeo.EdgeP2 - lineGeo.EdgeP1).Length;
            double tamanhoPlano = lineLength * 0.75;

            Rect3D bounds = _modelGroup.Bounds;
            double modelMaxDim = Math.Max(Math.Max(bounds.SizeX, bounds.SizeY), bounds.SizeZ);
            // The model-based minimum is skipped when the bounds give no positive size.
            if (modelMaxDim > 1e-6)
            {
                double minPlSize = modelMaxDim * 0.25;
                if (tamanhoPlano < minPlSize)
                    tamanhoPlano = minPlSize;
            }

            if (tamanhoPlano < 10.0)
                tamanhoPlano = 10.0;

            return tamanhoPlano;
        }

        /// <summary>
        /// Define campos do plano e cria o quad visual.
        /// </summary>
        private void DefinirCamposPlanoECriar(Point3D origem, Vector3D normal, Vector3D u, Vector3D v, double halfSize)
        {
            // CriarPlanoQuad reads these shared fields, so they must be set before the call. All
            // four halves are positive here, so automatic sizing in CriarPlanoQuad is not
            // triggered.
            _planeOrigin = origem;
            _planeNormal = normal;
            _planeU = u;
            _planeV = v;
            _planeHalfUPos = halfSize;
            _planeHalfUNeg = halfSize;
            _planeHalfVPos = halfSize;
            _planeHalfVNeg = halfSize;
            _planeDefined = true;

            EnsurePlaneVisualRoot();
            CriarPlanoQuad();
        }

        /// <summary>
        /// Registra a criação do plano perpendicular à linha na árvore e no undo.
        /// </summary>
        private void RegistrarCriacaoPlanoPerpendicularL(SketchGeometryEntry lineGeo)
        {
            string lineName = lineGeo.Name ?? "Linha";
            RegistrarAcao("Plano", $"Plano perpendicular criado a partir de {lineName}");
            PopulateDesignTree();

            // The new plane is taken as the last entry of _planeMeshes, which is where
            // CriarPlanoQuad appends it. Undo detaches that visual with its grid and spheres and
            // removes it from both collections.
            if (_planeMeshes.Count > 0)
            {
                ModelVisual3D novoPlano = _planeMeshes[_planeMeshes.Count - 1];
                PushUndo("Criar Plano Perpendicular L", () =>
                {
                    if (_planeComponents.TryGetValue(novoPlano, out var comps))
                    {
                        RemoverPlanoComponentesDoViewport(novoPlano, comps);
                        _planeComponents.Remove(novoPlano);
                    }
                    _planeMeshes.Remove(novoPlano);
                    if (_selectedPlaneMesh == novoPlano)
                        _selectedPlaneMesh = null;
                    PopulateDesignTree();
                });
            }
        }

        // ==============================================================================
        // CRIAÇÃO DE PLANOS
        // ==============================================================================

        private static System.Windows.Media.Media3D.Material CriarMaterialPlanoTranslucido()
        {
            // The material is a yellow brush at 0.15 opacity. Brush and material are frozen, and a
            // new instance is made for every call.
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 255, 0)
            );
            brush.Opacity = 0.15;
            brush.Freeze();

            System.Windows.Media.Media3D.DiffuseMaterial mat = new System.Windows.Media.Media3D.DiffuseMaterial(brush);
            mat.Freeze();
            return mat;
        }

        private void CriarPlanosDeSistema()
        {
            // Creation is skipped once three or more planes of any kind exist, so repeated calls
            // do not add duplicates.
            if (_planeMeshes.Count >= 3) return;

            double systemPlaneHalfSize = 1621.5;

            // The normal along Z gives the XY plane; the following calls use a Y normal for the XZ
            // plane and an X normal for the YZ plane.
            CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(0, 0, 1),
                              new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), systemPlaneHalfSize);

            CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(0, 1, 0),
                              new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), systemPlaneHalfSize);

            CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(1, 0, 0),
                              new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), systemPlaneHalfSize);

            // Each CriarPlanoSistema call sets _planeDefined to true; it is reset to false here
            // after all three are built.
            _planeDefined = false;
        }

        private void CriarPlanoSistema(Point3D origin, Vector3D normal, Vector3D u, Vector3D v, double halfSize)
        {
            _planeOrigin = origin;
            _planeNormal = normal;
            _planeU = u;
            _planeV = v;
            _planeHalfUPos = halfSize;
            _planeHalfUNeg = halfSize;
            _planeHalfVPos = halfSize;
            _planeHalfVNeg = halfSize;
            _planeDefined = true;

            // The plane is built like any other and then detached from the viewport at once. It
            // stays in _planeMeshes and _planeComponents with IsSystemPlane set.
            CriarPlanoQuad();

            if (_planeMeshes.Count > 0)
            {
                ModelVisual3D newPlane = _planeMeshes[_planeMeshes.Count - 1];
                if (_planeComponents.TryGetValue(newPlane, out var comps))
                {
                    comps.IsSystemPlane = true;
                    RemoverPlanoComponentesDoViewport(newPlane, comps);
                }
            }
        }

        private void DefinirPlano()
        {
            // Requires at least three entries in _planePoints; only the first three are used.
            Point3D A = _planePoints[0];
            Point3D B = _planePoints[1];
            Point3D C = _planePoints[2];

            // The origin is the centroid. Example: A(0,0,0), B(3,0,0) and C(0,3,0) give origin
            // (1,1,0), and AB×AC = (0,0,9) normalizes to (0,0,1). Collinear points produce a zero
            // cross product.
            _planeOrigin = new Point3D(
                (A.X + B.X + C.X) / 3.0,
                (A.Y + B.Y + C.Y) / 3.0,
                (A.Z + B.Z + C.Z) / 3.0
            );

            Vector3D AB = B - A;
            Vector3D AC = C - A;
            _planeNormal = Vector3D.CrossProduct(AB, AC);
            _planeNormal.Normalize();

            // Same axis-hint rule as CalcularVetoresUVPerpendiculares, so U and V are built the
            // same way for both kinds of plane.
            Vector3D upHint = new Vector3D(0, 1, 0);

            if (Math.Abs(Vector3D.DotProduct(_planeNormal, upHint)) > 0.9)
                upHint = new Vector3D(1, 0, 0);

            _planeU = Vector3D.CrossProduct(_planeNormal, upHint);
            _planeU.Normalize();

            _planeV = Vector3D.CrossProduct(_planeNormal, _planeU);
            _planeV.Normalize();

            _planeDefined = true;
            _isNewPlaneMode = false;

            // The halves are zeroed on purpose, so CriarPlanoQuad sizes the plane from the picked
            // points.
            _planeHalfUPos = 0.0;
            _planeHalfUNeg = 0.0;
            _planeHalfVPos = 0.0;
            _planeHalfVNeg = 0.0;

            // The picking cones are removed before the quad is built.
            RemoverConesPlano();
            CriarPlanoQuad();

            RegistrarAcao("Plano", "Plano definido na superficie");
            PopulateDesignTree();

            if (_planeMeshes.Count > 0)
            {
                ModelVisual3D novoPlano = _planeMeshes[_planeMeshes.Count - 1];
                // The undo step removes exactly the visual appended by CriarPlanoQuad, together
                // with its components and any selection of it.
                PushUndo("Criar Plano", () =>
                {
                    if (_planeComponents.TryGetValue(novoPlano, out var comps))
                    {
                        RemoverPlanoComponentesDoViewport(novoPlano, comps);
                        _planeComponents.Remove(novoPlano);
                    }
                    _planeMeshes.Remove(novoPlano);
                    if (_selectedPlaneMesh == novoPlano)
                        _selectedPlaneMesh = null;
                    PopulateDesignTree();
                });
            }
        }

        private void RemoverConesPlano()
        {
            if (_planeVisualRoot != null)
            {
                foreach (ModelVisual3D cone in _currentPlaneCones)
                {
                    if (_planeVisualRoot.Children.Contains(cone))
                        _planeVisualRoot.Children.Remove(cone);
                }
            }
            // The cone list is emptied even when no visual root exists.
            _currentPlaneCones.Clear();
        }

        private void CriarPlanoQuad()
        {
            // Any non-positive half resets all four halves to the automatic size.
            if (_planeHalfUPos <= 0.0 || _planeHalfUNeg <= 0.0 ||
                _planeHalfVPos <= 0.0 || _planeHalfVNeg <= 0.0)
            {
                CalcularTamanhoPlanoAutomatico();
            }

            // The corners are computed after UpdateSymmetricHalves, so they use whatever halves
            // that call leaves.
            UpdateSymmetricHalves();

            // Corners run around the quad in order: p0 (+U,+V), p1 (-U,+V), p2 (-U,-V), p3
            // (+U,-V). With origin 0, U = X, V = Y and all halves 5, they are (5,5), (-5,5),
            // (-5,-5) and (5,-5).
            Point3D p0 = _planeOrigin + _planeU * _planeHalfUPos + _planeV * _planeHalfVPos;
            Point3D p1 = _planeOrigin - _planeU * _planeHalfUNeg + _planeV * _planeHalfVPos;
            Point3D p2 = _planeOrigin - _planeU * _planeHalfUNeg - _planeV * _planeHalfVNeg;
            Point3D p3 = _planeOrigin + _planeU * _planeHalfUPos - _planeV * _planeHalfVNeg;

            MeshBuilder meshBuilder = new MeshBuilder();
            meshBuilder.AddQuad(p0, p1, p2, p3);
            MeshGeometry3D mesh = meshBuilder.ToMesh();

            GeometryModel3D geoModel = new GeometryModel3D();
            geoModel.Geometry = mesh;
            geoModel.Material = CriarMaterialPlanoTranslucido();
            // Using the same material on the back face keeps the plane visible from both sides.
            geoModel.BackMaterial = geoModel.Material;

            ModelVisual3D planeVisual = new ModelVisual3D();
            planeVisual.Content = geoModel;

            EnsurePlaneVisualRoot();

            // These field collections hold only the handles of the plane being built, and they are
            // cleared on each build. The per-plane copies go into PlaneComponents.
            _planeCornerSpheres.Clear();
            _planeEdgeSpheres.Clear();
            _edgeOrientation.Clear();

            // The grid is added to the root before the spheres and the quad, so the quad visual is
            // the last child added.
            LinesVisual3D gridLines = CriarGridPlano(_planeOrigin, _planeU, _planeV,
                _planeHalfUPos, _planeHalfUNeg, _planeHalfVPos, _planeHalfVNeg);
            _planeVisualRoot.Children.Add(gridLines);
            _planeGrid = gridLines;

            double sphereRadius = CalcSphereRadius();

            Material cornerMaterial =
                HelixToolkit.Wpf.MaterialHelper.CreateMaterial(
                    WColor.FromRgb(255, 200, 0)
                );

            System.Collections.Generic.List<SphereVisual3D> cornerSpheresList =
                new System.Collections.Generic.List<SphereVisual3D>();

            Point3D[] corners = { p0, p1, p2, p3 };

            foreach (Point3D corner in corners)
            {
                SphereVisual3D sphere =
                    CriarEsferaPlano(
                        corner,
                        sphereRadius,
                        cornerMaterial
                    );

                _planeVisualRoot.Children.Add(sphere);

                cornerSpheresList.Add(sphere);

                _planeCornerSpheres.Add(sphere);
            }

            Material edgeMaterial =
                HelixToolkit.Wpf.MaterialHelper.CreateMaterial(
                    WColor.FromRgb(255, 200, 0)
                );

            // The midpoints come back in a fixed order: p0–p1 (+V side) "V", p0–p3 (+U side) "U",
            // p2–p3 (−V side) "V", p1–p2 (−U side) "U".
            Tuple<Point3D, string>[] midpoints =
                CalcularPontosMedianosArestas(
                    p0,
                    p1,
                    p2,
                    p3
                );

            System.Collections.Generic.List<SphereVisual3D> edgeSpheresList =
                new System.Collections.Generic.List<SphereVisual3D>();

            foreach (var midpoint in midpoints)
            {
                SphereVisual3D sphere =
                    CriarEsferaPlano(
                        midpoint.Item1,
                        sphereRadius,
                        edgeMaterial
                    );

                _planeVisualRoot.Children.Add(sphere);

                edgeSpheresList.Add(sphere);

                _planeEdgeSpheres.Add(sphere);

                // Each edge sphere's label is also kept in _edgeOrientation for the current plane.
                _edgeOrientation[sphere] = midpoint.Item2;
            }

            // The quad is appended to _planeMeshes last. Callers rely on this when they read the
            // new plane from the end of the list.
            _planeVisualRoot.Children.Add(planeVisual);
            _planeMeshes.Add(planeVisual);

            var comps = new PlaneComponents
            {
                Grid = gridLines
            };
            comps.CornerSpheres.AddRange(cornerSpheresList);
            comps.EdgeSpheres.AddRange(edgeSpheresList);

            // The labels are written again by index. This depends on the four-entry order returned
            // by CalcularPontosMedianosArestas.
            comps.EdgeOrientation[edgeSpheresList[0]] = "V";
            comps.EdgeOrientation[edgeSpheresList[1]] = "U";
            comps.EdgeOrientation[edgeSpheresList[2]] = "V";
            comps.EdgeOrientation[edgeSpheresList[3]] = "U";

            // The snapshot is taken before the second UpdateSymmetricHalves call, so the stored
            // halves match the values used for the corners.
            comps.Origin = _planeOrigin;
            comps.Normal = _planeNormal;
            comps.U = _planeU;
            comps.V = _planeV;
            comps.HalfUPos = _planeHalfUPos;
            comps.HalfUNeg = _planeHalfUNeg;
            comps.HalfVPos = _planeHalfVPos;
            comps.HalfVNeg = _planeHalfVNeg;

            _planeComponents[planeVisual] = comps;

            UpdateSymmetricHalves();
        }

        private void CalcularTamanhoPlanoAutomatico()
        {
            double diagonal = 0.0;

            // The largest pairwise distance between picked points is used. Example: (0,0,0),
            // (3,0,0) and (0,4,0) give distances 3, 4 and 5, so 5 is chosen and each half becomes
            // 2.5.
            if (_planePoints != null && _planePoints.Count > 1)
            {
                for (int i = 0; i < _planePoints.Count; i++)
                {
                    for (int j = i + 1; j < _planePoints.Count; j++)
                    {
                        double d = (_planePoints[i] - _planePoints[j]).Length;
                        if (d > diagonal)
                            diagonal = d;
                    }
                }
            }

            // With fewer than two points, or only coinciding points, the largest model bound
            // dimension is used instead.
            if (diagonal <= 0.0)
            {
                Rect3D bounds = _modelGroup.Bounds;
                diagonal = Math.Max(Math.Max(bounds.SizeX, bounds.SizeY), bounds.SizeZ);
            }

            double size = diagonal * 0.5;

            _planeHalfUPos = size;
            _planeHalfUNeg = size;
            _planeHalfVPos = size;
            _planeHalfVNeg = size;
        }

        private LinesVisual3D CriarGridPlano(Point3D origin, Vector3D u, Vector3D v,
                                             double halfUPos, double halfUNeg,
                                             double halfVPos, double halfVNeg)
        {
            LinesVisual3D gridLines = new LinesVisual3D();
            gridLines.Color = WColor.FromRgb(200, 200, 200);
            gridLines.Thickness = 1.0;

            // GRID_DIVISIONS + 1 lines are drawn in each direction. Each line is added as a pair
            // of consecutive points.
            int divisions = GRID_DIVISIONS;

            double uTotal = halfUNeg + halfUPos;
            double vTotal = halfVNeg + halfVPos;

            for (int i = 0; i <= divisions; i++)
            {
                // The lines step evenly from -halfUNeg to +halfUPos. Example: halfUNeg 10,
                // halfUPos 30 and 4 divisions give u = -10, 0, 10, 20, 30.
                double uVal = -halfUNeg + (uTotal * i / divisions);
                Point3D p1 = PlaneToWorld(uVal, -halfVNeg, origin, u, v);
                Point3D p2 = PlaneToWorld(uVal, halfVPos, origin, u, v);
                gridLines.Points.Add(p1);
                gridLines.Points.Add(p2);
            }

            for (int i = 0; i <= divisions; i++)
            {
                // The same stepping runs along V, from -halfVNeg to +halfVPos.
                double vVal = -halfVNeg + (vTotal * i / divisions);
                Point3D p1 = PlaneToWorld(-halfUNeg, vVal, origin, u, v);
                Point3D p2 = PlaneToWorld(halfUPos, vVal, origin, u, v);
                gridLines.Points.Add(p1);
                gridLines.Points.Add(p2);
            }

            return gridLines;
        }

        private SphereVisual3D CriarEsferaPlano(Point3D center, double radius, Material material)
        {
            SphereVisual3D sphere = new SphereVisual3D();
            sphere.Center = center;
            sphere.Radius = radius;
            sphere.Material = material;
            return sphere;
        }

        /// <summary>
        /// The parameters are named p1–p4 but receive the corners p0–p3 from CriarPlanoQuad.
        /// </summary>
        private Tuple<Point3D, string>[] CalcularPontosMedianosArestas(Point3D p1, Point3D p2, Point3D p3, Point3D p4)
        {
            Point3D mid1 = MidPoint(p1, p2);
            Point3D mid2 = MidPoint(p1, p4);
            Point3D mid3 = MidPoint(p3, p4);
            Point3D mid4 = MidPoint(p2, p3);

            return new[]
            {
                Tuple.Create(mid1, "V"),
                Tuple.Create(mid2, "U"),
                Tuple.Create(mid3, "V"),
                Tuple.Create(mid4, "U")
            };
        }

        private Point3D MidPoint(Point3D a, Point3D b)
        {
            return new Point3D((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, (a.Z + b.Z) / 2.0);
        }

        private void RemoverPlanoComponentesDoViewport(ModelVisual3D planeMesh, PlaneComponents comps)
        {
            // Without a visual root, nothing is detached.
            if (_planeVisualRoot == null) return;

            if (_planeVisualRoot.Children.Contains(planeMesh))
                _planeVisualRoot.Children.Remove(planeMesh);

            // The quad is detached even when comps is null; the grid and spheres are handled only
            // when components are given.
            if (comps == null) return;

            if (comps.Grid != null && _planeVisualRoot.Children.Contains(comps.Grid))
                _planeVisualRoot.Children.Remove(comps.Grid);

            // Each child is removed only if present, so calling this again for an already detached
            // plane does nothing more.
            foreach (SphereVisual3D sphere in comps.CornerSpheres)
            {
                if (_planeVisualRoot.Children.Contains(sphere))
                    _planeVisualRoot.Children.Remove(sphere);
            }
            foreach (SphereVisual3D sphere in comps.EdgeSpheres)
            {
                if (_planeVisualRoot.Children.Contains(sphere))
                    _planeVisualRoot.Children.Remove(sphere);
            }
        }
    }
}
