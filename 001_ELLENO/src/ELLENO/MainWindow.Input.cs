/*
 * Handles keyboard and mouse input for the main window's 3D viewport and design tree: an STL
 * context menu with undoable removal, Space and Escape shortcuts, click dispatch by button, click
 * count, hit test and active tool, and two ways to resize planes by dragging. Plane edits run
 * through shared window fields. The active plane's origin, axes and four half extents are loaded
 * into globals, changed by the drag handlers, written back to its PlaneComponents and used to
 * rebuild its mesh. Each drag follows the same order: a press saves the viewport's zoom, pan and
 * rotation flags, disables them and captures the mouse; moves project the cursor onto the plane;
 * the release restores the flags and releases capture.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using FluentIcons.Common;
using FluentIcons.Wpf;
using HelixToolkit.Wpf;
using System.Collections.Generic;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new context menu for one STL entry on every call, with rename, show/hide and
        /// remove actions. Each action ends by rebuilding the design tree so its labels and icons
        /// match the new state. A null entry opens nothing.
        /// </summary>
        private void MostrarContextMenuSTL(StlModelEntry stlEntry)
        {
            if (stlEntry == null) return;

            ContextMenu contextMenu = new ContextMenu();

            MenuItem itemRenomear = new MenuItem { Header = "Renomear..." };
            itemRenomear.Icon = CriarIconeMenuStl(Symbol.Edit);
            itemRenomear.Click += (a, b) =>
            {
                // A null result counts as cancel and leaves the name unchanged; otherwise the new
                // name is stored, logged and shown by repopulating the tree.
                string novoNome = PedirTextoAoUsuario("Renomear STL", "Novo nome:", stlEntry.Name);
                if (novoNome != null)
                {
                    stlEntry.Name = novoNome;
                    RegistrarAcao("STL", $"STL renomeado para: {novoNome}");
                    PopulateDesignTree();
                }
            };
            contextMenu.Items.Add(itemRenomear);

            contextMenu.Items.Add(new Separator());

            // The label and icon are fixed from the entry's visibility at the moment the menu is
            // built, which is why the menu is recreated on each open instead of reused.
            MenuItem itemVisibilidade = new MenuItem
            {
                Header = stlEntry.IsVisible ? "Ocultar" : "Mostrar"
            };
            itemVisibilidade.Icon = CriarIconeMenuStl(stlEntry.IsVisible ? Symbol.EyeOff : Symbol.Eye);
            itemVisibilidade.Click += (a, b) =>
            {
                AlternarVisibilidadeStl(stlEntry);
                PopulateDesignTree();
            };
            contextMenu.Items.Add(itemVisibilidade);

            contextMenu.Items.Add(new Separator());

            MenuItem itemRemover = new MenuItem { Header = "Remover STL" };
            itemRemover.Icon = CriarIconeMenuStl(Symbol.Delete);
            itemRemover.Click += (a, b) =>
            {
                RemoverStl(stlEntry);
                PopulateDesignTree();
            };
            contextMenu.Items.Add(itemRemover);

            // Placed at the mouse pointer with the design tree as placement target; IsOpen is set
            // last so the menu shows with all items already in place.
            contextMenu.PlacementTarget = treeDesign;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Makes the 14-point, regular-variant Fluent icon used by every item of the STL menu, so
        /// the three entries look alike.
        /// </summary>
        private FluentIcons.Wpf.SymbolIcon CriarIconeMenuStl(Symbol simbolo)
        {
            FluentIcons.Wpf.SymbolIcon icon = new FluentIcons.Wpf.SymbolIcon();
            icon.Symbol = simbolo;
            icon.IconVariant = IconVariant.Regular;
            icon.FontSize = 14;
            return icon;
        }

        /// <summary>
        /// Flips an entry between shown and hidden by adding its visual to, or removing it from,
        /// the viewport, then stores the new flag and logs it. The Contains checks keep a visual
        /// from being added twice or removed when already absent. An entry with no visual only has
        /// its flag changed.
        /// </summary>
        private void AlternarVisibilidadeStl(StlModelEntry stlEntry)
        {
            if (stlEntry.IsVisible)
            {
                if (stlEntry.Visual != null && viewport.Children.Contains(stlEntry.Visual))
                    viewport.Children.Remove(stlEntry.Visual);

                stlEntry.IsVisible = false;
                RegistrarAcao("STL", $"{stlEntry.Name} oculto");
            }
            else
            {
                if (stlEntry.Visual != null && !viewport.Children.Contains(stlEntry.Visual))
                    viewport.Children.Add(stlEntry.Visual);

                stlEntry.IsVisible = true;
                RegistrarAcao("STL", $"{stlEntry.Name} visivel");
            }
        }

        /// <summary>
        /// Takes an STL entry out of the viewport and out of the model list, then points
        /// _modelGroup and _stlPath at whichever entry is now first. It also registers an undo step
        /// that puts the entry back.
        /// </summary>
        private void RemoverStl(StlModelEntry stlEntry)
        {
            if (stlEntry.Visual != null && viewport.Children.Contains(stlEntry.Visual))
                viewport.Children.Remove(stlEntry.Visual);

            string nomeRemovido = stlEntry.Name;

            // The index is read before Remove so undo can restore the entry to the same slot;
            // removing the second of three entries saves 1.
            int indiceOriginal = _stlModels.IndexOf(stlEntry);
            _stlModels.Remove(stlEntry);

            // _modelGroup and _stlPath follow the first remaining entry; with the list empty they
            // fall back to an empty group and a null path.
            if (_stlModels.Count > 0)
            {
                _modelGroup = _stlModels[0].ModelGroup;
                _stlPath = _stlModels[0].FilePath;
            }
            else
            {
                _modelGroup = new Model3DGroup();
                _stlPath = null;
            }

            RegistrarAcao("STL", $"{nomeRemovido} removido");
            // Called after both the visual and the list entry are gone, so whatever it rebuilds
            // sees the scene without the removed model.
            InvalidarCacheRaioDaCena();

            // Undo: re-add the STL entry
            StlModelEntry entryRef = stlEntry;
            // Locals captured by the undo lambda, so the undo step refers to this entry and this
            // index even after later calls.
            int savedIndex = indiceOriginal;
            PushUndo($"Remover STL: {nomeRemovido}", () =>
            {
                // Inserts at the saved slot while it still fits. If later removals shrank the list
                // below it (say saved 4 with only 2 left), the entry is appended instead. Insert
                // accepts an index equal to Count, which is the same as appending.
                if (savedIndex >= 0 && savedIndex <= _stlModels.Count)
                    _stlModels.Insert(savedIndex, entryRef);
                else
                    _stlModels.Add(entryRef);

                if (entryRef.Visual != null && !viewport.Children.Contains(entryRef.Visual))
                    viewport.Children.Add(entryRef.Visual);
                // The entry comes back visible even if it was hidden when removed, because its
                // visual is re-added without checking the old flag.
                entryRef.IsVisible = true;

                // The restored entry becomes the current model group and path only when it lands
                // at index 0, the same rule that removal uses.
                if (_stlModels[0] == entryRef)
                {
                    _modelGroup = entryRef.ModelGroup;
                    _stlPath = entryRef.FilePath;
                }
                PopulateDesignTree();
            });
        }

        /// <summary>
        /// Window-level preview handler for keys. Alt combinations arrive as Key.System, so the
        /// real key is taken from SystemKey. Space presses are timed to detect a double press.
        /// Escape runs a layered cascade in which the first matching step acts and returns.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // While the quick-access window is open, every key except Escape is ignored here, so
            // that Escape can reach the step below that closes it.
            if (_quickAccessWindow != null && key != Key.Escape)
                return;

            // ── Duplo espaco: abre o QuickAccess ──────────────
            if (key == Key.Space)
            {
                IInputElement focused = Keyboard.FocusedElement;

                // Ignora espaco se o foco esta em caixa de texto
                if (focused is System.Windows.Controls.TextBox || focused is System.Windows.Controls.RichTextBox)
                    return;

                // UTC time keeps the interval comparison free of jumps from local clock changes.
                DateTime agora = DateTime.UtcNow;

                if (_lastSpacePressTimestamp.HasValue)
                {
                    TimeSpan decorrido = agora - _lastSpacePressTimestamp.Value;
                    // Two presses count as a double only when the gap is within
                    // DoubleSpaceInterval. The stored time is then cleared, so a third press
                    // starts a new pair instead of opening the window again.
                    if (decorrido <= DoubleSpaceInterval)
                    {
                        _lastSpacePressTimestamp = null;
                        // Opens the quick-access window through the dispatcher at Input priority,
                        // after the current key event has finished. Any exception it throws is
                        // swallowed so key handling is not interrupted.
                        Dispatcher.BeginInvoke(
                            (Action)(() => { try { AbrirQuickAccessWindow(); } catch { } }),
                            System.Windows.Threading.DispatcherPriority.Input);
                        e.Handled = true;
                        return;
                    }
                }

                // A single press, or one that came too late, only records its time. The event is
                // not marked handled, so the space still reaches the focused control.
                _lastSpacePressTimestamp = agora;
                return;
            }

            // ── Qualquer outra tecla: reseta ───────────
            if (key != Key.Space)
                _lastSpacePressTimestamp = null;

            // Past this point only Escape is processed; all other keys leave the event unhandled.
            if (key != Key.Escape)
                return;

            // Closing quick access comes before every other Escape action, and that press is not
            // added to the triple-press count.
            if (_quickAccessWindow != null)
            {
                FecharQuickAccessWindow();
                e.Handled = true;
                return;
            }

            bool shiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // ── Rastrear timestamps do ESC ─────────────────────
            DateTime agoraEsc = DateTime.UtcNow;
            // Only the last three Escape times are kept; the list is trimmed from the front on
            // every press.
            _escPressTimestamps.Add(agoraEsc);
            while (_escPressTimestamps.Count > 3)
                _escPressTimestamps.RemoveAt(0);

            // ── Triplo ESC: desmarcar TUDO ─────────────────────
            if (_escPressTimestamps.Count >= 3)
            {
                // Compares the oldest of the three presses with the current one. Presses at 0.0 s,
                // 0.3 s and 0.5 s span 0.5 s and trigger if TripleEscInterval is at least that
                // long. This check runs before the Shift check, so three quick Shift+Escape
                // presses also clear everything. Each earlier press has already run the steps
                // below, so the first two presses may already have cancelled a tool or cleared a
                // selection.
                DateTime primeiro = _escPressTimestamps[_escPressTimestamps.Count - 3];
                if (agoraEsc - primeiro <= TripleEscInterval)
                {
                    DeselecionarTodasGeometrias();
                    DeselecionarTodasArestasStl();
                    RegistrarAcao("Deselecao", "Deselecao completa (triplo ESC)");
                    // Clearing the list means a fourth quick press starts a new count instead of
                    // firing again at once.
                    _escPressTimestamps.Clear();
                    e.Handled = true;
                    return;
                }
            }

            // ── Shift+ESC: desmarcar so arestas STL (rapido) ─────
            if (shiftPressed)
            {
                // Clears only STL edge selections and leaves circle and line selections and any
                // active tool as they are.
                DeselecionarTodasArestasStl();
                RegistrarAcao("Deselecao", "Arestas STL desmarcadas (Shift+ESC)");
                e.Handled = true;
                return;
            }

            // ── Cancelar ferramentas ativas ────────────────────
            if (_isTrimMode || _isNewSketchCircleMode || _isNewSketchPointMode || _isNewSketchPointRefMode || _isNewSketchLineMode || _isNewPlaneMode || _isNewSensorMode || _isMeasureMode || _isSmartDimensionMode || _isPlanoPerpendicularLinhaMode)
            {
                // Any one active tool flag is enough, and all modes are switched off together, not
                // just the one that was set.
                DesativarTodosModosAtivos();
                RegistrarAcao("Sistema", "Ferramenta ativa cancelada (ESC)");
                e.Handled = true;
                return;
            }

            // ── Desselecionar ──
            bool desselecionou = false;
            // Circle and line selections are both cleared by a single press; the log entry is
            // written only when at least one of them existed.
            if (_hasSelectedCircle) { LimparCircleSelection(); desselecionou = true; }
            if (_hasSelectedLine)   { LimparLineSelection();   desselecionou = true; }

            if (desselecionou)
                RegistrarAcao("Deselecao", "Geometrias desmarcadas (ESC)");

            // Escape is marked handled on every path that reaches here, even when nothing was
            // cancelled or cleared.
            e.Handled = true;
        }

        /// <summary>
        /// Desmarca todas geometrias (circunferencia + linha) no mesmo instante.
        /// Usado no triplo ESC.
        /// </summary>
        private void DeselecionarTodasGeometrias()
        {
            // Each clear is guarded by its own flag, so calling this with nothing selected does
            // nothing.
            if (_hasSelectedCircle)
                LimparCircleSelection();

            if (_hasSelectedLine)
                LimparLineSelection();
        }

        /// <summary>
        /// Desmarca arestas STL selecionadas.
        /// Usado no triplo ESC e no Shift+ESC.
        /// </summary>
        private void DeselecionarTodasArestasStl()
        {
            // Does nothing unless _hasSelectedEdge is set.
            if (_hasSelectedEdge)
                LimparArestasSelecionadas();
        }

        /// <summary>
        /// Dispatches a viewport mouse press by button, click count and hit test. Hit testing runs
        /// once up front, and the first entry of the list stands for the clicked object, although
        /// the label and sensor lookups scan the whole list. Within each branch the checks run in a
        /// fixed priority order and the first match returns.
        /// </summary>
        private void Viewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(viewport.Viewport);
            var hits = Viewport3DHelper.FindHits(viewport.Viewport, position);
            bool hasHit = hits != null && hits.Count > 0;
            var hit = hasHit ? hits[0] : null;

            // WPF raises the first click of a double click with ClickCount 1, so that press also
            // goes through this single-click branch before the second press reaches the
            // double-click branches below.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                if (hasHit)
                {
                    // Label drags come first, so a label over other geometry is grabbed instead of
                    // whatever lies under it. The helper scans every hit, not only the first.
                    if (_smartDimensionAnnotations.Count > 0)
                    {
                        var hitEtiqueta = BuscarHitEtiquetaMINaListaDeHits(hits);
                        if (hitEtiqueta != null && TentarIniciarDragEtiquetaMI(position, hitEtiqueta))
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    if (_sensorMarkers.Count > 0)
                    {
                        var hitSensor = BuscarHitSensorNaListaDeHits(hits);
                        if (hitSensor != null)
                        {
                            SelecionarSensor(hitSensor);
                            return;
                        }
                    }

                    // A sensor sphere that is the first hit is also caught here, in case the list
                    // search above found none. Sensors are selected without marking the event
                    // handled.
                    var hitSphere = hit.Visual as SphereVisual3D;
                    if (hitSphere != null && _sensorMarkers.Contains(hitSphere))
                    {
                        SelecionarSensor(hitSphere);
                        return;
                    }

                    // A sphere that is a plane's corner or edge handle starts a direct drag.
                    // Spheres that are neither, and presses made while a direct drag is already
                    // running, fall through.
                    if (hitSphere != null && !_isDirectSphereDrag)
                    {
                        bool isCorner, isEdge;
                        int cornerIdx;
                        string edgeOrient;
                        var ownerPlane = FindPlaneOwnerOfSphere(hitSphere, out isCorner, out cornerIdx, out isEdge, out edgeOrient);
                        if (ownerPlane != null && (isCorner || isEdge))
                        {
                            IniciarDirectSphereDrag(ownerPlane, isCorner, cornerIdx, isEdge, edgeOrient);
                            e.Handled = true;
                            return;
                        }
                    }

                    // In trim mode a click trims the highlighted line, else the highlighted
                    // circle, at the screen point. With nothing highlighted the click is consumed
                    // without selecting or clearing anything.
                    if (_isTrimMode)
                    {
                        if (_hasHighlightedLine && _highlightedLineGeo != null)
                        {
                            ExecutarApararEntidade(_highlightedLineSketch, _highlightedLineGeo, position);
                            e.Handled = true;
                            return;
                        }
                        else if (_hasHighlightedCircle && _highlightedCircleGeo != null)
                        {
                            ExecutarApararEntidade(_highlightedCircleSketch, _highlightedCircleGeo, position);
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }

                    // Smart dimension mode follows the same pattern: a highlighted line is
                    // measured before a highlighted circle, and a click on anything else does
                    // nothing.
                    if (_isSmartDimensionMode)
                    {
                        if (_hasHighlightedLine && _highlightedLineGeo != null)
                        {
                            ProcessarMedirInteligenteLinha();
                            e.Handled = true;
                            return;
                        }
                        else if (_hasHighlightedCircle && _highlightedCircleGeo != null)
                        {
                            ProcessarMedirInteligenteCircunferencia();
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }

                    // With a line or circle already selected, a press may start dragging one of
                    // its points. If the helper declines, the click goes on to the selection steps
                    // below.
                    if (_hasSelectedLine && _selectedLineGeo != null)
                    {
                        if (TentarIniciarLineDrag(position))
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    if (_hasSelectedCircle && _selectedCircleGeo != null)
                    {
                        if (TentarIniciarCircleDrag(position))
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    // A highlighted circle wins over a highlighted line, and both win over a
                    // highlighted STL edge. In reference-point mode the click creates a reference
                    // point instead of changing the selection.
                    if (_hasHighlightedCircle)
                    {
                        if (_isNewSketchPointRefMode)
                        {
                            CriarPontoReferenciaNoClique();
                        }
                        else
                        {
                            SelecionarCircunferenciaHighlighted();
                        }
                        return;
                    }
                    else if (_hasHighlightedLine)
                    {
                        if (_isNewSketchPointRefMode)
                        {
                            CriarPontoReferenciaNoClique();
                        }
                        else
                        {
                            SelecionarLinhaHighlighted();
                        }
                        return;
                    }
                    else if (_hasHighlightedEdge)
                    {
                        SelecionarArestaHighlighted();
                        return;
                    }
                }

                // Clicking empty space clears circle and line selections but leaves STL edge
                // selections. A hit on something not handled above changes nothing.
                if (!hasHit)
                {
                    if (_hasSelectedCircle) LimparCircleSelection();
                    if (_hasSelectedLine) LimparLineSelection();
                }

                return;
            }

            // A plain right-click, with left Shift and both Alt keys up, selects a sensor and
            // opens its context menu. Only the left Shift key is tested, both here and in the
            // Shift branch below. The event stays unhandled when no sensor is hit.
            if (e.ChangedButton == MouseButton.Right
                && !Keyboard.IsKeyDown(Key.LeftShift)
                && !Keyboard.IsKeyDown(Key.LeftAlt)
                && !Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (hasHit)
                {
                    if (_sensorMarkers.Count > 0)
                    {
                        var hitSensorBtn = BuscarHitSensorNaListaDeHits(hits);
                        if (hitSensorBtn != null)
                        {
                            SelecionarSensor(hitSensorBtn);
                            MostrarContextMenuSensor(hitSensorBtn);
                            e.Handled = true;
                            return;
                        }
                    }

                    var hitSphereBtn = hit.Visual as SphereVisual3D;
                    if (hitSphereBtn != null && _sensorMarkers.Contains(hitSphereBtn))
                    {
                        SelecionarSensor(hitSphereBtn);
                        MostrarContextMenuSensor(hitSphereBtn);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Left Shift plus right-click first tries to select a sensor under the cursor. It then
            // opens the move menu for whichever sensor is selected, which may be one chosen
            // earlier if this click missed.
            if (e.ChangedButton == MouseButton.Right && Keyboard.IsKeyDown(Key.LeftShift))
            {
                if (hasHit)
                {
                    if (_sensorMarkers.Count > 0)
                    {
                        var hitSensor = BuscarHitSensorNaListaDeHits(hits);
                        if (hitSensor != null)
                        {
                            SelecionarSensor(hitSensor);
                        }
                        else
                        {
                            var hitSphere = hit.Visual as SphereVisual3D;
                            if (hitSphere != null && _sensorMarkers.Contains(hitSphere))
                                SelecionarSensor(hitSphere);
                        }
                    }
                    else
                    {
                        var hitSphere = hit.Visual as SphereVisual3D;
                        if (hitSphere != null && _sensorMarkers.Contains(hitSphere))
                            SelecionarSensor(hitSphere);
                    }
                }

                if (_selectedSensor != null)
                {
                    MostrarMenuMoverSensor(position);
                }

                return;
            }

            // On a double-click over geometry, a label gets the first chance, then the active tool
            // uses the 3D hit point. The mode checks are tried in the order listed, so if several
            // flags were set only the first would act.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2 && hasHit)
            {
                if (_smartDimensionAnnotations.Count > 0)
                {
                    var hitEtiqueta = BuscarHitEtiquetaMINaListaDeHits(hits);
                    if (hitEtiqueta != null && TentarProcessarCliqueEmEtiquetaMI(hitEtiqueta))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                Point3D position3D = hit.Position;
                Vector3D normal = hit.Normal;
                // A zero-length normal is replaced by +Z before normalizing, since normalizing a
                // zero vector would give NaN components.
                if (normal.Length == 0)
                    normal = new Vector3D(0, 0, 1);
                normal.Normalize();

                if (_isMeasureMode)
                {
                    ProcessarMedicao(position3D, normal);
                    return;
                }

                if (_isNewPlaneMode)
                {
                    // Each double-click adds a point and marks it with a cone; the plane is built
                    // when exactly three points have been collected.
                    _planePoints.Add(position3D);
                    CriarCone(position3D, normal);

                    if (_planePoints.Count == 3)
                    {
                        DefinirPlano();
                        RegistrarAcao("Plano", "Plano definido");
                    }

                    return;
                }

                if (_isNewSensorMode)
                {
                    CriarSensorNoHit(position3D, hit);
                    return;
                }

                if (_isNewSketchCircleMode)
                {
                    CriarCircunferenciaNoHit(position3D);
                    return;
                }

                if (_isNewSketchPointMode)
                {
                    CriarPontoLivreNoHit(position3D);
                    return;
                }

                if (_isOffsetLineMode)
                {
                    ProcessarConfirmacaoOffset(position3D);
                    return;
                }

                if (_isNewSketchLineMode)
                {
                    CriarLinhaLivreNoHit(position3D);
                    return;
                }

                return;
            }

            // In sensor mode, a double-click that hits nothing can still place a sensor on a
            // geometric reference found from the screen point.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2 && !hasHit && _isNewSensorMode)
            {
                if (TentarCriarSensorEmReferenciaGeometrica(position))
                {
                    e.Handled = true;
                }
                return;
            }
        }

        /// <summary>
        /// Alt+right-click on a plane starts a resize. A corner handle moves one corner, an edge
        /// handle moves one side, and any other part of the plane scales it uniformly. Nothing
        /// happens without Alt, with no planes, or when the first hit does not belong to a plane.
        /// </summary>
        private void AltRight_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Right) return;
            bool altHeld = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            if (!altHeld) return;
            if (_planeMeshes.Count == 0) return;

            Point position = e.GetPosition(viewport.Viewport);
            var hits = Viewport3DHelper.FindHits(viewport.Viewport, position);
            if (hits == null || hits.Count == 0) return;

            var hit = hits[0];
            var planeOwner = GetPlaneFromHit(hit);
            if (planeOwner == null) return;

            // The hit plane becomes active and its values are loaded into the plane globals before
            // IniciarAltResize reads them. In the other order, the start distance and extents
            // would be taken from the previously active plane.
            _activePlaneMesh = planeOwner;
            LoadPlaneGlobalsFrom(planeOwner);

            IniciarAltResize(hit);

            var hitSphere = hit.Visual as SphereVisual3D;
            bool isCorner, isEdge;
            int cornerIdx;
            string edgeOrient;

            // The out values are read only when the owner lookup returns a plane.
            if (hitSphere != null && FindPlaneOwnerOfSphere(hitSphere, out isCorner, out cornerIdx, out isEdge, out edgeOrient) != null)
            {
                if (isCorner)
                {
                    _isAltDraggingCorner = true;
                    _altDraggingCornerSphere = hitSphere;
                    _altDraggingCornerIndex = cornerIdx;
                    viewport.CaptureMouse();
                    e.Handled = true;
                    return;
                }
                else if (isEdge)
                {
                    _isAltDraggingEdge = true;
                    _altDraggingEdgeSphere = hitSphere;
                    _altDraggingEdgeOrientation = edgeOrient;
                    viewport.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // The mouse is captured on every path, so move and up events keep arriving even when
            // the pointer leaves the viewport.
            viewport.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Records the starting state for the uniform scale: the hit point, its distance from the
        /// plane origin, and the positive half extents. It also saves the viewport's zoom, pan and
        /// rotation flags and turns them off so the drag does not move the camera;
        /// AltRight_PreviewMouseUp restores them.
        /// </summary>
        private void IniciarAltResize(Viewport3DHelper.HitResult hit)
        {
            _isAltResizing = true;
            _altStartHit = hit.Position;
            _altStartDistance = (_altStartHit - _planeOrigin).Length;
            // Only the positive halves are stored; the uniform resize scales from these and writes
            // the same value to both sides.
            _altStartHalfU = _planeHalfUPos;
            _altStartHalfV = _planeHalfVPos;

            _prevIsZoomEnabled = viewport.IsZoomEnabled;
            _prevIsPanEnabled = viewport.IsPanEnabled;
            _prevIsRotationEnabled = viewport.IsRotationEnabled;
            viewport.IsZoomEnabled = false;
            viewport.IsPanEnabled = false;
            viewport.IsRotationEnabled = false;
        }

        /// <summary>
        /// While an Alt resize is active, each move projects the cursor onto the active plane and
        /// passes the point to the corner, edge or uniform handler. Moves with no ray, or whose ray
        /// does not meet the plane, are skipped.
        /// </summary>
        private void AltRight_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isAltResizing) return;

            // Quando o drag direcional ja esta ativo, o resize do Alt+Right
            // nao e processado aqui.
            if (_isDirectSphereDrag)
                return;

            Point position = e.GetPosition(viewport.Viewport);
            var ray = Viewport3DHelperLocal.Point2Ray(viewport, position);
            if (!ray.HasValue) return;

            Plane3D plane = new Plane3D(_planeOrigin, _planeNormal);
            var intersect = plane.IntersectRay(ray.Value);
            if (!intersect.HasValue) return;

            if (_isAltDraggingCorner && _altDraggingCornerSphere != null)
            {
                ProcessarDragCorner(intersect.Value);
                e.Handled = true;
                return;
            }

            if (_isAltDraggingEdge && _altDraggingEdgeSphere != null)
            {
                ProcessarDragEdge(intersect.Value);
                e.Handled = true;
                return;
            }

            ProcessarResizeUniforme(intersect.Value);
            e.Handled = true;
        }

        /// <summary>
        /// Moves one corner to the cursor. Index 0 is +U/+V, 1 is -U/+V, 2 is -U/-V and 3 is +U/-V.
        /// Each case sets the two half extents that meet at that corner, clamped to at least 0.001.
        /// Corner 1 at plane coordinates (-2.5, 1.2) gives HalfUNeg 2.5 and HalfVPos 1.2; dragging
        /// it past the origin to U = 0.4 clamps HalfUNeg to 0.001.
        /// </summary>
        private void ProcessarDragCorner(Point3D intersect)
        {
            double newU, newV;
            WorldToPlane(intersect, _planeOrigin, _planeU, _planeV, out newU, out newV);

            switch (_altDraggingCornerIndex)
            {
                case 0:
                    _planeHalfUPos = Math.Max(0.001, newU);
                    _planeHalfVPos = Math.Max(0.001, newV);
                    break;
                case 1:
                    _planeHalfUNeg = Math.Max(0.001, -newU);
                    _planeHalfVPos = Math.Max(0.001, newV);
                    break;
                case 2:
                    _planeHalfUNeg = Math.Max(0.001, -newU);
                    _planeHalfVNeg = Math.Max(0.001, -newV);
                    break;
                case 3:
                    _planeHalfUPos = Math.Max(0.001, newU);
                    _planeHalfVNeg = Math.Max(0.001, -newV);
                    break;
            }

            // The new extents are written to the plane's components, the mesh is rebuilt from
            // them, and the globals are reloaded from the rebuilt plane before the tree is
            // refreshed.
            AtualizarCompsDoPlanoAtivo();
            RebuildSpecificPlaneFromIndividualExtents(_activePlaneMesh, _planeHalfUPos, _planeHalfUNeg, _planeHalfVPos, _planeHalfVNeg);
            LoadPlaneGlobalsFrom(_activePlaneMesh);
            PopulateDesignTree();
        }

        /// <summary>
        /// Moves one side of the plane, with the sign of the cursor coordinate picking the side. A
        /// U handle at U = -3 sets HalfUNeg to 3, and crossing the origin switches to the other
        /// side. Any other orientation string changes no extent but still triggers a rebuild.
        /// </summary>
        private void ProcessarDragEdge(Point3D intersect)
        {
            double newU, newV;
            WorldToPlane(intersect, _planeOrigin, _planeU, _planeV, out newU, out newV);

            if (_altDraggingEdgeOrientation == "U")
            {
                if (newU >= 0)
                    _planeHalfUPos = Math.Max(0.001, Math.Abs(newU));
                else
                    _planeHalfUNeg = Math.Max(0.001, Math.Abs(newU));
            }
            else if (_altDraggingEdgeOrientation == "V")
            {
                if (newV >= 0)
                    _planeHalfVPos = Math.Max(0.001, Math.Abs(newV));
                else
                    _planeHalfVNeg = Math.Max(0.001, Math.Abs(newV));
            }

            AtualizarCompsDoPlanoAtivo();
            RebuildSpecificPlaneFromIndividualExtents(_activePlaneMesh, _planeHalfUPos, _planeHalfUNeg, _planeHalfVPos, _planeHalfVNeg);
            LoadPlaneGlobalsFrom(_activePlaneMesh);
            PopulateDesignTree();
        }

        /// <summary>
        /// Scales the plane uniformly by the ratio of the cursor's current distance from the origin
        /// to its distance at drag start. With a start distance of 10, a current distance of 15 and
        /// a starting HalfU of 4, the ratio is 1.5 and both U halves become 6. A start distance
        /// near zero, or a NaN or infinite ratio, leaves the plane as it is.
        /// </summary>
        private void ProcessarResizeUniforme(Point3D intersect)
        {
            double currentDistance = (intersect - _planeOrigin).Length;
            if (_altStartDistance <= 0.000000001) return;

            double ratio = currentDistance / _altStartDistance;
            if (double.IsNaN(ratio) || double.IsInfinity(ratio)) return;

            double newHalfU = Math.Max(0.001, _altStartHalfU * ratio);
            double newHalfV = Math.Max(0.001, _altStartHalfV * ratio);

            // The result is symmetric, with both halves on each axis set to the same value. The
            // plane globals are not reloaded here; each move recomputes from the values captured
            // at drag start.
            PlaneComponents comps;
            if (_activePlaneMesh != null && _planeComponents.TryGetValue(_activePlaneMesh, out comps) && comps != null)
            {
                comps.Origin = _planeOrigin;
                comps.HalfUPos = newHalfU;
                comps.HalfUNeg = newHalfU;
                comps.HalfVPos = newHalfV;
                comps.HalfVNeg = newHalfV;
            }

            RebuildSpecificPlaneFromExtents(_activePlaneMesh, newHalfU, newHalfV);
            PopulateDesignTree();
        }

        /// <summary>
        /// Copies the plane globals back into the active plane's components, so later rebuilds and
        /// reloads see the edited extents. Does nothing without an active plane or registered
        /// components.
        /// </summary>
        private void AtualizarCompsDoPlanoAtivo()
        {
            if (_activePlaneMesh == null) return;
            PlaneComponents comps;
            if (_planeComponents.TryGetValue(_activePlaneMesh, out comps) && comps != null)
            {
                comps.Origin = _planeOrigin;
                comps.HalfUPos = _planeHalfUPos;
                comps.HalfUNeg = _planeHalfUNeg;
                comps.HalfVPos = _planeHalfVPos;
                comps.HalfVNeg = _planeHalfVNeg;
            }
        }

        /// <summary>
        /// Ends an Alt resize: clears all corner and edge drag state, restores the camera flags
        /// saved by IniciarAltResize and releases the mouse. Ignored unless a resize is running; a
        /// failure to release capture is swallowed.
        /// </summary>
        private void AltRight_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isAltResizing) return;

            _isAltResizing = false;
            _isAltDraggingCorner = false;
            _altDraggingCornerSphere = null;
            _altDraggingCornerIndex = -1;
            _isAltDraggingEdge = false;
            _altDraggingEdgeSphere = null;
            _altDraggingEdgeOrientation = null;

            viewport.IsZoomEnabled = _prevIsZoomEnabled;
            viewport.IsPanEnabled = _prevIsPanEnabled;
            viewport.IsRotationEnabled = _prevIsRotationEnabled;

            try { viewport.ReleaseMouseCapture(); } catch { }
            e.Handled = true;
        }

        /// <summary>
        /// Starts dragging a plane handle grabbed with a plain left click. The camera flags are
        /// saved in fields separate from the Alt resize, so neither flow can overwrite the values
        /// the other will restore.
        /// </summary>
        private void IniciarDirectSphereDrag(ModelVisual3D ownerPlane, bool isCorner, int cornerIdx, bool isEdge, string edgeOrient)
        {
            _isDirectSphereDrag = true;
            _directDragPlaneMesh = ownerPlane;
            _isDirectDragCorner = isCorner;
            _directDragCornerIndex = cornerIdx;
            _isDirectDragEdge = isEdge;
            _directDragEdgeOrientation = edgeOrient;

            _activePlaneMesh = ownerPlane;
            LoadPlaneGlobalsFrom(ownerPlane);

            _prevIsZoomEnabled_Direct = viewport.IsZoomEnabled;
            _prevIsPanEnabled_Direct = viewport.IsPanEnabled;
            _prevIsRotationEnabled_Direct = viewport.IsRotationEnabled;
            viewport.IsZoomEnabled = false;
            viewport.IsPanEnabled = false;
            viewport.IsRotationEnabled = false;

            viewport.CaptureMouse();
        }

        /// <summary>
        /// Applies the same corner and edge rules as ProcessarDragCorner and ProcessarDragEdge,
        /// using the direct-drag state. The cursor is projected onto the active plane, and the
        /// plane components, mesh, globals and tree are refreshed on every move.
        /// </summary>
        private void DirectSphereDrag_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDirectSphereDrag || _directDragPlaneMesh == null) return;

            Point position = e.GetPosition(viewport.Viewport);
            var ray = Viewport3DHelperLocal.Point2Ray(viewport, position);
            if (!ray.HasValue) return;

            Plane3D plane = new Plane3D(_planeOrigin, _planeNormal);
            var intersect = plane.IntersectRay(ray.Value);
            if (!intersect.HasValue) return;

            double newU, newV;
            WorldToPlane(intersect.Value, _planeOrigin, _planeU, _planeV, out newU, out newV);

            if (_isDirectDragCorner)
            {
                switch (_directDragCornerIndex)
                {
                    case 0:
                        _planeHalfUPos = Math.Max(0.001, newU);
                        _planeHalfVPos = Math.Max(0.001, newV);
                        break;
                    case 1:
                        _planeHalfUNeg = Math.Max(0.001, -newU);
                        _planeHalfVPos = Math.Max(0.001, newV);
                        break;
                    case 2:
                        _planeHalfUNeg = Math.Max(0.001, -newU);
                        _planeHalfVNeg = Math.Max(0.001, -newV);
                        break;
                    case 3:
                        _planeHalfUPos = Math.Max(0.001, newU);
                        _planeHalfVNeg = Math.Max(0.001, -newV);
                        break;
                }
            }
            else if (_isDirectDragEdge)
            {
                if (_directDragEdgeOrientation == "U")
                {
                    if (newU >= 0)
                        _planeHalfUPos = Math.Max(0.001, Math.Abs(newU));
                    else
                        _planeHalfUNeg = Math.Max(0.001, Math.Abs(newU));
                }
                else if (_directDragEdgeOrientation == "V")
                {
                    if (newV >= 0)
                        _planeHalfVPos = Math.Max(0.001, Math.Abs(newV));
                    else
                        _planeHalfVNeg = Math.Max(0.001, Math.Abs(newV));
                }
            }

            AtualizarCompsDoPlanoAtivo();
            RebuildSpecificPlaneFromIndividualExtents(_activePlaneMesh, _planeHalfUPos, _planeHalfUNeg, _planeHalfVPos, _planeHalfVNeg);
            LoadPlaneGlobalsFrom(_activePlaneMesh);
            PopulateDesignTree();

            e.Handled = true;
        }

        /// <summary>
        /// Shared mouse-up for several drags. A label drag, a line point drag and a circle point
        /// drag are checked in that order, and only the first active one ends per release. Only
        /// after those comes the sphere drag, whose state is cleared before the camera flags are
        /// restored and capture is released.
        /// </summary>
        private void DirectSphereDrag_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingSmartAnnotation)
            {
                FinalizarDragEtiquetaMI();
                e.Handled = true;
                return;
            }

            if (_isDraggingLinePoint)
            {
                FinalizarLineDrag();
                e.Handled = true;
                return;
            }

            if (_isDraggingCirclePoint)
            {
                FinalizarCircleDrag();
                e.Handled = true;
                return;
            }

            if (!_isDirectSphereDrag) return;

            _isDirectSphereDrag = false;
            _directDragPlaneMesh = null;
            _isDirectDragCorner = false;
            _directDragCornerIndex = -1;
            _isDirectDragEdge = false;
            _directDragEdgeOrientation = null;

            viewport.IsZoomEnabled = _prevIsZoomEnabled_Direct;
            viewport.IsPanEnabled = _prevIsPanEnabled_Direct;
            viewport.IsRotationEnabled = _prevIsRotationEnabled_Direct;

            try { viewport.ReleaseMouseCapture(); } catch { }
            e.Handled = true;
        }

        /// <summary>
        /// Returns the first hit, in list order, whose visual is a registered smart-dimension
        /// label, so a label is found even when another object lies in front of it. Returns null
        /// for an empty list, when there are no labels, or when nothing matches.
        /// </summary>
        private Viewport3DHelper.HitResult BuscarHitEtiquetaMINaListaDeHits(System.Collections.Generic.IList<Viewport3DHelper.HitResult> hits)
        {
            if (hits == null || hits.Count == 0) return null;
            if (_smartDimensionAnnotations.Count == 0) return null;

            for (int i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (hit == null) continue;
                var billboard = hit.Visual as BillboardTextVisual3D;
                if (billboard != null && _smartDimensionAnnotations.Contains(billboard))
                    return hit;
            }
            return null;
        }
    }
}
