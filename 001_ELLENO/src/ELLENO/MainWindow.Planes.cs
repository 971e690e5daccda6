/*
 * Manages editable planes in the 3D viewport. Each plane is a PlaneComponents record, keyed by its
 * ModelVisual3D in _planeComponents and listed in _planeMeshes, holding origin, axes U, V and
 * Normal, four independent half-extents and accumulated angles. Context-menu dialogs change a
 * record and then request a rebuild, which removes the plane's visuals from _planeVisualRoot and
 * recreates the translucent quad, grid, corner handles and edge-midpoint handles from four
 * corners. For a linked plane the rebuild compares the origin with the link's LastOrigin and
 * shifts linked STLs and sketches by the difference. A separate path redraws the working plane
 * held in the _plane* fields, and the parallel-plane commands copy a parent's axes and extents
 * into those fields or into an existing record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MySql.Data.MySqlClient;

using HelixToolkit.Wpf;
using Microsoft.Win32;




namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stores four independent half-extents on the plane's record and redraws it, so a plane
        /// can extend further on one side; HalfUPos 3 with HalfUNeg 1 spans 4 units of U, with the
        /// origin 1 unit from the negative edge. Returns with no change when the mesh is null or
        /// has no record in _planeComponents.
        /// </summary>
        private void RebuildSpecificPlaneFromIndividualExtents(ModelVisual3D planoMesh,
            double halfUPos, double halfUNeg, double halfVPos, double halfVNeg)
        {
            if (planoMesh == null) return;
            if (!_planeComponents.TryGetValue(planoMesh, out var comps)) return;

            comps.HalfUPos = halfUPos;
            comps.HalfUNeg = halfUNeg;
            comps.HalfVPos = halfVPos;
            comps.HalfVNeg = halfVNeg;

            // The values are written to comps first because RebuildPlaneVisuals reads the extents
            // from the record, not from these arguments.
            RebuildPlaneVisuals(planoMesh, comps);
        }

        /// <summary>
        /// Recreates every visual of one registered plane from its PlaneComponents, then syncs
        /// linked STLs and sketches. The caller must update comps beforehand. The same
        /// ModelVisual3D is reused, so its key in _planeComponents and its slot in _planeMeshes
        /// stay valid.
        /// </summary>
        private void RebuildPlaneVisuals(ModelVisual3D planoMesh, PlaneComponents comps)
        {
            // REMOVE tudo do viewport sem tocar nos dicionários
            RemoverPlanoComponentesDoViewport(planoMesh, comps);
            // The handle lists are emptied after the old spheres leave the viewport, so the record
            // holds only the handles made below, and stale spheres drop out of EdgeOrientation.
            comps.CornerSpheres.Clear();
            comps.EdgeSpheres.Clear();
            comps.EdgeOrientation.Clear();

            // Usa os independentes para calcular os 4 cantos
            var c0 = comps.Origin + comps.U * comps.HalfUPos + comps.V * comps.HalfVPos;
            var c1 = comps.Origin - comps.U * comps.HalfUNeg + comps.V * comps.HalfVPos;
            var c2 = comps.Origin - comps.U * comps.HalfUNeg - comps.V * comps.HalfVNeg;
            var c3 = comps.Origin + comps.U * comps.HalfUPos - comps.V * comps.HalfVNeg;

            // Corners go round the quad in order: c0 is +U/+V, c1 −U/+V, c2 −U/−V and c3 +U/−V.
            // With Origin (0,0,0), U (1,0,0), V (0,1,0), HalfUPos 2, HalfUNeg 1, HalfVPos 3 and
            // HalfVNeg 1 they are (2,3,0), (−1,3,0), (−1,−1,0) and (2,−1,0).
            var mb = new MeshBuilder();
            mb.AddQuad(c0, c1, c2, c3);

            // An existing GeometryModel3D is kept and only its Geometry is swapped. A new one gets
            // the translucent material as both front and back material, so the quad renders from
            // either side.
            var geom = planoMesh.Content as GeometryModel3D;
            if (geom == null)
            {
                geom = new GeometryModel3D();
                geom.Material = CriarMaterialPlanoTranslucido();
                geom.BackMaterial = geom.Material;
                planoMesh.Content = geom;
            }

            geom.Geometry = mb.ToMesh();

            // Grid com os 4 independentes
            var grid = CriarGridPlano(comps.Origin, comps.U, comps.V,
                comps.HalfUPos, comps.HalfUNeg, comps.HalfVPos, comps.HalfVNeg);
            _planeVisualRoot.Children.Add(grid);
            comps.Grid = grid;

            var cornerMat = MaterialHelper.CreateMaterial(Color.FromRgb(255, 200, 0));
            // One radius serves both corner and edge handles, so every handle of the plane has the
            // same size.
            double r = CalcSphereRadius();

            foreach (var corner in new[] { c0, c1, c2, c3 })
            {
                var sphere = CriarEsferaPlano(corner, r, cornerMat);
                _planeVisualRoot.Children.Add(sphere);
                comps.CornerSpheres.Add(sphere);
            }

            var edgeMat = MaterialHelper.CreateMaterial(Color.FromRgb(255, 200, 0));
            // Each midpoint comes paired with an orientation value, stored in EdgeOrientation
            // under the sphere so it can be looked up from the handle alone.
            var midpoints = CalcularPontosMedianosArestas(c0, c1, c2, c3);

            foreach (var mp in midpoints)
            {
                var sphere = CriarEsferaPlano(mp.Item1, r, edgeMat);
                _planeVisualRoot.Children.Add(sphere);
                comps.EdgeSpheres.Add(sphere);
                comps.EdgeOrientation[sphere] = mp.Item2;
            }

            // The plane mesh is added after its grid and handles, so it ends up last among this
            // plane's entries in _planeVisualRoot.
            _planeVisualRoot.Children.Add(planoMesh);

            // --- SINCRONIZAÇÃO DE PLANOS VINCULADOS ---
            if (IsPlaneLinked(planoMesh))
            {
                var pLink = GetPlaneLink(planoMesh);
                if (pLink != null)
                {
                    // Calcula o deslocamento em relação ao LastOrigin
                    Vector3D delta = comps.Origin - pLink.LastOrigin;
                    
                    // Tiny offsets are not lost: below 0.0001 LastOrigin stays put, so repeated
                    // small moves add up until their sum passes the threshold. Rotation, tilt and
                    // resize leave Origin unchanged, so for them delta is zero and nothing is
                    // translated.
                    if (delta.Length > 0.0001)
                    {
                        // STLs vinculados seguem o plano
                        ApplyLinkedPlaneTranslationToStl(delta, planoMesh);
                        
                        // Sketches do plano seguem o mesmo deslocamento
                        ApplySketchTranslationForPlane(planoMesh, delta);
                        
                        // Atualiza o LastOrigin para o próximo cálculo
                        pLink.LastOrigin = comps.Origin;
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the working plane from the _plane* fields with equal halves on each side; halfU
        /// 2 and halfV 1 give a 4 by 2 quad centred on _planeOrigin. Unlike RebuildPlaneVisuals it
        /// builds a fresh ModelVisual3D and does not touch _planeComponents.
        /// </summary>
        private void RebuildPlaneFromExtents(double halfU, double halfV)
        {
            _planeHalfU = halfU;
            _planeHalfV = halfV;

            // The independent halves are reset to the symmetric values because the corners and
            // grid below are built from them.
            _planeHalfUPos = halfU;
            _planeHalfUNeg = halfU;
            _planeHalfVPos = halfV;
            _planeHalfVNeg = halfV;

            if (_planeGrid != null && _planeVisualRoot != null &&
                _planeVisualRoot.Children.Contains(_planeGrid))
            {
                _planeVisualRoot.Children.Remove(_planeGrid);
            }
            _planeGrid = null;

            foreach (var s in _planeCornerSpheres)
            {
                if (_planeVisualRoot != null && _planeVisualRoot.Children.Contains(s))
                    _planeVisualRoot.Children.Remove(s);
            }
            _planeCornerSpheres.Clear();

            foreach (var s in _planeEdgeSpheres)
            {
                if (_planeVisualRoot != null && _planeVisualRoot.Children.Contains(s))
                    _planeVisualRoot.Children.Remove(s);
            }
            _planeEdgeSpheres.Clear();

            // The last entry of _planeMeshes is taken as the working plane's previous visual and
            // replaced; with an empty list the new visual is only appended.
            if (_planeMeshes.Count > 0)
            {
                var last = _planeMeshes[_planeMeshes.Count - 1];
                if (_planeVisualRoot.Children.Contains(last))
                    _planeVisualRoot.Children.Remove(last);
                _planeMeshes.Remove(last);
            }

            // Same corner layout as in RebuildPlaneVisuals, built from the working-plane fields
            // instead of a record.
            var c0 = _planeOrigin + _planeU * _planeHalfUPos + _planeV * _planeHalfVPos;
            var c1 = _planeOrigin - _planeU * _planeHalfUNeg + _planeV * _planeHalfVPos;
            var c2 = _planeOrigin - _planeU * _planeHalfUNeg - _planeV * _planeHalfVNeg;
            var c3 = _planeOrigin + _planeU * _planeHalfUPos - _planeV * _planeHalfVNeg;

            var mb = new MeshBuilder();
            mb.AddQuad(c0, c1, c2, c3);

            var newQuad = new GeometryModel3D();
            newQuad.Geometry = mb.ToMesh();
            newQuad.Material = CriarMaterialPlanoTranslucido();
            newQuad.BackMaterial = newQuad.Material;

            var newPlaneVisual = new ModelVisual3D();
            newPlaneVisual.Content = newQuad;

            // Usa os 4 independentes no grid
            var newGrid = CriarGridPlano(_planeOrigin, _planeU, _planeV,
                _planeHalfUPos, _planeHalfUNeg, _planeHalfVPos, _planeHalfVNeg);
            _planeVisualRoot.Children.Add(newGrid);
            _planeGrid = newGrid;

            double r = CalcSphereRadius();
            var cornerMat = MaterialHelper.CreateMaterial(Color.FromRgb(255, 200, 0));

            foreach (var corner in new[] { c0, c1, c2, c3 })
            {
                var s = CriarEsferaPlano(corner, r, cornerMat);
                _planeVisualRoot.Children.Add(s);
                _planeCornerSpheres.Add(s);
            }

            var edgeMat = MaterialHelper.CreateMaterial(Color.FromRgb(255, 200, 0));
            var midpoints = CalcularPontosMedianosArestas(c0, c1, c2, c3);
            foreach (var mp in midpoints)
            {
                var s = CriarEsferaPlano(mp.Item1, r, edgeMat);
                _planeVisualRoot.Children.Add(s);
                _planeEdgeSpheres.Add(s);
                // _edgeOrientation is the shared map for the working plane's edge handles, keyed
                // by sphere like each record's EdgeOrientation.
                _edgeOrientation[s] = mp.Item2;
            }

            _planeVisualRoot.Children.Add(newPlaneVisual);
            // Appending here keeps the list in step with the viewport, so the next call finds this
            // visual as the last entry and replaces it.
            _planeMeshes.Add(newPlaneVisual);
        }

        /// <summary>
        /// Builds and opens the right-click menu for a registered plane; a mesh with no record gets
        /// no menu. The handlers share comps by reference, so they see later edits, but planeName
        /// is fixed when the menu is built.
        /// </summary>
        private void MostrarContextMenuPlano(ModelVisual3D planeMesh, MouseButtonEventArgs e)
        {
            if (!_planeComponents.TryGetValue(planeMesh, out var comps))
                return;

            // The position in _planeMeshes drives the display name; a mesh missing from the list
            // gives −1 here.
            int planeIndex = _planeMeshes.IndexOf(planeMesh);
            string planeName = GetPlaneDisplayName(planeIndex);

            var cm = new System.Windows.Controls.ContextMenu();

            var miMove = new System.Windows.Controls.MenuItem { Header = "Mover Plano..." };
            miMove.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Move);
            miMove.Click += (s, ev) =>
            {
                var posWin = new EditPlanePositionWindow(
                    comps.Origin.X, comps.Origin.Y, comps.Origin.Z)
                { Owner = this };

                if (posWin.ShowDialog() == true && posWin.Confirmed)
                {
                    // The old origin is kept so the displacement can be computed after the dialog
                    // values are applied; moving from (0,0,0) to (10,0,5) gives (10,0,5).
                    Point3D oldOrigin = comps.Origin;

                    comps.Origin = new Point3D(posWin.PositionX, posWin.PositionY, posWin.PositionZ);
                    Vector3D deslocamento = comps.Origin - oldOrigin;

                    // The rebuild is passed the mean of each pair of halves; HalfUPos 3 and
                    // HalfUNeg 1 pass 2.
                    double halfU = (comps.HalfUPos + comps.HalfUNeg) / 2.0;
                    double halfV = (comps.HalfVPos + comps.HalfVNeg) / 2.0;
                    RebuildSpecificPlaneFromExtents(planeMesh, halfU, halfV);

                    // Planos não vinculados movem seus Sketches aqui
                    if (!IsPlaneLinked(planeMesh) && deslocamento.Length > 0.0001)
                    {
                        // Linked planes skip this call, since RebuildPlaneVisuals shifts the
                        // sketches of a linked plane by its offset from LastOrigin.
                        ApplySketchTranslationForPlane(planeMesh, deslocamento);
                    }

                    RegistrarAcao("Plano", planeName + " movido");
                    PopulateDesignTree();
                }
            };
            cm.Items.Add(miMove);

            // Rotacionar via dialog (variação direta sem drag)
            var miRotate = new System.Windows.Controls.MenuItem { Header = "Rotacionar Plano..." };
            miRotate.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Rotate);
            miRotate.Click += (s, ev) =>
            {
                RotacionarPlanoViaDialog(planeMesh, comps, planeName);
            };
            cm.Items.Add(miRotate);

            var miResize = new System.Windows.Controls.MenuItem { Header = "Editar Tamanho..." };
            miResize.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Resize);
            miResize.Click += (s, ev) =>
            {
                // The dialog works in full sizes, the sum of both halves, and its result is split
                // evenly. Halves 3 and 1 show as 4 and come back as 2 and 2, so a resize recentres
                // an off-centre plane on its origin.
                double anchoAtual = comps.HalfUPos + comps.HalfUNeg;
                double altoAtual = comps.HalfVPos + comps.HalfVNeg;

                var editWin = new EditPlaneSizeWindow(anchoAtual, altoAtual)
                { Owner = this };

                if (editWin.ShowDialog() == true && editWin.Confirmed)
                {
                    double halfU = editWin.TamanhoU / 2.0;
                    double halfV = editWin.TamanhoV / 2.0;

                    comps.HalfUPos = halfU;
                    comps.HalfUNeg = halfU;
                    comps.HalfVPos = halfV;
                    comps.HalfVNeg = halfV;

                    RebuildSpecificPlaneFromExtents(planeMesh, halfU, halfV);
                    RegistrarAcao("Plano", planeName + " tamanho alterado");
                    PopulateDesignTree();
                }
            };
            cm.Items.Add(miResize);

            var miIncline = new System.Windows.Controls.MenuItem { Header = "Editar Inclinacao..." };
            miIncline.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Rotate360);
            miIncline.Click += (s, ev) =>
            {
                InclinarPlanoViaDialog(planeMesh, comps, planeName);
            };
            cm.Items.Add(miIncline);

            cm.Items.Add(new System.Windows.Controls.Separator());

            // Visibility is read once, when the menu is built, from whether the mesh is a child of
            // _planeVisualRoot. The toggle acts on that snapshot.
            bool isVis = _planeVisualRoot != null && _planeVisualRoot.Children.Contains(planeMesh);

            var miToggle = new System.Windows.Controls.MenuItem
            {
                Header = isVis ? "Ocultar Plano" : "Mostrar Plano"
            };

            miToggle.Icon = CriarIconeMenuPlano(isVis ? FluentIcons.Common.Symbol.EyeOff : FluentIcons.Common.Symbol.Eye);

            miToggle.Click += (s, ev) =>
            {
                if (_planeVisualRoot == null) return;

                if (isVis)
                {
                    // Hiding removes only the visuals; the record and list entry stay, so showing
                    // the plane again can rebuild it from comps.
                    RemoverPlanoComponentesDoViewport(planeMesh, comps);
                    RegistrarAcao("Plano", planeName + " oculto");
                }
                else
                {
                    double halfU = (comps.HalfUPos + comps.HalfUNeg) / 2.0;
                    double halfV = (comps.HalfVPos + comps.HalfVNeg) / 2.0;
                    RebuildSpecificPlaneFromExtents(planeMesh, halfU, halfV);
                    RegistrarAcao("Plano", planeName + " visivel");
                }
                PopulateDesignTree();
            };
            cm.Items.Add(miToggle);

            cm.Items.Add(new System.Windows.Controls.Separator());

            AdicionarMenuVinculosPlano(cm, planeMesh, comps, planeName);

            cm.Items.Add(new System.Windows.Controls.Separator());

            var miDel = new System.Windows.Controls.MenuItem { Header = "Remover Plano" };
            miDel.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Delete);

            // System planes keep a delete item, but it is disabled and carries no handler.
            if (IsSystemPlane(planeMesh))
            {
                miDel.IsEnabled = false;
                miDel.Header = "Remover Plano (sistema)";
            }
            else
            {
                miDel.Click += (s, ev) =>
                {
                    // The STL link is dropped first, while the plane is still registered. Then its
                    // visuals, record and list entry go, and the selection is cleared if it
                    // pointed here.
                    RemoverVinculoDoPlano(planeMesh);

                    RemoverPlanoComponentesDoViewport(planeMesh, comps);
                    _planeComponents.Remove(planeMesh);
                    _planeMeshes.Remove(planeMesh);

                    if (_selectedPlaneMesh == planeMesh)
                        _selectedPlaneMesh = null;

                    RegistrarAcao("Plano", planeName + " removido");
                    PopulateDesignTree();
                };
            }
            cm.Items.Add(miDel);

            // The menu is anchored to the design tree but opens at the mouse position.
            cm.PlacementTarget = treeDesign;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Applies the angles typed in the dialog as a change from the stored totals. Stored
        /// RotationZ 30 and typed 45 give dZ 15, about 0.2618 rad inside AplicarRotacaoEuler.
        /// Fields left unchanged give zero deltas and no rotation.
        /// </summary>
        private void RotacionarPlanoViaDialog(ModelVisual3D planeMesh, PlaneComponents comps, string planeName)
        {
            // Abre o dialog usando os ângulos acumulados como referência
            var rotWin = new EditPlaneRotationWindow(comps.RotationX, comps.RotationY, comps.RotationZ)
            { Owner = this };

            if (rotWin.ShowDialog() != true || !rotWin.Confirmed)
                return;

            // Delta = diferença entre o novo valor digitado e o acumulado atual
            double dX = rotWin.RotationX - comps.RotationX;
            double dY = rotWin.RotationY - comps.RotationY;
            double dZ = rotWin.RotationZ - comps.RotationZ;

            // Centro geométrico usado como pivô
            Point3D geomCenter = GetPlaneGeometricCenter(planeMesh);

            // The pivot is read before the axes change, so linked STLs and sketches turn about the
            // plane's centre as it was before this edit. Origin itself is not changed by the
            // rotation.
            AplicarRotacaoEuler(comps, dX, dY, dZ);

            // Acumula
            comps.RotationX = rotWin.RotationX;
            // The stored angles record what was entered. The axes are the product of every
            // incremental rotation applied so far.
            comps.RotationY = rotWin.RotationY;
            comps.RotationZ = rotWin.RotationZ;

            double halfU = (comps.HalfUPos + comps.HalfUNeg) / 2.0;
            double halfV = (comps.HalfVPos + comps.HalfVNeg) / 2.0;
            RebuildSpecificPlaneFromExtents(planeMesh, halfU, halfV);

            // STLs follow only for linked planes, but the plane's sketches are rotated either way.
            if (IsPlaneLinked(planeMesh))
                ApplyLinkedPlaneEulerRotationToStl(dX, dY, dZ, geomCenter, planeMesh);

            // Rotaciona os Sketches vinculados
            ApplySketchEulerRotationForPlane(planeMesh, dX, dY, dZ, geomCenter);

            RegistrarAcao("Plano", planeName + " rotacionado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Tilts the plane about its own axes rather than the world axes. dX turns Normal and V
        /// about U, dY turns Normal and U about V, and dZ spins U and V about Normal. Each step
        /// uses axes already changed by the one before, so the X, Y, Z order matters.
        /// </summary>
        private void InclinarPlanoViaDialog(ModelVisual3D planeMesh, PlaneComponents comps, string planeName)
        {
            // Abre o dialog usando as inclinações acumuladas como referência
            var tiltWin = new EditPlaneInclinationWindow(
                comps.InclinationX, comps.InclinationY, comps.InclinationZ)
            { Owner = this };

            if (tiltWin.ShowDialog() != true || !tiltWin.Confirmed)
                return;

            // Delta = diferença entre o valor digitado e o acumulado atual
            double dX = tiltWin.InclinationX - comps.InclinationX;
            double dY = tiltWin.InclinationY - comps.InclinationY;
            double dZ = tiltWin.InclinationZ - comps.InclinationZ;

            // Centro geométrico usado como pivô
            Point3D geomCenter = GetPlaneGeometricCenter(planeMesh);

            // Aplica apenas a variação (rotação incremental)
            if (Math.Abs(dX) > 0.001)
            {
                // Degrees become radians, so 10 degrees is about 0.1745 rad. U is the axis here
                // and stays fixed in this step.
                double radA = dX * Math.PI / 180.0;
                comps.Normal = RotateVectorAroundAxis(comps.Normal, comps.U, radA);
                comps.V = RotateVectorAroundAxis(comps.V, comps.U, radA);
            }
            if (Math.Abs(dY) > 0.001)
            {
                double radB = dY * Math.PI / 180.0;
                comps.Normal = RotateVectorAroundAxis(comps.Normal, comps.V, radB);
                comps.U = RotateVectorAroundAxis(comps.U, comps.V, radB);
            }
            if (Math.Abs(dZ) > 0.001)
            {
                double radC = dZ * Math.PI / 180.0;
                comps.U = RotateVectorAroundAxis(comps.U, comps.Normal, radC);
                comps.V = RotateVectorAroundAxis(comps.V, comps.Normal, radC);
            }

            // Acumula os valores totais
            comps.InclinationX = tiltWin.InclinationX;
            comps.InclinationY = tiltWin.InclinationY;
            comps.InclinationZ = tiltWin.InclinationZ;

            double halfU = (comps.HalfUPos + comps.HalfUNeg) / 2.0;
            double halfV = (comps.HalfVPos + comps.HalfVNeg) / 2.0;
            RebuildSpecificPlaneFromExtents(planeMesh, halfU, halfV);

            // The same degree deltas and the centre taken before the tilt are passed to the STL
            // and sketch routines.
            if (IsPlaneLinked(planeMesh))
                ApplyLinkedPlaneEulerRotationToStl(dX, dY, dZ, geomCenter, planeMesh);

            // Rotaciona os Sketches vinculados
            ApplySketchEulerRotationForPlane(planeMesh, dX, dY, dZ, geomCenter);

            RegistrarAcao("Plano", planeName + " inclinacao alterada");
            PopulateDesignTree();
        }

        // Helper: aplica rotação Euler X→Y→Z incremental sem zerar os angulos acumulados
        private void AplicarRotacaoEuler(PlaneComponents comps, double dX, double dY, double dZ)
        {
            // Rotates Normal, U and V together about the world X, then Y, then Z axis, with angles
            // in degrees. Any delta of 0.001 degree or less is skipped, and each step acts on the
            // vectors produced by the previous one.
            if (Math.Abs(dX) > 0.001)
            {
                double rX = dX * Math.PI / 180.0;
                comps.Normal = RotateVectorAroundAxis(comps.Normal, new Vector3D(1, 0, 0), rX);
                comps.U = RotateVectorAroundAxis(comps.U, new Vector3D(1, 0, 0), rX);
                comps.V = RotateVectorAroundAxis(comps.V, new Vector3D(1, 0, 0), rX);
            }
            if (Math.Abs(dY) > 0.001)
            {
                double rY = dY * Math.PI / 180.0;
                comps.Normal = RotateVectorAroundAxis(comps.Normal, new Vector3D(0, 1, 0), rY);
                comps.U = RotateVectorAroundAxis(comps.U, new Vector3D(0, 1, 0), rY);
                comps.V = RotateVectorAroundAxis(comps.V, new Vector3D(0, 1, 0), rY);
            }
            if (Math.Abs(dZ) > 0.001)
            {
                double rZ = dZ * Math.PI / 180.0;
                comps.Normal = RotateVectorAroundAxis(comps.Normal, new Vector3D(0, 0, 1), rZ);
                comps.U = RotateVectorAroundAxis(comps.U, new Vector3D(0, 0, 1), rZ);
                comps.V = RotateVectorAroundAxis(comps.V, new Vector3D(0, 0, 1), rZ);
            }
        }

        /// <summary>
        /// Adds the link items to the menu. A linked plane gets unlink and edit; any other plane
        /// gets link.
        /// </summary>
        private void AdicionarMenuVinculosPlano(System.Windows.Controls.ContextMenu cm, ModelVisual3D planeMesh,
            PlaneComponents comps, string planeName)
        {
            if (IsPlaneLinked(planeMesh))
            {
                var miUnlink = new System.Windows.Controls.MenuItem { Header = "Desvincular STL" };
                miUnlink.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.LinkDismiss);
                miUnlink.Click += (s, ev) =>
                {
                    RemoverVinculoDoPlano(planeMesh);
                    RegistrarAcao("Vinculo", planeName + " desvinculado");
                    PopulateDesignTree();
                };
                cm.Items.Add(miUnlink);

                var miEditLink = new System.Windows.Controls.MenuItem { Header = "Editar Vinculos STL..." };
                miEditLink.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.LinkEdit);
                miEditLink.Click += (s, ev) =>
                {
                    // A name falls back to the file name when an STL has no Name. The indices
                    // chosen refer to positions in _stlModels.
                    var linkedStls = _stlModels.Select(stl => stl.Name ?? Path.GetFileName(stl.FilePath)).ToList();
                    var pLink = GetPlaneLink(planeMesh);
                    var currentIndices = pLink != null ? pLink.LinkedStlIndices : new List<int>();

                    // The callback lets the window highlight STLs while the user picks. The
                    // highlights are cleared after the dialog closes, whatever the outcome.
                    SelectStlsForLinkWindow win = new SelectStlsForLinkWindow(linkedStls, currentIndices, OnStlSelectionHighlightChanged);
                    win.Owner = this;
                    // An empty selection counts as a cancel, so this dialog never leaves an
                    // existing link with no STLs.
                    bool result = win.ShowDialog() == true && win.Confirmed && win.SelectedIndices.Count > 0;

                    LimparTodosStlHighlights();

                    if (result)
                    {
                        pLink.LinkedStlIndices = win.SelectedIndices;
                        RegistrarAcao("Vinculo", planeName + " vinculos atualizados");
                        PopulateDesignTree();
                    }
                };
                cm.Items.Add(miEditLink);
            }
            else
            {
                var miLink = new System.Windows.Controls.MenuItem { Header = "Vincular STL..." };
                miLink.Icon = CriarIconeMenuPlano(FluentIcons.Common.Symbol.Link);
                miLink.Click += (s, ev) =>
                {
                    // With no STLs loaded, a message is shown and no dialog opens.
                    if (_stlModels.Count == 0) { MessageBox.Show("Nenhum STL."); return; }

                    var linkedStls = _stlModels.Select(stl => stl.Name ?? Path.GetFileName(stl.FilePath)).ToList();
                    SelectStlsForLinkWindow win = new SelectStlsForLinkWindow(linkedStls, new List<int>(), OnStlSelectionHighlightChanged);
                    win.Owner = this;
                    bool result = win.ShowDialog() == true && win.Confirmed;

                    LimparTodosStlHighlights();

                    if (!result) return;

                    // LastOrigin and LastNormal start at the plane's current pose, so the first
                    // sync in RebuildPlaneVisuals measures movement from the moment of linking.
                    PlaneLink pLink = new PlaneLink
                    {
                        PlaneMesh = planeMesh,
                        LastOrigin = comps.Origin,
                        LastNormal = comps.Normal,
                        Name = planeName
                    };
                    // Unlike the edit path, a confirmed dialog with no STLs selected still adds a
                    // link.
                    pLink.LinkedStlIndices = win.SelectedIndices;
                    _linkedPlanes.Add(pLink);
                    RegistrarAcao("Vinculo", "STLs vinculados ao " + planeName);
                    PopulateDesignTree();
                };
                cm.Items.Add(miLink);
            }
        }

        /// <summary>
        /// Builds a regular-variant Fluent icon at font size 14 for a plane menu item.
        /// </summary>
        private FluentIcons.Wpf.SymbolIcon CriarIconeMenuPlano(FluentIcons.Common.Symbol simbolo)
        {
            return new FluentIcons.Wpf.SymbolIcon
            {
                Symbol = simbolo,
                IconVariant = FluentIcons.Common.IconVariant.Regular,
                FontSize = 14.0
            };
        }

        /// <summary>
        /// Starts collecting points for a new plane. Other active modes are switched off,
        /// previously picked points are discarded, RemoverConesPlano runs, and _isNewPlaneMode is
        /// raised.
        /// </summary>
        private void MenuNovoPlano_Click(object sender, RoutedEventArgs e)
        {
            DesativarTodosModosAtivos();
            _planePoints.Clear();
            RemoverConesPlano();
            _isNewPlaneMode = true;
            RegistrarAcao("Plano", "Novo plano iniciado");
        }

        /// <summary>
        /// Creates a plane parallel to the selected one by loading the working-plane fields and
        /// calling CriarPlanoQuad. The new origin is the parent origin shifted along the parent
        /// normal: origin (0,0,0), normal (0,0,1), distance 5 and side −1 give (0,0,−5).
        /// </summary>
        private void MenuCriarPlanoParalelo_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano pai."); return; }
            if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var parentComps))
            {
                MessageBox.Show("Plano invalido.");
                return;
            }

            // The dialog opens with distance 0 and side +1.
            var win = new CreateParallelPlaneWindow(0.0, 1) { Owner = this };
            if (win.ShowDialog() != true || !win.Confirmed) return;

            double distance = win.Distance;
            int sideSign = win.SideSign;

            Point3D offsetOrigin = parentComps.Origin + parentComps.Normal * (distance * sideSign);

            _planeOrigin = offsetOrigin;
            _planeNormal = parentComps.Normal;
            _planeU = parentComps.U;
            _planeV = parentComps.V;
            _planeHalfUPos = parentComps.HalfUPos;
            _planeHalfUNeg = parentComps.HalfUNeg;
            _planeHalfVPos = parentComps.HalfVPos;
            _planeHalfVNeg = parentComps.HalfVNeg;
            _planeDefined = true;

            CriarPlanoQuad();

            // The new plane is taken as the last entry of _planeMeshes. Parent, distance and side
            // are stored on its record only when that entry has one.
            if (_planeMeshes.Count > 0)
            {
                var newPlane = _planeMeshes[_planeMeshes.Count - 1];
                if (_planeComponents.TryGetValue(newPlane, out var comps))
                {
                    comps.ParentMesh = _selectedPlaneMesh;
                    comps.ParentDistance = distance;
                    comps.ParentSideSign = sideSign;
                }
                // Undo removes the new plane's visuals, record and list entry, and clears the
                // selection if it is that plane. It is registered only when the list was not
                // empty.
                PushUndo("Criar Plano Paralelo", () =>
                {
                    if (_planeComponents.TryGetValue(newPlane, out var c2))
                    {
                        RemoverPlanoComponentesDoViewport(newPlane, c2);
                        _planeComponents.Remove(newPlane);
                    }
                    _planeMeshes.Remove(newPlane);
                    if (_selectedPlaneMesh == newPlane) _selectedPlaneMesh = null;
                    PopulateDesignTree();
                });
            }

            RegistrarAcao("Plano", "Plano paralelo criado");
            PopulateDesignTree();
        }

        /// <summary>
        /// Realigns the selected plane to another plane's axes while keeping its geometric centre
        /// and its four half-extents, and records that plane as its parent.
        /// </summary>
        private void MenuDeixarPlanoParalelo_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano."); return; }
            if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comps)) return;

            int planeIndex = _planeMeshes.IndexOf(_selectedPlaneMesh);
            string planeName = GetPlaneDisplayName(planeIndex);

            var win = new MakePlaneParallelWindow(planeName);
            win.Owner = this;
            if (win.ShowDialog() != true || !win.Confirmed)
                return;

            // The window's index is used directly in _planeMeshes; an out-of-range value ends the
            // command with no change.
            int selectedIndex = win.SelectedSystemPlaneIndex;
            if (selectedIndex < 0 || selectedIndex >= _planeMeshes.Count)
                return;

            var systemPlaneMesh = _planeMeshes[selectedIndex];
            if (!_planeComponents.TryGetValue(systemPlaneMesh, out var systemComps))
                return;

            // Calcula o centro geométrico atual do plano e define como novo Origin,
            // mantendo U e V com os semieixos independentes atuais (extents preservados)
            Point3D currentCenter = GetPlaneGeometricCenter(_selectedPlaneMesh);
            
            comps.ParentMesh = systemPlaneMesh;
            comps.Normal = systemComps.Normal;
            comps.U = systemComps.U;
            comps.V = systemComps.V;
            
            // Preserva os extents independentes atuais e realinha o Origin
            // de modo que o centro geométrico permaneça no mesmo lugar
            double halfUAvg = (comps.HalfUPos - comps.HalfUNeg) / 2.0;
            // The mean of the four corners lies at Origin + U·(HalfUPos−HalfUNeg)/2 +
            // V·(HalfVPos−HalfVNeg)/2, so subtracting that offset along the new axes puts the
            // centre back. HalfUPos 3, HalfUNeg 1, equal V halves, centre (5,0,0) and new U
            // (1,0,0) give offset 1 and Origin (4,0,0).
            double halfVAvg = (comps.HalfVPos - comps.HalfVNeg) / 2.0;
            
            comps.Origin = new Point3D(
                currentCenter.X - comps.U.X * halfUAvg - comps.V.X * halfVAvg,
                currentCenter.Y - comps.U.Y * halfUAvg - comps.V.Y * halfVAvg,
                currentCenter.Z - comps.U.Z * halfUAvg - comps.V.Z * halfVAvg
            );

            // Recalcula distância e lado a partir da posição atual
            Vector3D rel = comps.Origin - systemComps.Origin;
            // Distance is the unsigned offset along the parent normal and the side is its sign; a
            // plane lying in the parent's plane gets side +1. Rel (0,0,−3) with normal (0,0,1)
            // gives distance 3 and side −1.
            comps.ParentDistance = Math.Abs(Vector3D.DotProduct(rel, systemComps.Normal));
            comps.ParentSideSign = Vector3D.DotProduct(rel, systemComps.Normal) >= 0 ? 1 : -1;

            // As in the menu handlers, the rebuild is passed the averaged halves while the record
            // keeps the independent ones.
            RebuildSpecificPlaneFromExtents(_selectedPlaneMesh, 
                (comps.HalfUPos + comps.HalfUNeg) / 2.0,
                (comps.HalfVPos + comps.HalfVNeg) / 2.0);

            RegistrarAcao("Plano", planeName + " tornado paralelo");
            PopulateDesignTree();
        }
    }
}
