/*
 * Handles three interactive features of the main window: dragging a dimension label, offsetting a
 * sketch line, and building circular patterns of STL models. A label drag runs in three steps. The
 * start stores the label, its geometry, sketch and leader line, and saves the viewport's zoom, pan
 * and rotation flags; each move shifts the label by the cursor's travel on the sketch plane and
 * redraws the leader line; the finish restores the flags. Offset mode is armed from the menu after
 * checks. Mouse moves then draw a dashed preview on the chosen side, and a click asks for the
 * distance, registers an undo and adds the shifted line. Circular patterns reload each chosen STL
 * from its file, rotate it about a reference circle's center, and record the clones per instance
 * so they can later be hidden, shown or removed together.
 */
namespace _ELLENO
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Starts a label drag and must be paired with FinalizarDragEtiquetaMI, which restores the
        /// navigation flags saved here. hitOnPlane is the cursor's point on the sketch plane at
        /// press time. Later moves are measured from it, so the label keeps its offset from the
        /// cursor instead of jumping under it.
        /// </summary>
        private void IniciarDragEtiquetaMI(HelixToolkit.Wpf.BillboardTextVisual3D annotation, MainWindow.SketchGeometryEntry geo, MainWindow.SketchEntry sketch, HelixToolkit.Wpf.LinesVisual3D leaderLine, System.Windows.Media.Media3D.Point3D hitOnPlane)
        {
            _isDraggingSmartAnnotation = true;
            _draggedAnnotation = annotation;
            _draggedAnnotationGeo = geo;
            _draggedAnnotationSketch = sketch;
            _draggedAnnotationLeaderLine = leaderLine;
            _annotationDragStartHit = hitOnPlane;
            _annotationDragOrigPos = annotation.Position;
            
            // Zoom, pan and rotation are saved before being switched off so the drag does not also
            // move the camera; the saved values, not plain true, are put back when the drag ends.
            _annotationDragPrevIsZoomEnabled = viewport.IsZoomEnabled;
            _annotationDragPrevIsPanEnabled = viewport.IsPanEnabled;
            _annotationDragPrevIsRotationEnabled = viewport.IsRotationEnabled;
            viewport.IsZoomEnabled = false;
            viewport.IsPanEnabled = false;
            viewport.IsRotationEnabled = false;
            // Capturing the mouse keeps move and up events coming to the viewport even if the
            // cursor leaves it during the drag.
            viewport.CaptureMouse();
        }

        /// <summary>
        /// Runs on each mouse move. It does nothing unless a drag is active with both a label and a
        /// sketch, or when the cursor cannot be projected onto the sketch plane.
        /// </summary>
        private void ProcessarDragEtiquetaMIMove(System.Windows.Point pos)
        {
            if (!_isDraggingSmartAnnotation || _draggedAnnotation == null) return;
            if (_draggedAnnotationSketch == null) return;

            System.Windows.Media.Media3D.Point3D? hitOnPlane = ProjetarCursorNoPlanoDoEsbocoMI(pos, _draggedAnnotationSketch);
            if (hitOnPlane == null) return;

            // The new position is the original position plus the cursor travel since the press.
            // Example: press hit (10,0,0), label at (12,3,0) and cursor now at (15,2,0) give delta
            // (5,2,0), so the label moves to (17,5,0).
            System.Windows.Media.Media3D.Vector3D delta = hitOnPlane.Value - _annotationDragStartHit;
            System.Windows.Media.Media3D.Point3D novaPos = new System.Windows.Media.Media3D.Point3D(
                _annotationDragOrigPos.X + delta.X,
                _annotationDragOrigPos.Y + delta.Y,
                _annotationDragOrigPos.Z + delta.Z);
            _draggedAnnotation.Position = novaPos;

            // The stored-position map is kept in step with the drag, so it holds the moved
            // position rather than the one before the drag.
            _smartDimAnnotationOriginalPos[_draggedAnnotation] = novaPos;

            AtualizarLeaderLineDuranteDrag(novaPos);
        }

        /// <summary>
        /// Rebuilds the two-point leader line from an anchor on the geometry to the label. Geometry
        /// of type "Linha" uses the nearest point from CalcularPontoProximoNaLinhaParaLeaderLine;
        /// every other type is treated as a circle through Center and Radius.
        /// </summary>
        private void AtualizarLeaderLineDuranteDrag(System.Windows.Media.Media3D.Point3D novaPosicaoEtiqueta)
        {
            if (_draggedAnnotationLeaderLine == null) return;
            if (_draggedAnnotationGeo == null) return;

            System.Windows.Media.Media3D.Point3D pontoProximo;
            
            if (_draggedAnnotationGeo.Type == "Linha")
            {
                pontoProximo = CalcularPontoProximoNaLinhaParaLeaderLine(_draggedAnnotationGeo, novaPosicaoEtiqueta);
            }
            else
            {
                System.Windows.Media.Media3D.Point3D geoCentro = _draggedAnnotationGeo.Center;
                double raio = _draggedAnnotationGeo.Radius;

                // The center-to-label direction is flattened into the sketch plane when its normal
                // is known, so a label lifted off the plane still gives an in-plane anchor. A
                // label sitting on the center would give a zero vector that cannot be normalized,
                // so +Y is used in that case.
                System.Windows.Media.Media3D.Vector3D direcao = novaPosicaoEtiqueta - geoCentro;
                System.Windows.Media.Media3D.Vector3D? planeNormal = ObterNormalDoPlanoDoEsboco(_draggedAnnotationSketch);
                if (planeNormal != null) direcao = ProjetarDirecaoNoPlano(direcao, planeNormal.Value);
                if (direcao.Length < 1e-12) direcao = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                
                System.Windows.Media.Media3D.Vector3D dirNorm = direcao;
                dirNorm.Normalize();

                // The anchor sits just outside the circle, at 1.008 times the radius along that
                // direction; for radius 10 it lies 10.08 from the center.
                double extremoDist = raio * 1.008;
                pontoProximo = geoCentro + dirNorm * extremoDist;
            }

            // Clearing before adding keeps the line at exactly two points, one segment.
            _draggedAnnotationLeaderLine.Points.Clear();
            _draggedAnnotationLeaderLine.Points.Add(pontoProximo);
            _draggedAnnotationLeaderLine.Points.Add(novaPosicaoEtiqueta);
        }

        private void FinalizarDragEtiquetaMI()
        {
            // The guard makes a second call do nothing, so the saved navigation flags are restored
            // only once per drag.
            if (!_isDraggingSmartAnnotation) return;
            _isDraggingSmartAnnotation = false;
            viewport.IsZoomEnabled = _annotationDragPrevIsZoomEnabled;
            viewport.IsPanEnabled = _annotationDragPrevIsPanEnabled;
            viewport.IsRotationEnabled = _annotationDragPrevIsRotationEnabled;
            // Any exception from releasing capture is swallowed so the rest of the clean-up still
            // runs.
            try { viewport.ReleaseMouseCapture(); } catch { }
            // Logged before the fields are cleared, because the message reads the label's
            // position.
            RegistrarAcao("Medicao", $"Etiqueta de dimensao movida para {_draggedAnnotation?.Position}");
            _draggedAnnotation = null;
            _draggedAnnotationGeo = null;
            _draggedAnnotationSketch = null;
            _draggedAnnotationLeaderLine = null;
        }

        private void MenuOffsetLinha_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IniciarModoOffsetLinha();
        }

        /// <summary>
        /// Entry point of offset mode: nothing changes unless every precondition holds.
        /// </summary>
        private void IniciarModoOffsetLinha()
        {
            if (!ValidarPreCondicoesOffset()) return;
            ConfigurarEstadoOffset();
        }

        /// <summary>
        /// Checks run in this order: an active sketch exists, its linked plane is registered in
        /// _planeComponents, a sketch line is selected, and that line is longer than 1e-9. The
        /// first failure shows a message and returns false.
        /// </summary>
        private bool ValidarPreCondicoesOffset()
        {
            if (_activeSketch == null)
            {
                System.Windows.MessageBox.Show("Crie ou selecione um esboco antes de usar o Offset.");
                return false;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                System.Windows.MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return false;
            }

            if (!_hasSelectedLine || _selectedLineGeo == null || _selectedLineSketch == null)
            {
                System.Windows.MessageBox.Show("Selecione uma linha de esboco antes de usar o Offset.");
                return false;
            }

            if ((_selectedLineGeo.EdgeP2 - _selectedLineGeo.EdgeP1).Length < 1e-09)
            {
                System.Windows.MessageBox.Show("A linha selecionada tem comprimento insuficiente para offset.");
                return false;
            }

            return true;
        }

        private void ConfigurarEstadoOffset()
        {
            // Other modes are switched off first so only offset reacts to the mouse.
            DesativarTodosModosAtivos();
            _offsetSourceLine = _selectedLineGeo;
            _offsetSourceSketch = _selectedLineSketch;
            // Endpoints are stored as Point3D values (a struct), so the preview and the result use
            // the line as it was when the mode started.
            _offsetSourceP1 = _selectedLineGeo.EdgeP1;
            _offsetSourceP2 = _selectedLineGeo.EdgeP2;
            _offsetDistance = 0.0;
            _offsetSide = 1;
            // The normal must be ready before the mode flag is set, because preview and
            // confirmation both multiply by it.
            CalcularNormalOffsetNoPlano();
            _isOffsetLineMode = true;
            RegistrarAcao("Offset", $"Modo Offset ativado para {_offsetSourceLine.Name} — mova o cursor para definir lado e distancia");
        }

        /// <summary>
        /// Computes the unit direction inside the sketch plane that is perpendicular to the source
        /// line, as cross(lineDirection, planeNormal). Example: a line along (1,0,0) on a plane
        /// with normal (0,0,1) gives (0,-1,0). It falls back to (0,1,0) when the plane is not
        /// registered, the line has no length, or the line is parallel to the normal.
        /// </summary>
        private void CalcularNormalOffsetNoPlano()
        {
            if (_activeSketch.LinkedPlane == null ||
                !_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var comps))
            {
                _offsetNormalNoPlano = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                return;
            }

            System.Windows.Media.Media3D.Vector3D direcaoLinha = _offsetSourceP2 - _offsetSourceP1;
            if (direcaoLinha.Length < 1e-12)
            {
                _offsetNormalNoPlano = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                return;
            }
            direcaoLinha.Normalize();

            System.Windows.Media.Media3D.Vector3D normalPlano = comps.Normal;
            normalPlano.Normalize();

            System.Windows.Media.Media3D.Vector3D candidato = System.Windows.Media.Media3D.Vector3D.CrossProduct(direcaoLinha, normalPlano);

            if (candidato.Length < 1e-12)
            {
                _offsetNormalNoPlano = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                return;
            }
            candidato.Normalize();
            _offsetNormalNoPlano = candidato;
        }

        /// <summary>
        /// Called on mouse move while offset mode is on. Missing state, a missed plane, or a zero
        /// distance removes the preview rather than leaving a stale one on screen.
        /// </summary>
        private void AtualizarOffsetPreview(System.Windows.Point pos)
        {
            if (!_isOffsetLineMode || _offsetSourceLine == null)
            {
                LimparOffsetPreview();
                return;
            }

            if (_activeSketch == null || _activeSketch.LinkedPlane == null)
            {
                LimparOffsetPreview();
                return;
            }

            if (!_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var comps))
            {
                LimparOffsetPreview();
                return;
            }

            System.Windows.Media.Media3D.Point3D? hit = ProjetarCursorNoPlanoOffset(pos, comps);
            if (hit == null)
            {
                LimparOffsetPreview();
                return;
            }

            CalcularDistanciaELadoOffset(hit.Value);

            // A zero distance means the cursor lies on the infinite line through the source line
            // (its projection on the normal is 0), where no side can be shown.
            if (System.Math.Abs(_offsetDistance) < 1e-09)
            {
                LimparOffsetPreview();
                return;
            }

            DesenharOffsetPreview();
        }

        /// <summary>
        /// Builds a ray from the screen point and intersects it with the plane through comps.Origin
        /// with normal comps.Normal. Returns null when no ray can be built or IntersectRay finds no
        /// point.
        /// </summary>
        private System.Windows.Media.Media3D.Point3D? ProjetarCursorNoPlanoOffset(System.Windows.Point pos, PlaneComponents comps)
        {
            Ray3D? ray = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (ray == null) return null;

            Ray3D r = ray.Value;
            Plane3D plane = new Plane3D(comps.Origin, comps.Normal);
            return plane.IntersectRay(r);
        }

        /// <summary>
        /// Side and distance come from the signed projection of the midpoint-to-cursor vector onto
        /// the offset normal: a non-negative value gives side 1, a negative one gives -1, and the
        /// absolute value is the distance. Example: normal (0,-1,0), midpoint at the origin and
        /// cursor at (3,5,0) give -5, so side is -1 and distance is 5. Motion along the line is
        /// ignored; only the perpendicular gap counts.
        /// </summary>
        private void CalcularDistanciaELadoOffset(System.Windows.Media.Media3D.Point3D pontoNoPlano)
        {
            System.Windows.Media.Media3D.Point3D meioLinha = new System.Windows.Media.Media3D.Point3D(
                (_offsetSourceP1.X + _offsetSourceP2.X) / 2.0,
                (_offsetSourceP1.Y + _offsetSourceP2.Y) / 2.0,
                (_offsetSourceP1.Z + _offsetSourceP2.Z) / 2.0);

            System.Windows.Media.Media3D.Vector3D vetorMeioLinhaParaPonto = pontoNoPlano - meioLinha;
            double distanciaComSinal = System.Windows.Media.Media3D.Vector3D.DotProduct(vetorMeioLinhaParaPonto, _offsetNormalNoPlano);

            _offsetSide = distanciaComSinal >= 0 ? 1 : -1;
            _offsetDistance = System.Math.Abs(distanciaComSinal);
        }

        /// <summary>
        /// The previous preview is always removed first, so at most one preview visual is in the
        /// viewport.
        /// </summary>
        private void DesenharOffsetPreview()
        {
            LimparOffsetPreview();

            // Displacement is normal × distance × side. Continuing the example, (0,-1,0) × 5 ×
            // (-1) = (0,5,0), which moves the copy toward the cursor.
            System.Windows.Media.Media3D.Vector3D deslocamento = _offsetNormalNoPlano * _offsetDistance * _offsetSide;

            System.Windows.Media.Media3D.Point3D offsetP1 = new System.Windows.Media.Media3D.Point3D(
                _offsetSourceP1.X + deslocamento.X,
                _offsetSourceP1.Y + deslocamento.Y,
                _offsetSourceP1.Z + deslocamento.Z);

            System.Windows.Media.Media3D.Point3D offsetP2 = new System.Windows.Media.Media3D.Point3D(
                _offsetSourceP2.X + deslocamento.X,
                _offsetSourceP2.Y + deslocamento.Y,
                _offsetSourceP2.Z + deslocamento.Z);

            _offsetPreviewVisual = new HelixToolkit.Wpf.LinesVisual3D
            {
                Color = OffsetPreviewColor,
                Thickness = 1.5
            };

            CriarSegmentosTracejadosOffset(offsetP1, offsetP2);

            viewport.Children.Add(_offsetPreviewVisual);
        }

        /// <summary>
        /// Splits p1→p2 into 24 equal parts and adds every other part as its own pair of points,
        /// giving 12 dashes. For a length of 24 the dashes cover 0–1, 2–3, … 22–23, so the last
        /// part, 23–24, is a gap.
        /// </summary>
        private void CriarSegmentosTracejadosOffset(System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Point3D p2)
        {
            if (_offsetPreviewVisual == null) return;

            System.Windows.Media.Media3D.Vector3D dir = p2 - p1;
            int segments = 24;

            for (int i = 0; i < segments; i += 2)
            {
                double t1 = (double)i / segments;
                double t2 = (double)(i + 1) / segments;

                System.Windows.Media.Media3D.Point3D s1 = p1 + dir * t1;
                System.Windows.Media.Media3D.Point3D s2 = p1 + dir * t2;

                _offsetPreviewVisual.Points.Add(s1);
                _offsetPreviewVisual.Points.Add(s2);
            }
        }

        /// <summary>
        /// Does nothing when no preview exists; otherwise removes it from the viewport if present
        /// and drops the reference.
        /// </summary>
        private void LimparOffsetPreview()
        {
            if (_offsetPreviewVisual != null)
            {
                if (viewport.Children.Contains(_offsetPreviewVisual))
                {
                    viewport.Children.Remove(_offsetPreviewVisual);
                }
                _offsetPreviewVisual = null;
            }
        }

        /// <summary>
        /// Click handler in offset mode. The hit is projected onto the sketch plane again before
        /// measuring, so an off-plane hit still yields an in-plane distance. A missing sketch or
        /// unregistered plane ends the mode.
        /// </summary>
        private void ProcessarConfirmacaoOffset(System.Windows.Media.Media3D.Point3D hit)
        {
            if (!_isOffsetLineMode || _offsetSourceLine == null) return;
            if (_activeSketch == null || _activeSketch.LinkedPlane == null)
            {
                FinalizarModoOffset();
                return;
            }

            if (!_planeComponents.TryGetValue(_activeSketch.LinkedPlane, out var comps))
            {
                FinalizarModoOffset();
                return;
            }

            System.Windows.Media.Media3D.Point3D pontoNoPlano = ProjectToPlane(hit, comps.Origin, comps.Normal);

            CalcularDistanciaELadoOffset(pontoNoPlano);

            // A zero measurement becomes 1.0, which is only the default text offered in the prompt
            // below.
            if (System.Math.Abs(_offsetDistance) < 1e-09)
            {
                _offsetDistance = 1.0;
            }

            SolicitarDistanciaECriarOffset();
        }

        private void SolicitarDistanciaECriarOffset()
        {
            LimparOffsetPreview();

            // The measured distance, formatted with up to six decimals, is offered as the default
            // answer.
            string input = PedirTextoAoUsuario("Distancia do Offset", "Informe a distancia do offset:", _offsetDistance.ToString("0.######"));

            // A null reply ends offset mode without creating a line.
            if (input == null)
            {
                FinalizarModoOffset();
                return;
            }

            // Commas become dots and the text is parsed with the invariant culture, so "2,5" and
            // "2.5" both give 2.5. Unparsable, zero or negative input shows a message and ends the
            // mode. The side still comes from the last cursor measurement, not from the typed
            // value.
            if (!double.TryParse(input.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out double distancia) || distancia <= 0.0)
            {
                System.Windows.MessageBox.Show("Valor invalido. Informe um numero positivo.");
                FinalizarModoOffset();
                return;
            }

            _offsetDistance = distancia;
            CriarLinhaOffset();
        }

        /// <summary>
        /// Builds the shifted endpoints, checks their length, registers the undo, then adds the
        /// line. The undo has to be registered before CriarLinhaNoEsboco so that it records the
        /// geometry count without the new line.
        /// </summary>
        private void CriarLinhaOffset()
        {
            CalcularPontosOffset(out System.Windows.Media.Media3D.Point3D offsetP1, out System.Windows.Media.Media3D.Point3D offsetP2);

            // Both endpoints move by the same vector, so this length equals the source line's
            // length.
            double comprimentoOriginal = (offsetP2 - offsetP1).Length;

            if (comprimentoOriginal < 1e-09)
            {
                System.Windows.MessageBox.Show("A linha offset resultante tem comprimento insuficiente.");
                FinalizarModoOffset();
                return;
            }

            RegistrarUndoOffset();
            CriarLinhaNoEsboco(offsetP1, offsetP2);

            RegistrarAcao("Offset", $"Linha offset criada (Dist={_offsetDistance:0.######}, Comp={comprimentoOriginal:0.######}) no {_activeSketch.Name}");

            FinalizarModoOffset();
            PopulateDesignTree();
        }

        /// <summary>
        /// Uses the same displacement formula as the preview, now with the typed distance.
        /// </summary>
        private void CalcularPontosOffset(out System.Windows.Media.Media3D.Point3D offsetP1, out System.Windows.Media.Media3D.Point3D offsetP2)
        {
            System.Windows.Media.Media3D.Vector3D deslocamento = _offsetNormalNoPlano * _offsetDistance * _offsetSide;

            offsetP1 = new System.Windows.Media.Media3D.Point3D(
                _offsetSourceP1.X + deslocamento.X,
                _offsetSourceP1.Y + deslocamento.Y,
                _offsetSourceP1.Z + deslocamento.Z);

            offsetP2 = new System.Windows.Media.Media3D.Point3D(
                _offsetSourceP2.X + deslocamento.X,
                _offsetSourceP2.Y + deslocamento.Y,
                _offsetSourceP2.Z + deslocamento.Z);
        }

        /// <summary>
        /// The undo remembers the active sketch and its geometry count at this moment. When run, if
        /// that sketch now has more geometries, it removes the last one from the viewport and the
        /// list and refreshes the tree; if the count has not grown, it does nothing.
        /// </summary>
        private void RegistrarUndoOffset()
        {
            int geoCountAntes = _activeSketch.Geometries.Count;
            SketchEntry sketchRef = _activeSketch;

            PushUndo("Offset Linha", () =>
            {
                if (sketchRef.Geometries.Count > geoCountAntes)
                {
                    SketchGeometryEntry geo = sketchRef.Geometries[sketchRef.Geometries.Count - 1];
                    if (geo.Visual != null && viewport != null && viewport.Children.Contains(geo.Visual))
                    {
                        viewport.Children.Remove(geo.Visual);
                    }
                    sketchRef.Geometries.RemoveAt(sketchRef.Geometries.Count - 1);
                    PopulateDesignTree();
                }
            });
        }

        /// <summary>
        /// Clears the preview and the mode fields. The endpoints and normal keep their values until
        /// the next ConfigurarEstadoOffset overwrites them.
        /// </summary>
        private void FinalizarModoOffset()
        {
            LimparOffsetPreview();

            _isOffsetLineMode = false;
            _offsetSourceLine = null;
            _offsetSourceSketch = null;
            _offsetDistance = 0.0;
            _offsetSide = 1;
        }

        /// <summary>
        /// The circular pattern command needs at least one STL, a choice of source models (the
        /// current STL is preselected), a reference circle, and confirmed pattern settings.
        /// Cancelling either dialog or choosing nothing leaves the scene unchanged.
        /// </summary>
        private void MenuPadraoCircular_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_stlModels.Count == 0)
            {
                System.Windows.MessageBox.Show("Carregue pelo menos um modelo STL antes de criar um padrao circular.");
                return;
            }

            System.Collections.Generic.List<string> nomes = new System.Collections.Generic.List<string>();
            for (int i = 0; i < _stlModels.Count; i++)
            {
                // Unnamed models are listed by their file name without extension.
                nomes.Add(_stlModels[i].Name ?? System.IO.Path.GetFileNameWithoutExtension(_stlModels[i].FilePath));
            }

            System.Collections.Generic.List<int> initial = new System.Collections.Generic.List<int>();
            if (_selectedStlEntry != null)
            {
                // The selected STL is preselected only if it is still in _stlModels.
                int idx = _stlModels.IndexOf(_selectedStlEntry);
                if (idx >= 0) initial.Add(idx);
            }

            SelectStlsForLinkWindow selWin = new SelectStlsForLinkWindow(nomes, initial);
            selWin.Owner = this;
            selWin.Title = "Selecionar Entidades para Padrao Circular";

            if (selWin.ShowDialog() != true || !selWin.Confirmed) return;
            System.Collections.Generic.List<int> sourceIndices = selWin.SelectedIndices;
            if (sourceIndices.Count == 0)
            {
                System.Windows.MessageBox.Show("Selecione ao menos uma entidade.");
                return;
            }

            if (!ObterCircunferenciaDeReferencia(out System.Windows.Media.Media3D.Point3D circCenter, out double circRadius, out System.Windows.Media.Media3D.Vector3D circAxis))
            {
                System.Windows.MessageBox.Show("Nao foi possivel determinar a circunferencia de referencia.\nCrie uma circunferencia em um esboco ou defina um plano com circunferencia.");
                return;
            }

            // The dialog starts from the reference circle's radius. Its Raio, not circRadius, is
            // what the pattern records.
            CircularPatternWindow dlg = new CircularPatternWindow(circRadius);
            dlg.Owner = this;
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return;

            ExecutarPadraoCircular(sourceIndices, circCenter, dlg.Raio, circAxis, dlg.Quantidade, dlg.AnguloTotal, dlg.AnguloInicial, dlg.EspacamentoIgual, dlg.EixoIndex, dlg.InstanciasIgnoradas);
        }

        /// <summary>
        /// Finds a reference circle. It first takes the last circle with a positive radius in the
        /// active sketch, then searches the sketches from last to first, taking the last such
        /// circle in each sketch whose plane is registered. The axis is that sketch plane's normal.
        /// Returns false when none is found, leaving center at the origin, radius at 0, and axis at
        /// +Z or at the active plane's normal.
        /// </summary>
        private bool ObterCircunferenciaDeReferencia(out System.Windows.Media.Media3D.Point3D center, out double radius, out System.Windows.Media.Media3D.Vector3D axis)
        {
            center = new System.Windows.Media.Media3D.Point3D();
            radius = 0;
            axis = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);

            if (_activeSketch != null && _activeSketch.LinkedPlane != null && _planeComponents.TryGetValue(_activeSketch.LinkedPlane, out PlaneComponents comps))
            {
                axis = comps.Normal;

                for (int g = _activeSketch.Geometries.Count - 1; g >= 0; g--)
                {
                    SketchGeometryEntry geo = _activeSketch.Geometries[g];
                    if (geo.Type == "Circunferencia" && geo.Radius > 0)
                    {
                        center = geo.Center;
                        radius = geo.Radius;
                        return true;
                    }
                }
            }

            for (int s = _sketches.Count - 1; s >= 0; s--)
            {
                SketchEntry sketch = _sketches[s];
                if (sketch.LinkedPlane != null && _planeComponents.TryGetValue(sketch.LinkedPlane, out PlaneComponents pc))
                {
                    for (int g = sketch.Geometries.Count - 1; g >= 0; g--)
                    {
                        SketchGeometryEntry geo = sketch.Geometries[g];
                        if (geo.Type == "Circunferencia" && geo.Radius > 0)
                        {
                            center = geo.Center;
                            radius = geo.Radius;
                            axis = pc.Normal;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one CircularPatternEntry with one instance per count. For each instance that is
        /// not ignored, it clones every valid source STL, rotated by that instance's angle about
        /// the axis through center.
        /// </summary>
        private void ExecutarPadraoCircular(System.Collections.Generic.List<int> sourceStlIndices, System.Windows.Media.Media3D.Point3D center, double raio, System.Windows.Media.Media3D.Vector3D axisNormal, int quantidade, double anguloTotal, double anguloInicial, bool espacamentoIgual, int eixoIndex, System.Collections.Generic.List<int> instanciasIgnoradas)
        {
            // eixoIndex 1, 2 or 3 picks world X, Y or Z; any other value keeps the reference plane
            // normal. The axis is normalized, so the record and the rotations use a unit vector.
            System.Windows.Media.Media3D.Vector3D eixoRotacao = ResolverEixoRotacao(eixoIndex, axisNormal);
            eixoRotacao.Normalize();

            // Names are numbered from the current count, so with two patterns present the new one
            // is "Padrao Circular 3".
            int padraoIndex = _circularPatterns.Count + 1;
            // SourceStlIndices is a new list, so later edits to the caller's list do not change
            // the record.
            CircularPatternEntry padrao = new CircularPatternEntry
            {
                Name = $"Padrao Circular {padraoIndex}",
                Center = center,
                Radius = raio,
                Axis = eixoRotacao,
                AnguloTotal = anguloTotal,
                AnguloInicial = anguloInicial,
                Quantidade = quantidade,
                EspacamentoIgual = espacamentoIgual,
                SourceStlIndices = new System.Collections.Generic.List<int>(sourceStlIndices)
            };

            double[] angulos = CalcularAngulosInstancias(quantidade, anguloTotal, anguloInicial, espacamentoIgual);

            int totalCriados = 0;
            for (int i = 0; i < quantidade; i++)
            {
                int instNum = i + 1;
                // Ignored instances are matched by their 1-based number, so ignoring 1 skips the
                // first angle. They are still stored, flagged, with no clones.
                bool ignorado = instanciasIgnoradas.Contains(instNum);
                CircularPatternInstance inst = new CircularPatternInstance
                {
                    InstanceIndex = instNum,
                    Angle = angulos[i],
                    IsIgnored = ignorado
                };

                if (!ignorado)
                {
                    double angRad = angulos[i] * System.Math.PI / 180.0;

                    for (int si = 0; si < sourceStlIndices.Count; si++)
                    {
                        int stlIdx = sourceStlIndices[si];
                        // Indices outside _stlModels are skipped. Clones are appended at the end
                        // of _stlModels, so the source indices keep pointing at the same models
                        // during the loop.
                        if (stlIdx < 0 || stlIdx >= _stlModels.Count) continue;

                        StlModelEntry srcStl = _stlModels[stlIdx];
                        StlModelEntry cloned = ClonarStlComRotacao(srcStl, center, raio, eixoRotacao, angRad, instNum);
                        // A failed clone (null) is left out of the instance and not counted in
                        // totalCriados.
                        if (cloned != null)
                        {
                            inst.ClonedStls.Add(cloned);
                            totalCriados++;
                        }
                    }
                }

                padrao.Instances.Add(inst);
            }

            _circularPatterns.Add(padrao);
            RegistrarAcao("Padrao", $"{padrao.Name}: {quantidade} instancia(s) criada(s), {totalCriados} STL(s) replicado(s)");
            PopulateDesignTree();
        }

        private System.Windows.Media.Media3D.Vector3D ResolverEixoRotacao(int eixoIndex, System.Windows.Media.Media3D.Vector3D axisNormal)
        {
            switch (eixoIndex)
            {
                case 1: return new System.Windows.Media.Media3D.Vector3D(1, 0, 0);
                case 2: return new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                case 3: return new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
                default: return axisNormal;
            }
        }

        /// <summary>
        /// With equal spacing, the total is divided by the count, so the last instance stops one
        /// step short of the total: 4 instances over 360 from 0 give 0, 90, 180, 270, and no copy
        /// at 360 overlaps 0. Otherwise the total is divided by count−1 so both ends are used: 4
        /// over 180 give 0, 60, 120, 180. One instance gets only the start angle, and a count of 0
        /// gives an empty array.
        /// </summary>
        private double[] CalcularAngulosInstancias(int quantidade, double anguloTotal, double anguloInicial, bool espacamentoIgual)
        {
            double[] resultado = new double[quantidade];
            if (espacamentoIgual)
            {
                double passo = quantidade > 1 ? anguloTotal / quantidade : 0;
                for (int i = 0; i < quantidade; i++)
                {
                    resultado[i] = anguloInicial + passo * i;
                }
            }
            else
            {
                double passo = quantidade > 1 ? anguloTotal / (quantidade - 1) : 0;
                for (int i = 0; i < quantidade; i++)
                {
                    resultado[i] = anguloInicial + passo * i;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Clones by reading the source STL file again rather than copying its meshes. It returns
        /// null when the source has no ModelGroup or path, or the file is missing; any exception
        /// while reading or building also yields null.
        /// </summary>
        private StlModelEntry ClonarStlComRotacao(StlModelEntry source, System.Windows.Media.Media3D.Point3D center, double raio, System.Windows.Media.Media3D.Vector3D eixo, double angRad, int instanceNum)
        {
            if (source == null || source.ModelGroup == null) return null;
            if (string.IsNullOrEmpty(source.FilePath) || !System.IO.File.Exists(source.FilePath)) return null;

            try
            {
                HelixToolkit.Wpf.StLReader reader = new HelixToolkit.Wpf.StLReader(null);
                System.Windows.Media.Media3D.Model3DGroup clonedGroup = reader.Read(source.FilePath);

                if (clonedGroup == null) return null;

                AplicarMaterialCinza(clonedGroup);

                System.Windows.Media.Media3D.Transform3DGroup transformGroup = new System.Windows.Media.Media3D.Transform3DGroup();

                // The source's transforms are cloned so the copy starts where the source is placed
                // and later changes to the source do not reach it. A source group is copied child
                // by child.
                if (source.ModelGroup.Transform != null)
                {
                    System.Windows.Media.Media3D.Transform3DGroup srcTg = source.ModelGroup.Transform as System.Windows.Media.Media3D.Transform3DGroup;
                    if (srcTg != null)
                    {
                        foreach (System.Windows.Media.Media3D.Transform3D child in srcTg.Children)
                        {
                            transformGroup.Children.Add(child.Clone());
                        }
                    }
                    else
                    {
                        transformGroup.Children.Add(source.ModelGroup.Transform.Clone());
                    }
                }

                // Children of a Transform3DGroup apply in order: the source placement first, then
                // a move of center to the origin, the rotation, and a move back, which together
                // rotate about the axis through center. The angle is turned back into degrees
                // because AxisAngleRotation3D takes degrees.
                transformGroup.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(-center.X, -center.Y, -center.Z));
                transformGroup.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(eixo, angRad * 180.0 / System.Math.PI)));
                transformGroup.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(center.X, center.Y, center.Z));

                clonedGroup.Transform = transformGroup;

                System.Windows.Media.Media3D.ModelVisual3D clonedVisual = new System.Windows.Media.Media3D.ModelVisual3D
                {
                    Content = clonedGroup
                };

                // The clone shares the source file path, and its name gets the instance number
                // appended, e.g. "Base (PC#3)".
                StlModelEntry newEntry = new StlModelEntry
                {
                    FilePath = source.FilePath,
                    Name = $"{source.Name} (PC#{instanceNum})",
                    ModelGroup = clonedGroup,
                    Visual = clonedVisual,
                    IsVisible = true
                };

                // The clone becomes an ordinary entry of _stlModels and is shown at once.
                _stlModels.Add(newEntry);
                viewport.Children.Add(clonedVisual);

                return newEntry;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes every clone of the non-ignored instances from the viewport and from _stlModels,
        /// empties the instance lists, then drops the pattern and logs it under its name. Ignored
        /// instances are skipped because they hold no clones.
        /// </summary>
        private void RemoverPadraoCircular(CircularPatternEntry pattern)
        {
            if (pattern == null) return;

            for (int i = 0; i < pattern.Instances.Count; i++)
            {
                CircularPatternInstance inst = pattern.Instances[i];
                if (inst.IsIgnored) continue;

                for (int j = 0; j < inst.ClonedStls.Count; j++)
                {
                    StlModelEntry stl = inst.ClonedStls[j];
                    if (stl.Visual != null && viewport.Children.Contains(stl.Visual))
                    {
                        viewport.Children.Remove(stl.Visual);
                    }
                    _stlModels.Remove(stl);
                }

                inst.ClonedStls.Clear();
            }

            string nomePadrao = pattern.Name;
            _circularPatterns.Remove(pattern);
            RegistrarAcao("Padrao", $"{nomePadrao} removido");
        }

        /// <summary>
        /// Iterates over a copy because RemoverPadraoCircular removes each pattern from
        /// _circularPatterns, which would shift indices in the live list.
        /// </summary>
        private void RemoverTodosPadroesCirculares()
        {
            System.Collections.Generic.List<CircularPatternEntry> copia = new System.Collections.Generic.List<CircularPatternEntry>(_circularPatterns);
            for (int i = 0; i < copia.Count; i++)
            {
                RemoverPadraoCircular(copia[i]);
            }
            _circularPatterns.Clear();
        }

        /// <summary>
        /// Toggles based on pattern.IsVisible. Hiding removes the clone visuals from the viewport;
        /// showing adds back the ones that are missing. The Contains checks keep a visual from
        /// being added twice or removed when absent. The clones stay in _stlModels either way.
        /// </summary>
        private void AlternarVisibilidadePadraoCircular(CircularPatternEntry pattern)
        {
            if (pattern == null) return;

            if (pattern.IsVisible)
            {
                for (int i = 0; i < pattern.Instances.Count; i++)
                {
                    CircularPatternInstance inst = pattern.Instances[i];
                    if (inst.IsIgnored) continue;

                    for (int j = 0; j < inst.ClonedStls.Count; j++)
                    {
                        StlModelEntry stl = inst.ClonedStls[j];
                        if (stl.Visual != null && viewport.Children.Contains(stl.Visual))
                        {
                            viewport.Children.Remove(stl.Visual);
                        }
                        stl.IsVisible = false;
                    }
                }
                pattern.IsVisible = false;
                RegistrarAcao("Padrao", $"{pattern.Name} oculto");
            }
            else
            {
                for (int i = 0; i < pattern.Instances.Count; i++)
                {
                    CircularPatternInstance inst = pattern.Instances[i];
                    if (inst.IsIgnored) continue;

                    for (int j = 0; j < inst.ClonedStls.Count; j++)
                    {
                        StlModelEntry stl = inst.ClonedStls[j];
                        if (stl.Visual != null && !viewport.Children.Contains(stl.Visual))
                        {
                            viewport.Children.Add(stl.Visual);
                        }
                        stl.IsVisible = true;
                    }
                }
                pattern.IsVisible = true;
                RegistrarAcao("Padrao", $"{pattern.Name} visivel");
            }
        }

        /// <summary>
        /// Opens a context menu at the mouse over the design tree with rename, show/hide and
        /// remove. Each handler captures this pattern and refreshes the tree after acting.
        /// </summary>
        private void MostrarContextMenuPadraoCircular(CircularPatternEntry pattern)
        {
            if (pattern == null) return;

            System.Windows.Controls.ContextMenu ctxMenu = new System.Windows.Controls.ContextMenu();

            System.Windows.Controls.MenuItem miRenomear = new System.Windows.Controls.MenuItem { Header = "Renomear..." };
            miRenomear.Click += delegate (object a, System.Windows.RoutedEventArgs b)
            {
                // A null reply keeps the current name.
                string novoNome = PedirTextoAoUsuario("Renomear Padrao", "Novo nome:", pattern.Name);
                if (novoNome != null)
                {
                    pattern.Name = novoNome;
                    RegistrarAcao("Padrao", $"Padrao renomeado para: {novoNome}");
                    PopulateDesignTree();
                }
            };
            ctxMenu.Items.Add(miRenomear);

            ctxMenu.Items.Add(new System.Windows.Controls.Separator());

            // The label reflects the pattern's state when the menu is built.
            System.Windows.Controls.MenuItem miVis = new System.Windows.Controls.MenuItem { Header = pattern.IsVisible ? "Ocultar" : "Mostrar" };
            miVis.Click += delegate (object a, System.Windows.RoutedEventArgs b)
            {
                AlternarVisibilidadePadraoCircular(pattern);
                PopulateDesignTree();
            };
            ctxMenu.Items.Add(miVis);

            ctxMenu.Items.Add(new System.Windows.Controls.Separator());

            System.Windows.Controls.MenuItem miRemover = new System.Windows.Controls.MenuItem { Header = "Remover Padrao" };
            miRemover.Click += delegate (object a, System.Windows.RoutedEventArgs b)
            {
                RemoverPadraoCircular(pattern);
                PopulateDesignTree();
            };
            ctxMenu.Items.Add(miRemover);

            ctxMenu.PlacementTarget = treeDesign;
            ctxMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ctxMenu.IsOpen = true;
        }

        /// <summary>
        /// Makes both halves of each axis equal: halfU goes to the positive and negative U extents,
        /// halfV to both V extents, and the plane visuals are then rebuilt from comps. A null or
        /// unregistered mesh is ignored.
        /// </summary>
        private void RebuildSpecificPlaneFromExtents(System.Windows.Media.Media3D.ModelVisual3D planoMesh, double halfU, double halfV)
        {
            if (planoMesh == null) return;
            if (!_planeComponents.TryGetValue(planoMesh, out PlaneComponents comps)) return;

            comps.HalfUPos = halfU;
            comps.HalfUNeg = halfU;
            comps.HalfVPos = halfV;
            comps.HalfVNeg = halfV;

            RebuildPlaneVisuals(planoMesh, comps);
        }
    }
}
