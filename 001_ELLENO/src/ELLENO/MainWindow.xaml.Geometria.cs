/*
 * Builds the right-click menus for sketches, their geometries and their plane links in the design
 * tree, and runs interactive dragging of a selected line on its sketch plane. A drag has three
 * steps that share the _lineDrag* fields. TentarIniciarLineDrag picks the grabbed point and saves
 * the start state, then locks the camera and captures the mouse. ProcessarLineDragMove, on each
 * move, projects the mouse onto the plane, applies snapping and the Shift constraint, then passes
 * the movement on to coincident geometry. FinalizarLineDrag restores the camera, logs the result
 * and clears the state. Points count as coincident when each axis differs by less than 1e-06, and
 * a circle is matched by its center and four quadrant points along the plane's U and V axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using FluentIcons.Common;
using FluentIcons.Wpf;

namespace _ELLENO
{
    public partial class MainWindow
    {
        // ---------------------------
        // CONTEXT MENU DE GEOMETRIA
        // ---------------------------

        private void MostrarContextMenuGeometria(SketchEntry sketch, SketchGeometryEntry geo)
        {
            // A null sketch or geometry opens no menu.
            if (sketch == null || geo == null)
            {
                return;
            }

            ContextMenu menu = new ContextMenu();

            // ---- Renomear ----
            MenuItem miRenomear = new MenuItem { Header = "Renomear..." };
            miRenomear.Icon = CriarIconeMenuGeometria(Symbol.RenameBox);
            miRenomear.Click += (s, ev) =>
            {
                // Only a non-null reply renames, so an empty string is still applied as the new
                // name.
                string novoNome = PedirTextoAoUsuario("Renomear Geometria", "Novo nome:", geo.Name);
                if (novoNome != null)
                {
                    geo.Name = novoNome;
                    RegistrarAcao("Geometria", "Geometria renomeada para: " + novoNome);
                    // The tree is rebuilt so the new name shows there.
                    PopulateDesignTree();
                }
            };
            menu.Items.Add(miRenomear);

            menu.Items.Add(new Separator());

            // ---- Mostrar / Ocultar individual ----
            MenuItem miToggleVis = new MenuItem { Header = geo.IsVisible ? "Ocultar" : "Mostrar" };
            miToggleVis.Icon = CriarIconeMenuGeometria(geo.IsVisible ? Symbol.Hide : Symbol.Eye);
            miToggleVis.Click += (s, ev) =>
            {
                AlternarVisibilidadeGeometria(geo);
                PopulateDesignTree();
            };
            menu.Items.Add(miToggleVis);

            menu.Items.Add(new Separator());

            // ---- Bloqueio granular da geometria / pontos ----
            if (GeometriaPossuiBloqueio(geo))
            {
                MenuItem miDesbloquearGeo = new MenuItem { Header = "Desbloquear Geometria" };
                miDesbloquearGeo.Icon = CriarIconeMenuGeometria(Symbol.LockOpen);
                miDesbloquearGeo.Click += (s, ev) =>
                {
                    DesbloquearGeometriaCompleta(sketch, geo);
                };
                menu.Items.Add(miDesbloquearGeo);

                if (geo.Type == "Linha")
                {
                    // Per-point unlock items exist only for lines, one for each endpoint that is
                    // currently locked.
                    if (geo.LockedP1)
                    {
                        MenuItem miDesbloquearP1 = new MenuItem { Header = "Desbloquear P1" };
                        miDesbloquearP1.Icon = CriarIconeMenuGeometria(Symbol.LockOpen);
                        miDesbloquearP1.Click += (s, ev) => { DesbloquearReferenciaP1(sketch, geo); };
                        menu.Items.Add(miDesbloquearP1);
                    }
                    if (geo.LockedP2)
                    {
                        MenuItem miDesbloquearP2 = new MenuItem { Header = "Desbloquear P2" };
                        miDesbloquearP2.Icon = CriarIconeMenuGeometria(Symbol.LockOpen);
                        miDesbloquearP2.Click += (s, ev) => { DesbloquearReferenciaP2(sketch, geo); };
                        menu.Items.Add(miDesbloquearP2);
                    }
                }
            }
            else
            {
                MenuItem miBloquearGeo = new MenuItem { Header = "Bloquear Geometria" };
                miBloquearGeo.Icon = CriarIconeMenuGeometria(Symbol.Lock);
                miBloquearGeo.Click += (s, ev) =>
                {
                    BloquearGeometriaCompleta(sketch, geo);
                };
                menu.Items.Add(miBloquearGeo);

                if (geo.Type == "Linha")
                {
                    // Each per-point lock item appears only while that endpoint is not yet locked.
                    if (!geo.LockedP1)
                    {
                        MenuItem miBloquearP1 = new MenuItem { Header = "Bloquear P1" };
                        miBloquearP1.Icon = CriarIconeMenuGeometria(Symbol.Lock);
                        miBloquearP1.Click += (s, ev) => { BloquearReferenciaP1(sketch, geo); };
                        menu.Items.Add(miBloquearP1);
                    }
                    if (!geo.LockedP2)
                    {
                        MenuItem miBloquearP2 = new MenuItem { Header = "Bloquear P2" };
                        miBloquearP2.Icon = CriarIconeMenuGeometria(Symbol.Lock);
                        miBloquearP2.Click += (s, ev) => { BloquearReferenciaP2(sketch, geo); };
                        menu.Items.Add(miBloquearP2);
                    }
                }

                // Circles and points share the center lock, offered only while the center is
                // unlocked.
                if (geo.Type == "Circunferencia" || geo.Type == "Ponto")
                {
                    if (!geo.LockedCenter)
                    {
                        MenuItem miBloquearCentro = new MenuItem { Header = "Bloquear Centro" };
                        miBloquearCentro.Icon = CriarIconeMenuGeometria(Symbol.Lock);
                        miBloquearCentro.Click += (s, ev) => { BloquearReferenciaCentro(sketch, geo); };
                        menu.Items.Add(miBloquearCentro);
                    }
                }
            }

            menu.Items.Add(new Separator());

            // ---- Remover Geometria ----
            MenuItem miRemover = new MenuItem { Header = "Remover Geometria" };
            miRemover.Icon = CriarIconeMenuGeometria(Symbol.Delete);
            miRemover.Click += (s, ev) =>
            {
                // The tree is refreshed after removal so the node disappears.
                RemoverGeometria(sketch, geo);
                PopulateDesignTree();
            };
            menu.Items.Add(miRemover);

            // The menu opens at the mouse position, with the design tree as its placement target.
            menu.PlacementTarget = treeDesign;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        // ---------------------------
        // CONTEXT MENU DE ESBOCO
        // ---------------------------

        private void MostrarContextMenuEsboco(SketchEntry sketch)
        {
            // A null sketch opens no menu.
            if (sketch == null)
            {
                return;
            }

            // The fallback name is read once when the menu is built, so the rename prompt default
            // and the visibility log both use the name the sketch had at that moment.
            string nome = sketch.Name ?? "Esboco";
            ContextMenu menu = new ContextMenu();

            MenuItem miRenomear = new MenuItem { Header = "Renomear..." };
            miRenomear.Icon = CriarIconeMenuGeometria(Symbol.RenameBox);
            miRenomear.Click += (s, ev) =>
            {
                string novoNome = PedirTextoAoUsuario("Renomear Esboco", "Novo nome:", nome);
                if (novoNome != null)
                {
                    sketch.Name = novoNome;
                    RegistrarAcao("Esboco", "Esboco renomeado para: " + novoNome);
                    PopulateDesignTree();
                }
            };
            menu.Items.Add(miRenomear);

            menu.Items.Add(new Separator());

            MenuItem miToggleVis = new MenuItem { Header = sketch.IsVisible ? "Ocultar" : "Mostrar" };
            miToggleVis.Icon = CriarIconeMenuGeometria(sketch.IsVisible ? Symbol.Hide : Symbol.Eye);
            miToggleVis.Click += (s, ev) =>
            {
                // Only the sketch flag flips. Each geometry keeps its own IsVisible, so one hidden
                // on its own stays hidden when the sketch is shown again.
                sketch.IsVisible = !sketch.IsVisible;
                foreach (SketchGeometryEntry geo in sketch.Geometries)
                {
                    // A geometry is drawn only when both its sketch and itself are visible.
                    MostrarVisualGeometria(geo, sketch.IsVisible && geo.IsVisible);
                }
                RegistrarAcao("Esboco", nome + (sketch.IsVisible ? " visivel" : " oculto"));
                PopulateDesignTree();
            };
            menu.Items.Add(miToggleVis);

            menu.Items.Add(new Separator());

            // Linking is always offered, which also re-links an already linked sketch. Unlinking
            // is added below only when a plane is set.
            MenuItem miVincular = new MenuItem { Header = "Vincular a Plano..." };
            miVincular.Icon = CriarIconeMenuGeometria(Symbol.Link);
            miVincular.Click += (s, ev) => { VincularEsbocoAPlano(sketch); };
            menu.Items.Add(miVincular);

            if (sketch.LinkedPlane != null)
            {
                MenuItem miDesvincular = new MenuItem { Header = "Desvincular do Plano" };
                miDesvincular.Icon = CriarIconeMenuGeometria(Symbol.LinkDismiss);
                miDesvincular.Click += (s, ev) => { DesvincularEsbocoDePlano(sketch); };
                menu.Items.Add(miDesvincular);
            }

            menu.Items.Add(new Separator());

            MenuItem miRemover = new MenuItem { Header = "Remover Esboco" };
            miRemover.Icon = CriarIconeMenuGeometria(Symbol.Delete);
            miRemover.Click += (s, ev) =>
            {
                RemoverEsboco(sketch);
                PopulateDesignTree();
            };
            menu.Items.Add(miRemover);

            menu.PlacementTarget = treeDesign;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// This menu is for the plane-link node of a sketch. It offers changing the plane or
        /// unlinking, without icons and without a null check on the sketch.
        /// </summary>
        private void MostrarContextMenuVinculoEsboco(SketchEntry sketch)
        {
            ContextMenu menu = new ContextMenu();

            MenuItem miAlterarPlano = new MenuItem { Header = "Alterar Plano Vinculado..." };
            miAlterarPlano.Click += (s, ev) => { VincularEsbocoAPlano(sketch); };
            menu.Items.Add(miAlterarPlano);

            menu.Items.Add(new Separator());

            MenuItem miDesvincular = new MenuItem { Header = "Desvincular Esboco" };
            miDesvincular.Click += (s, ev) => { DesvincularEsbocoDePlano(sketch); };
            menu.Items.Add(miDesvincular);

            menu.PlacementTarget = treeDesign;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Every menu icon in this file comes from here: regular variant at font size 14.
        /// </summary>
        private SymbolIcon CriarIconeMenuGeometria(Symbol simbolo)
        {
            SymbolIcon icone = new SymbolIcon();
            icone.Symbol = simbolo;
            icone.IconVariant = IconVariant.Regular;
            icone.FontSize = 14;
            return icone;
        }

        // ---------------------------
        // LINE DRAG - TOLERANCIA E HELPERS
        // ---------------------------

        private double CalcLineDragTolerance()
        {
            // Reutiliza a logica de snap existente para manter consistencia.
            return CalcSnapTolerance();
        }

        /// <summary>
        /// Verifica se um ponto esta coincidente com alguma outra geometria
        /// (linha, circunferencia ou ponto do mesmo plano).
        /// </summary>
        private bool PontoEstaVinculado(Point3D ponto, SketchGeometryEntry geoOrigem)
        {
            // The scan covers every visible sketch, including the one that owns geoOrigem, and
            // returns at the first coincidence found. Line midpoints are not tested here.
            foreach (SketchEntry outro in _sketches)
            {
                if (!outro.IsVisible)
                {
                    continue;
                }

                foreach (SketchGeometryEntry g in outro.Geometries)
                {
                    // The geometry being tested is skipped, so its own points never count as a
                    // link.
                    if (g == geoOrigem) continue;
                    if (!g.IsVisible) continue;

                    if (g.Type == "Linha")
                    {
                        if (ArePointsClose(g.EdgeP1, ponto, 1e-06) ||
                            ArePointsClose(g.EdgeP2, ponto, 1e-06))
                        {
                            return true;
                        }
                    }
                    else if (g.Type == "Circunferencia")
                    {
                        if (ArePointsClose(g.Center, ponto, 1e-06))
                        {
                            return true;
                        }

                        // Quadrant points need the sketch plane's U and V axes. Without a linked
                        // plane that has components, only the circle center is compared. Example:
                        // center (0,0,0), radius 2, U=(1,0,0) gives (2,0,0) and (-2,0,0), plus
                        // ±2·V.
                        PlaneComponents pc;
                        if (outro.LinkedPlane != null && _planeComponents.TryGetValue(outro.LinkedPlane, out pc))
                        {
                            double r = g.Radius;
                            Point3D o1 = g.Center + pc.U * r;
                            Point3D o2 = g.Center - pc.U * r;
                            Point3D o3 = g.Center + pc.V * r;
                            Point3D o4 = g.Center - pc.V * r;
                            if (ArePointsClose(o1, ponto, 1e-06) ||
                                ArePointsClose(o2, ponto, 1e-06) ||
                                ArePointsClose(o3, ponto, 1e-06) ||
                                ArePointsClose(o4, ponto, 1e-06))
                            {
                                return true;
                            }
                        }
                    }
                    else if (g.Type == "Ponto")
                    {
                        if (ArePointsClose(g.Center, ponto, 1e-06))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Coleta pontos de referencia (sem incluir a geometria em drag, e ignorando apenas
        /// a comparacao com os proprios pontos da geometria em drag quando aplicavel).
        /// </summary>
        private List<Point3D> ColetarPontosDeReferenciaExcluindo(SketchGeometryEntry geoExcluida)
        {
            // The returned list can hold duplicates, for example when two lines share an endpoint.
            // The snap search is unaffected because it only keeps the nearest point.
            List<Point3D> lista = new List<Point3D>();

            foreach (SketchEntry outro in _sketches)
            {
                if (!outro.IsVisible)
                {
                    continue;
                }

                PlaneComponents pc;
                // A sketch with no linked plane, or one whose plane has no components, adds
                // nothing, not even line endpoints or points, which don't need the axes.
                if (outro.LinkedPlane == null || !_planeComponents.TryGetValue(outro.LinkedPlane, out pc))
                {
                    continue;
                }

                foreach (SketchGeometryEntry g in outro.Geometries)
                {
                    if (!g.IsVisible) continue;
                    if (g == geoExcluida) continue;

                    // A circle with zero or negative radius adds nothing, not even its center. A
                    // positive one adds its center plus four quadrant points.
                    if (g.Type == "Circunferencia" && g.Radius > 0)
                    {
                        lista.Add(g.Center);
                        double r = g.Radius;
                        lista.Add(g.Center + pc.U * r);
                        lista.Add(g.Center - pc.U * r);
                        lista.Add(g.Center + pc.V * r);
                        lista.Add(g.Center - pc.V * r);
                    }
                    else if (g.Type == "Linha")
                    {
                        lista.Add(g.EdgeP1);
                        lista.Add(g.EdgeP2);
                        // Lines add both endpoints and their midpoint. Example: (0,0,0)-(4,2,0)
                        // adds midpoint (2,1,0).
                        lista.Add(new Point3D(
                            (g.EdgeP1.X + g.EdgeP2.X) / 2.0,
                            (g.EdgeP1.Y + g.EdgeP2.Y) / 2.0,
                            (g.EdgeP1.Z + g.EdgeP2.Z) / 2.0));
                    }
                    else if (g.Type == "Ponto")
                    {
                        lista.Add(g.Center);
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Aplica o mesmo snap usado no criador de geometria, mas excluindo a geometria
        /// que esta sendo arrastada (para evitar auto-snap).
        /// </summary>
        private Point3D? SnapToNearestReferenceExcluindo(Point3D posicao, SketchGeometryEntry geoExcluida)
        {
            // With no reference points there is nothing to snap to, so the result is null.
            List<Point3D> refPoints = ColetarPontosDeReferenciaExcluindo(geoExcluida);
            if (refPoints.Count == 0)
            {
                return null;
            }

            double tol = CalcSnapTolerance();
            double closestDist = double.MaxValue;
            Point3D? snap = null;

            // The nearest point strictly inside the tolerance wins, and on an exact tie the
            // earlier one stays. Example: tol 0.5 with distances 0.6, 0.3 and 0.2 picks the third;
            // 0.6 is out of range.
            for (int i = 0; i < refPoints.Count; i++)
            {
                double d = (refPoints[i] - posicao).Length;
                if (d < tol && d < closestDist)
                {
                    closestDist = d;
                    snap = refPoints[i];
                }
            }

            return snap;
        }

        private void AtualizarSnapIndicatorDuranteDrag(Point3D hitOnPlane)
        {
            // Only a free endpoint drag shows an indicator. Otherwise any marker is cleared.
            if (!_lineDragEndpointIsFree || _lineDragGeo == null)
            {
                LimparSnapIndicator();
                return;
            }

            Point3D? snap = SnapToNearestReferenceExcluindo(hitOnPlane, _lineDragGeo);
            if (snap == null)
            {
                LimparSnapIndicator();
                return;
            }

            // If the snap target matches the last one, the existing marker is kept rather than
            // rebuilt on every mouse move.
            if (_lastSnapPoint != null && ArePointsEqual(_lastSnapPoint.Value, snap.Value))
            {
                return;
            }

            // The old marker is cleared before the new one is created, so the viewport holds at
            // most one indicator.
            LimparSnapIndicator();
            _lastSnapPoint = snap;

            _snapIndicatorMarker = new PointsVisual3D();
            _snapIndicatorMarker.Color = SnapIndicatorColor;
            _snapIndicatorMarker.Size = SnapIndicatorSize;
            _snapIndicatorMarker.Points.Add(snap.Value);
            viewport.Children.Add(_snapIndicatorMarker);
        }

        /// <summary>
        /// Tenta iniciar o arraste de um ponto da linha selecionada quando o usuario
        /// clica diretamente em um dos pontos caracteristicos.
        /// </summary>
        private bool TentarIniciarLineDrag(Point pos)
        {
            // A drag can start only with a line selected and its sketch known. A false return lets
            // the click be handled elsewhere.
            if (!_hasSelectedLine || _selectedLineGeo == null || _selectedLineSketch == null)
            {
                return false;
            }

            SketchGeometryEntry geo = _selectedLineGeo;
            SketchEntry sketch = _selectedLineSketch;

            // A line locked as a whole can't be dragged at any point.
            if (geo.IsLocked)
            {
                return false;
            }

            // The sketch plane is required because the mouse position is mapped onto it.
            if (sketch.LinkedPlane == null)
            {
                return false;
            }

            PlaneComponents pc;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out pc))
            {
                return false;
            }

            // Raio a partir do mouse.
            Ray3D? rayNullable = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            // With no ray from the screen point, no drag starts.
            if (rayNullable == null)
            {
                return false;
            }
            Ray3D ray = rayNullable.Value;

            Plane3D planoSketch = new Plane3D(pc.Origin, pc.Normal);
            // If the ray misses the sketch plane, no drag starts.
            Point3D? hitNullable = planoSketch.IntersectRay(ray);
            if (hitNullable == null)
            {
                return false;
            }
            Point3D hit = hitNullable.Value;

            // Tolerancia de proximidade ao ponto caracteristico.
            double tol = CalcLineDragTolerance();

            Point3D p1 = geo.EdgeP1;
            Point3D p2 = geo.EdgeP2;
            Point3D mid = new Point3D(
                (p1.X + p2.X) / 2.0,
                (p1.Y + p2.Y) / 2.0,
                (p1.Z + p2.Z) / 2.0);

            double d1 = (hit - p1).Length;
            double d2 = (hit - p2).Length;
            double dm = (hit - mid).Length;

            // P1, P2 and the midpoint are tested in that order with strict comparisons, so the
            // nearest one within tolerance wins and on a tie the earlier one stays. Example: tol
            // 0.5, d1 0.4, d2 0.7, dm 0.3 picks "Mid".
            string escolhido = null;
            double melhorDist = double.MaxValue;

            if (d1 < tol && d1 < melhorDist)
            {
                melhorDist = d1;
                escolhido = "P1";
            }
            if (d2 < tol && d2 < melhorDist)
            {
                melhorDist = d2;
                escolhido = "P2";
            }
            if (dm < tol && dm < melhorDist)
            {
                melhorDist = dm;
                escolhido = "Mid";
            }

            if (escolhido == null)
            {
                return false;
            }

            // Verifica se o ponto escolhido esta bloqueado.
            if (PontoEstaBloqueado(geo, escolhido))
            {
                return false;
            }

            // The original endpoints and the start hit are kept because a midpoint drag measures
            // its offset from them, not from the previous move.
            _isDraggingLinePoint = true;
            _lineDragPointType = escolhido;
            _lineDragGeo = geo;
            _lineDragSketch = sketch;
            _lineDragOrigP1 = p1;
            _lineDragOrigP2 = p2;
            _lineDragStartHit = hit;

            // Only an endpoint that touches no other geometry at drag start counts as free and may
            // snap. The midpoint is never free. A connected endpoint moves without snapping and
            // carries its partners through propagation.
            _lineDragEndpointIsFree = false;
            if (escolhido == "P1")
            {
                _lineDragEndpointIsFree = !PontoEstaVinculado(p1, geo);
            }
            else if (escolhido == "P2")
            {
                _lineDragEndpointIsFree = !PontoEstaVinculado(p2, geo);
            }

            // The current camera flags are saved so FinalizarLineDrag restores them exactly
            // instead of forcing them on.
            _lineDragPrevIsZoomEnabled = viewport.IsZoomEnabled;
            _lineDragPrevIsPanEnabled = viewport.IsPanEnabled;
            _lineDragPrevIsRotationEnabled = viewport.IsRotationEnabled;

            viewport.IsZoomEnabled = false;
            viewport.IsPanEnabled = false;
            viewport.IsRotationEnabled = false;

            // The viewport captures the mouse, so move and release events reach it even when the
            // cursor leaves it.
            viewport.CaptureMouse();
            return true;
        }

        private void ProcessarLineDragMove(Point pos)
        {
            // Moves outside a drag, or with missing drag state, plane or hit, are ignored without
            // changing anything.
            if (!_isDraggingLinePoint)
            {
                return;
            }

            if (_lineDragGeo == null || _lineDragSketch == null)
            {
                return;
            }

            if (_lineDragSketch.LinkedPlane == null)
            {
                return;
            }

            PlaneComponents pc;
            if (!_planeComponents.TryGetValue(_lineDragSketch.LinkedPlane, out pc))
            {
                return;
            }

            Ray3D? rayNullable = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (rayNullable == null)
            {
                return;
            }
            Ray3D ray = rayNullable.Value;

            Plane3D planoSketch = new Plane3D(pc.Origin, pc.Normal);
            Point3D? hit0 = planoSketch.IntersectRay(ray);
            if (hit0 == null)
            {
                return;
            }
            Point3D hit = hit0.Value;

            // Either Shift key turns on the orthogonal constraint.
            bool shiftPressionado = Keyboard.IsKeyDown(Key.LeftShift) ||
                                    Keyboard.IsKeyDown(Key.RightShift);

            if (_lineDragPointType == "P1")
            {
                Point3D p1 = _lineDragGeo.EdgeP1;
                Point3D fixedEnd = _lineDragGeo.EdgeP2;
                Point3D newP1 = hit;

                if (_lineDragEndpointIsFree)
                {
                    // The indicator is updated from the raw hit, and the same snap search is then
                    // run again to get the point actually used.
                    AtualizarSnapIndicatorDuranteDrag(hit);
                    Point3D? snapped = SnapToNearestReferenceExcluindo(hit, _lineDragGeo);
                    if (snapped != null)
                    {
                        newP1 = snapped.Value;
                    }
                }

                // Shift is applied after snapping, so it can pull a snapped point off its
                // reference to keep the line orthogonal to the fixed end.
                if (shiftPressionado)
                {
                    newP1 = RestringirPontoOrtogonal(fixedEnd, newP1, pc.U, pc.V);
                }

                _lineDragGeo.EdgeP1 = newP1;
                // The delta is measured from the endpoint's position before this move, not from
                // the drag start, so coincident geometry follows step by step. Example: P1 moves
                // from (1,0,0) to (1.5,0,0), so every unlocked point within 1e-06 of (1,0,0) also
                // shifts by (0.5,0,0).
                Vector3D deltaP1 = newP1 - p1;
                PropagarMovimentoPonto(p1, deltaP1, _lineDragGeo);
            }
            else if (_lineDragPointType == "P2")
            {
                Point3D p2 = _lineDragGeo.EdgeP2;
                Point3D fixedEnd = _lineDragGeo.EdgeP1;
                Point3D newP2 = hit;

                if (_lineDragEndpointIsFree)
                {
                    AtualizarSnapIndicatorDuranteDrag(hit);
                    Point3D? snapped = SnapToNearestReferenceExcluindo(hit, _lineDragGeo);
                    if (snapped != null)
                    {
                        newP2 = snapped.Value;
                    }
                }

                if (shiftPressionado)
                {
                    newP2 = RestringirPontoOrtogonal(fixedEnd, newP2, pc.U, pc.V);
                }

                _lineDragGeo.EdgeP2 = newP2;
                Vector3D deltaP2 = newP2 - p2;
                PropagarMovimentoPonto(p2, deltaP2, _lineDragGeo);
            }
            else if (_lineDragPointType == "Mid")
            {
                // The total mouse offset since the drag started is added to the saved endpoints,
                // so the line moves rigidly. Example: start hit (0,0,0), hit (1,2,0), originals
                // (0,0,0) and (4,0,0) give (1,2,0) and (5,2,0).
                Vector3D dragUV = hit - _lineDragStartHit;

                Point3D newP1 = new Point3D(_lineDragOrigP1.X + dragUV.X,
                                            _lineDragOrigP1.Y + dragUV.Y,
                                            _lineDragOrigP1.Z + dragUV.Z);
                Point3D newP2 = new Point3D(_lineDragOrigP2.X + dragUV.X,
                                            _lineDragOrigP2.Y + dragUV.Y,
                                            _lineDragOrigP2.Z + dragUV.Z);

                Point3D oldP1 = _lineDragGeo.EdgeP1;
                Point3D oldP2 = _lineDragGeo.EdgeP2;

                _lineDragGeo.EdgeP1 = newP1;
                _lineDragGeo.EdgeP2 = newP2;

                // Each endpoint passes its own step since the previous move to the geometry that
                // touches it.
                Vector3D deltaP1 = newP1 - oldP1;
                Vector3D deltaP2 = newP2 - oldP2;

                PropagarMovimentoPonto(oldP1, deltaP1, _lineDragGeo);
                PropagarMovimentoPonto(oldP2, deltaP2, _lineDragGeo);
            }

            // The dragged sketch is redrawn here. Other sketches changed by propagation are
            // redrawn inside PropagarMovimentoPonto.
            ReconstruirVisuaisEsboco(_lineDragSketch);
            AtualizarLeaderLinesMIParaGeometria(_lineDragGeo, _lineDragSketch);
            AtualizarLineSelectionVisuals();
        }

        private void FinalizarLineDrag()
        {
            // A call outside a drag does nothing, so repeated release handling is harmless.
            if (!_isDraggingLinePoint)
            {
                return;
            }

            _isDraggingLinePoint = false;
            _lineDragEndpointIsFree = false;
            LimparSnapIndicator();

            viewport.IsZoomEnabled = _lineDragPrevIsZoomEnabled;
            viewport.IsPanEnabled = _lineDragPrevIsPanEnabled;
            viewport.IsRotationEnabled = _lineDragPrevIsRotationEnabled;

            // An error while releasing mouse capture is ignored so cleanup continues.
            try
            {
                viewport.ReleaseMouseCapture();
            }
            catch
            {
            }

            if (_lineDragGeo != null)
            {
                // The log records the final line length to six decimals and labels a midpoint drag
                // as a translation.
                double comp = (_lineDragGeo.EdgeP2 - _lineDragGeo.EdgeP1).Length;
                RegistrarAcao("Geometria",
                    string.Format("{0} movida ({1}) — Comp={2:0.######}",
                        _lineDragGeo.Name,
                        _lineDragPointType == "Mid" ? "translacao" : _lineDragPointType,
                        comp));
            }

            // Drag state is cleared only after the log, which still reads it.
            _lineDragGeo = null;
            _lineDragSketch = null;
            _lineDragPointType = null;

            PopulateDesignTree();
        }

        /// <summary>
        /// Propaga o movimento de um ponto para todas as outras geometrias que compartilham
        /// o mesmo ponto (mesma posicao de referencia ate a tolerancia).
        /// </summary>
        private void PropagarMovimentoPonto(Point3D pontoOriginal, Vector3D delta, SketchGeometryEntry geoOrigem)
        {
            // A step shorter than 1e-12 moves nothing and redraws nothing, as when the mouse lands
            // on the same plane point.
            if (delta.Length < 1e-12)
            {
                return;
            }

            // The set ensures each affected sketch is redrawn once, however many of its geometries
            // moved.
            HashSet<SketchEntry> sketchesAfetadas = new HashSet<SketchEntry>();

            foreach (SketchEntry outro in _sketches)
            {
                if (!outro.IsVisible)
                {
                    continue;
                }

                foreach (SketchGeometryEntry g in outro.Geometries)
                {
                    if (g == geoOrigem) continue;
                    if (!g.IsVisible) continue;
                    // Geometry locked as a whole is never moved. The checks below also leave
                    // locked endpoints and locked centers in place.
                    if (g.IsLocked) continue;

                    bool alterou = false;

                    // Both endpoints are tested separately, so a line with both ends at the moved
                    // point has both shifted.
                    if (g.Type == "Linha")
                    {
                        if (!g.LockedP1 && ArePointsClose(g.EdgeP1, pontoOriginal, 1e-06))
                        {
                            g.EdgeP1 = new Point3D(
                                g.EdgeP1.X + delta.X,
                                g.EdgeP1.Y + delta.Y,
                                g.EdgeP1.Z + delta.Z);
                            alterou = true;
                        }
                        if (!g.LockedP2 && ArePointsClose(g.EdgeP2, pontoOriginal, 1e-06))
                        {
                            g.EdgeP2 = new Point3D(
                                g.EdgeP2.X + delta.X,
                                g.EdgeP2.Y + delta.Y,
                                g.EdgeP2.Z + delta.Z);
                            alterou = true;
                        }
                    }
                    else if (g.Type == "Circunferencia")
                    {
                        // A circle with a locked center is skipped entirely, including its
                        // quadrant points.
                        if (g.LockedCenter)
                        {
                            continue;
                        }

                        // A moved center or quadrant point translates the whole circle and leaves
                        // its radius unchanged.
                        if (ArePointsClose(g.Center, pontoOriginal, 1e-06))
                        {
                            g.Center = new Point3D(
                                g.Center.X + delta.X,
                                g.Center.Y + delta.Y,
                                g.Center.Z + delta.Z);
                            alterou = true;
                        }

                        PlaneComponents pc;
                        // The quadrant test runs only if the center did not already match, so a
                        // circle never moves twice in one call.
                        if (!alterou && outro.LinkedPlane != null && _planeComponents.TryGetValue(outro.LinkedPlane, out pc))
                        {
                            double r = g.Radius;
                            Point3D gU = g.Center + pc.U * r;
                            Point3D gUn = g.Center - pc.U * r;
                            Point3D gV = g.Center + pc.V * r;
                            Point3D gVn = g.Center - pc.V * r;

                            if (ArePointsClose(gU, pontoOriginal, 1e-06) ||
                                ArePointsClose(gUn, pontoOriginal, 1e-06) ||
                                ArePointsClose(gV, pontoOriginal, 1e-06) ||
                                ArePointsClose(gVn, pontoOriginal, 1e-06))
                            {
                                g.Center = new Point3D(
                                    g.Center.X + delta.X,
                                    g.Center.Y + delta.Y,
                                    g.Center.Z + delta.Z);
                                alterou = true;
                            }
                        }
                    }
                    else if (g.Type == "Ponto")
                    {
                        if (ArePointsClose(g.Center, pontoOriginal, 1e-06))
                        {
                            g.Center = new Point3D(
                                g.Center.X + delta.X,
                                g.Center.Y + delta.Y,
                                g.Center.Z + delta.Z);
                            alterou = true;
                        }
                    }

                    // Propagation goes one level deep: geometry moved here does not pass the
                    // movement on to what touches it.
                    if (alterou)
                    {
                        sketchesAfetadas.Add(outro);
                    }
                }
            }

            foreach (SketchEntry s in sketchesAfetadas)
            {
                ReconstruirVisuaisEsboco(s);
            }
        }

        /// <summary>
        /// Each axis is compared on its own with a strict bound, so the region is a box, not a
        /// sphere. Example: tol 1e-06 with a difference of 5e-07 on every axis counts as close.
        /// </summary>
        private bool ArePointsClose(Point3D a, Point3D b, double tol)
        {
            return Math.Abs(a.X - b.X) < tol &&
                   Math.Abs(a.Y - b.Y) < tol &&
                   Math.Abs(a.Z - b.Z) < tol;
        }

        private void AtualizarLineSelectionVisuals()
        {
            // Without a selected line there is nothing to redraw.
            if (!_hasSelectedLine || _selectedLineGeo == null)
            {
                return;
            }

            // The old markers and overlay are removed first, so repeated calls during a drag don't
            // stack visuals.
            RemoverMarcadoresDoViewport(_lineSelectionMarkers);

            if (_lineSelectionOverlay != null)
            {
                if (viewport.Children.Contains(_lineSelectionOverlay))
                {
                    viewport.Children.Remove(_lineSelectionOverlay);
                }
                _lineSelectionOverlay = null;
            }

            // The overlay is rebuilt from the current endpoints using the circle highlight color
            // and thickness.
            _lineSelectionOverlay = new LinesVisual3D();
            _lineSelectionOverlay.Color = CircleHighlightColor;
            _lineSelectionOverlay.Thickness = CircleHighlightThickness;
            _lineSelectionOverlay.Points.Add(_selectedLineGeo.EdgeP1);
            _lineSelectionOverlay.Points.Add(_selectedLineGeo.EdgeP2);
            viewport.Children.Add(_lineSelectionOverlay);

            CriarMarcadoresLinha(_selectedLineGeo.EdgeP1, _selectedLineGeo.EdgeP2, _lineSelectionMarkers);
        }
    }
}
