/*
 * Sets up the 3D scene of the main window at startup and supplies the geometry, highlighting,
 * dialog and mode helpers the other parts of the class call. Startup loads the sensor record,
 * reads the STL model into _modelGroup and the viewport, then creates three system planes through
 * the origin and frames the view around them. Most 3D objects are attached under a lazily created
 * _planeVisualRoot, and per-plane data lives in _planeComponents keyed by each plane's visual.
 * Marker sphere radius is tied to camera distance and refreshed on camera changes, while cone size
 * scales with the model's largest dimension via CalcRadius.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace _ELLENO
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Uses the same distance factor as Camera_Changed_AtualizarEsferas, so newly created
        /// spheres match those already resized; for example a camera 1000 units from the origin
        /// gives radius 3.5. Without a usable camera it falls back to CalcRadius() * 0.28.
        /// </summary>
        private double CalcSphereRadius()
        {
            try
            {
                ProjectionCamera cam = viewport.Camera;
                if (cam != null)
                {
                    double camDist = (cam.Position - new Point3D(0, 0, 0)).Length;
                    if (camDist > 0.000001)
                        return camDist * 0.0035;
                }
            }
            catch { }
            return CalcRadius() * 0.28;
        }
        /// <summary>
        /// Resizes every corner and edge sphere of every plane to camDist * 0.0035 so they keep a
        /// similar on-screen size while zooming.
        /// </summary>
        private void Camera_Changed_AtualizarEsferas(object sender, EventArgs e)
        {
            try
            {
                ProjectionCamera cam = viewport.Camera;
                if (cam == null) return;
                double camDist = (cam.Position - new Point3D(0, 0, 0)).Length;
                if (camDist < 0.000001) return;

                // Skips updates while the distance has moved less than 1% since the last resize:
                // with a last distance of 1000, a new distance of 1005 differs by 5 < 10 and is
                // ignored. A zero stored distance forces the first update.
                if (_lastSphereCamDistance > 0 && Math.Abs(camDist - _lastSphereCamDistance) < (_lastSphereCamDistance * 0.01))
                    return;

                _lastSphereCamDistance = camDist;
                double radius = camDist * 0.0035;
                foreach (var kvp in _planeComponents)
                {
                    var pc = kvp.Value;
                    for (int i = 0; i < pc.CornerSpheres.Count; i++)
                        pc.CornerSpheres[i].Radius = radius;
                    for (int i = 0; i < pc.EdgeSpheres.Count; i++)
                        pc.EdgeSpheres[i].Radius = radius;
                }
            }
            catch { }
        }

        /// <summary>
        /// A failure while loading the sensor is not reported to the user; it only logs an offline
        /// entry in the action tree.
        /// </summary>
        private void CarregarSensorInicial()
        {
            try
            {
                var repo = new Core.WearSimDataProvider(_connectionString);
                repo.LoadSensorById(_sensorId);
                RegistrarAcao("Sistema", "Sensor carregado");
            }
            catch
            {
                RegistrarAcao("Sistema", "Modo offline");
            }
        }

        /// <summary>
        /// Any failure, including a missing file, is shown in a message box and the rest of startup
        /// continues.
        /// </summary>
        private void CarregarStlInicial()
        {
            try
            {
                if (!File.Exists(_stlPath))
                    throw new FileNotFoundException("Arquivo STL nao encontrado.");

                var reader = new StLReader();
                var group = reader.Read(_stlPath);
                // If the reader returns null, the previous _modelGroup is kept and is still
                // wrapped and registered below.
                if (group != null) { _modelGroup = group; AplicarMaterialCinza(_modelGroup); }

                var visual = new ModelVisual3D { Content = _modelGroup };

                // Registrar no painel de models
                var stlEntry = new StlModelEntry
                {
                    FilePath = _stlPath,
                    Name = System.IO.Path.GetFileNameWithoutExtension(_stlPath),
                    ModelGroup = _modelGroup,
                    Visual = visual,
                    IsVisible = true
                };
                _stlModels.Add(stlEntry);
                viewport.Children.Add(visual);

                // Zooms to fit the model just added to the viewport.
                viewport.ZoomExtents(0);
                RegistrarAcao("Sistema", "STL carregado (cinza aplicado)");
            }

            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Creates the three axis-aligned system planes, each through the origin with its own
        /// normal and in-plane U and V axes, all with the same half extent.
        /// </summary>
        private void CarregarPlanosIniciais()
        {
            try
            {
                double defaultHalf = 1621.5;
                // FRONT (XY, normal Z)
                CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(0, 0, 1), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), defaultHalf);
                // TOP (XZ, normal Y)
                CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(0, 1, 0), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), defaultHalf);
                // SIDE (YZ, normal X)
                CriarPlanoSistema(new Point3D(0, 0, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), defaultHalf);

                RegistrarAcao("Sistema", "Planos de sistema carregados");
                EnquadrarCenaComPlanosDeSistema();
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// ZoomExtents only considers visuals in the viewport, so system planes not already under
        /// the plane root are attached for the zoom and detached right after. Planes already in the
        /// root stay, leaving the root as it was before.
        /// </summary>
        private void EnquadrarCenaComPlanosDeSistema()
        {
            EnsurePlaneVisualRoot();
            var temporarios = new List<System.Windows.Media.Media3D.ModelVisual3D>();
            for (int i = 0; i < _planeMeshes.Count; i++)
            {
                var p = _planeMeshes[i];
                if (!IsSystemPlane(p)) continue;
                bool jaNaRaiz = _planeVisualRoot.Children.Contains(p);
                if (!jaNaRaiz)
                {
                    _planeVisualRoot.Children.Add(p);
                    temporarios.Add(p);
                }
            }
            viewport.ZoomExtents(0);
            foreach (var p in temporarios)
                if (_planeVisualRoot.Children.Contains(p))
                    _planeVisualRoot.Children.Remove(p);
        }

        private void AtualizarTituloJanela()
        {
            // Shows only the file name of the current project, or the bare title when no project
            // path is set.
            Title = !string.IsNullOrEmpty(_currentProjectPath) ? "ELLENO - " + System.IO.Path.GetFileName(_currentProjectPath) : "ELLENO";
        }

        /// <summary>
        /// Averages the positive and negative half extents on each axis; for example HalfUPos 10
        /// and HalfUNeg 6 give _planeHalfU 8.
        /// </summary>
        private void UpdateSymmetricHalves()
        {
            _planeHalfU = (_planeHalfUPos + _planeHalfUNeg) * 0.5;
            _planeHalfV = (_planeHalfVPos + _planeHalfVNeg) * 0.5;
        }
        /// <summary>
        /// Creates the shared root on first use and adds it to the viewport once; callers that add
        /// plane visuals, cones or temporary planes call this first.
        /// </summary>
        private void EnsurePlaneVisualRoot()
        {
            if (_planeVisualRoot == null)
            {
                _planeVisualRoot = new ModelVisual3D();
                viewport.Children.Add(_planeVisualRoot);
            }
        }

        /// <summary>
        /// Gives a size unit of 1% of the model's largest bounding-box side, e.g. 5 for a 500-unit
        /// model. A zero or empty box falls back to a fixed size so cones and spheres stay visible.
        /// </summary>
        private double CalcRadius()
        {
            var bb = _modelGroup.Bounds;
            double max = Math.Max(Math.Max(bb.SizeX, bb.SizeY), bb.SizeZ);
            if (max < 0.000001) max = 3243;
            return max * 0.01;
        }
        /// <summary>
        /// Subtracts the signed distance along the unit normal; p (1,2,5), origin (0,0,0), normal
        /// (0,0,2) gives n (0,0,1), d 5 and result (1,2,0). The normal need not be unit length.
        /// </summary>
        private Point3D ProjectToPlane(Point3D p, Point3D origin, Vector3D normal)
        {
            Vector3D n = normal; n.Normalize();
            double d = Vector3D.DotProduct(p - origin, n);
            return p - n * d;
        }
        /// <summary>
        /// Coordinates are plain dot products, so they equal in-plane distances only when u and v
        /// are unit and perpendicular; in that case PlaneToWorld reverses this for points on the
        /// plane.
        /// </summary>
        private void WorldToPlane(Point3D p, Point3D origin, Vector3D u, Vector3D v, out double uCoord, out double vCoord)
        { Vector3D vec = p - origin; uCoord = Vector3D.DotProduct(vec, u); vCoord = Vector3D.DotProduct(vec, v); }
        private Point3D PlaneToWorld(double uCoord, double vCoord, Point3D origin, Vector3D u, Vector3D v) { return origin + u * uCoord + v * vCoord; }

        /// <summary>
        /// Rodrigues rotation by rad radians; the axis is normalized here, so any non-zero length
        /// works. Rotating (1,0,0) about (0,0,1) by π/2 gives (0,1,0).
        /// </summary>
        private Vector3D RotateVectorAroundAxis(Vector3D v, Vector3D ax, double rad)
        {
            ax.Normalize();
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            return v * cos + Vector3D.CrossProduct(ax, v) * sin + ax * Vector3D.DotProduct(ax, v) * (1.0 - cos);
        }
        /// <summary>
        /// Returns the rotation carrying from onto to, with the angle in degrees as
        /// AxisAngleRotation3D expects. From (1,0,0) to (0,1,0): dot 0, axis (0,0,1), angle 90.
        /// </summary>
        private AxisAngleRotation3D CalculateRotationBetweenVectors(Vector3D from, Vector3D to)
        {
            from.Normalize(); to.Normalize();
            double dot = Vector3D.DotProduct(from, to);
            // Nearly parallel vectors give a zero rotation, since their cross product would be too
            // small to normalize reliably.
            if (dot > 0.9999) return new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            // For opposite vectors any perpendicular axis works for a 180° turn; X is tried first
            // and Y is used when from lies along X and the cross product vanishes.
            if (dot < -0.9999)
            {
                Vector3D axis = Vector3D.CrossProduct(from, new Vector3D(1, 0, 0));
                if (axis.Length < 0.001) axis = Vector3D.CrossProduct(from, new Vector3D(0, 1, 0));
                axis.Normalize();
                return new AxisAngleRotation3D(axis, 180);
            }
            Vector3D crossAxis = Vector3D.CrossProduct(from, to);
            crossAxis.Normalize();
            return new AxisAngleRotation3D(crossAxis, Math.Acos(dot) * (180.0 / Math.PI));
        }

        /// <summary>
        /// Returns a copy of the plane's stored origin, axes and four half extents, or null when
        /// the visual is null or not registered in _planeComponents.
        /// </summary>
        private PlaneGeometricState? GetPlaneGeometricState(ModelVisual3D pm)
        {
            if (pm == null) return null;
            PlaneComponents comp;
            if (!_planeComponents.TryGetValue(pm, out comp) || comp == null) return null;
            return new PlaneGeometricState
            {
                Origin = comp.Origin, Normal = comp.Normal, U = comp.U, V = comp.V,
                HalfUPos = comp.HalfUPos, HalfUNeg = comp.HalfUNeg, HalfVPos = comp.HalfVPos, HalfVNeg = comp.HalfVNeg
            };
        }

        /// <summary>
        /// Unknown planes report the world origin as their center.
        /// </summary>
        private Point3D GetPlaneGeometricCenter(ModelVisual3D pm)
        {
            var st = GetPlaneGeometricState(pm);
            if (st == null) return new Point3D(0, 0, 0);
            return st.Value.GetGeometricCenter();
        }

        /// <summary>
        /// Highlighting swaps in a translucent blue material on both faces; clearing it restores
        /// the saved materials. Visuals not in _planeComponents or without a GeometryModel3D are
        /// ignored.
        /// </summary>
        private void SetPlaneHighlight(ModelVisual3D pm, bool hl)
        {
            if (pm == null) return;
            PlaneComponents comp;
            if (!_planeComponents.TryGetValue(pm, out comp)) return;
            var gm = pm.Content as GeometryModel3D;
            if (gm == null) return;
            if (hl)
            {
                // Originals are saved only on the first highlight, so highlighting twice does not
                // save the highlight material as the original.
                if (comp.OriginalMaterial == null)
                {
                    comp.OriginalMaterial = gm.Material;
                    comp.OriginalBackMaterial = gm.BackMaterial;
                }
                SolidColorBrush highlightBrush = new SolidColorBrush(Color.FromRgb(0, 80, 200));
                highlightBrush.Opacity = 0.25;
                highlightBrush.Freeze();
                DiffuseMaterial dm = new DiffuseMaterial(highlightBrush);
                dm.Freeze();
                gm.Material = dm; gm.BackMaterial = dm;
            }
            else
            {
                if (comp.OriginalMaterial != null)
                {
                    gm.Material = comp.OriginalMaterial;
                    // Falls back to the front material when no back material was saved, then
                    // clears both so the next highlight saves afresh.
                    gm.BackMaterial = comp.OriginalBackMaterial ?? comp.OriginalMaterial;
                    comp.OriginalMaterial = null;
                    comp.OriginalBackMaterial = null;
                }
            }
        }
        /// <summary>
        /// Appends a "[category] message" entry to the action tree; errors are swallowed so logging
        /// never interrupts the caller.
        /// </summary>
        private void RegistrarAcao(string cat, string msg)
        {
            try
            {
                var item = new System.Windows.Controls.TreeViewItem();
                item.Header = string.Format("[{0}] {1}", cat, msg);
                if (treeAcoes != null) treeAcoes.Items.Add(item);
            }
            catch { }
        }

        /// <summary>
        /// Builds an open cone with its tip at pos and its base circle moved along the surface
        /// normal, so it points into the surface. Size follows CalcRadius: a value of 5 gives
        /// length 10 and base radius 3.5. Only the 32 side triangles are built, with no base cap.
        /// </summary>
        private ModelVisual3D CriarConeMesh(Point3D pos, Vector3D normalSurface, System.Windows.Media.Media3D.Material mat)
        {
            Vector3D dir = normalSurface;
            dir.Normalize();
            double coneLength = CalcRadius() * 2.0;
            double coneRadius = CalcRadius() * 0.70;
            int segments = 32;
            Point3D tip = pos;
            Point3D baseCenter = pos + dir * coneLength;
            Vector3D tmp = new Vector3D(0, 1, 0);
            // The helper vector must not be near-parallel to dir, or the cross product used for
            // the base circle would be near zero.
            if (Math.Abs(Vector3D.DotProduct(dir, tmp)) > 0.9) tmp = new Vector3D(1, 0, 0);
            Vector3D perp1 = Vector3D.CrossProduct(dir, tmp);
            perp1.Normalize();
            Vector3D perp2 = Vector3D.CrossProduct(dir, perp1);
            perp2.Normalize();
            MeshBuilder mb = new MeshBuilder(false, false);
            for (int i = 0; i < segments; i++)
            {
                double ang1 = 2 * Math.PI * i / segments;
                double ang2 = 2 * Math.PI * (i + 1) / segments;
                Point3D p1 = baseCenter + (perp1 * Math.Cos(ang1) + perp2 * Math.Sin(ang1)) * coneRadius;
                Point3D p2 = baseCenter + (perp1 * Math.Cos(ang2) + perp2 * Math.Sin(ang2)) * coneRadius;
                mb.AddTriangle(p1, p2, tip);
            }
            var gm = new GeometryModel3D();
            gm.Geometry = mb.ToMesh(false);
            gm.Material = mat;
            gm.BackMaterial = mat;
            return new ModelVisual3D { Content = gm };
        }
        /// <summary>
        /// The cone is both drawn under the plane root and tracked in _currentPlaneCones.
        /// </summary>
        private void CriarCone(Point3D pos, Vector3D normalSurface)
        {
            var mat = MaterialHelper.CreateMaterial(Color.FromArgb(200, 0, 60, 180));
            var visual = CriarConeMesh(pos, normalSurface, mat);
            EnsurePlaneVisualRoot();
            _planeVisualRoot.Children.Add(visual);
            _currentPlaneCones.Add(visual);
        }

        /// <summary>
        /// Hashes 40 bytes (16 from a new GUID, 8 of UTC ticks, 16 random) with SHA-256 into a
        /// 44-character Base64 string. The characters +, / and = are replaced with #, $ and @, and
        /// the first 32 characters are returned.
        /// </summary>
        private static string GenerateUniqueId()
        {
            byte[] guidBytes = Guid.NewGuid().ToByteArray();
            byte[] timeBytes = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            byte[] randomBytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(randomBytes);
            byte[] combined = new byte[guidBytes.Length + timeBytes.Length + randomBytes.Length];
            Buffer.BlockCopy(guidBytes, 0, combined, 0, guidBytes.Length);
            Buffer.BlockCopy(timeBytes, 0, combined, guidBytes.Length, timeBytes.Length);
            Buffer.BlockCopy(randomBytes, 0, combined, guidBytes.Length + timeBytes.Length, randomBytes.Length);
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(combined);
            return Convert.ToBase64String(hash).Replace("+", "#").Replace("/", "$").Replace("=", "@").Substring(0, 32);
        }

        /// <summary>
        /// Shows a small modal text prompt owned by this window. Returns the entered text on OK, or
        /// null on cancel, on closing the window or when the text is empty.
        /// </summary>
        private string PedirTextoAoUsuario(string titulo, string label, string valorAtual)
        {
            var inputWin = new System.Windows.Window
            {
                Title = titulo, Width = 350, Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize
            };
            var inputPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(10) };
            inputPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 5) });
            var tb = new System.Windows.Controls.TextBox { Text = valorAtual };
            tb.SelectAll();
            inputPanel.Children.Add(tb);
            var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var btnOk = new System.Windows.Controls.Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 5, 0), IsDefault = true };
            // IsCancel makes Escape or this button close the dialog with a false result, so no
            // click handler is needed.
            var btnCancel = new System.Windows.Controls.Button { Content = "Cancelar", Width = 70, IsCancel = true };
            btnOk.Click += (o, x) => { inputWin.DialogResult = true; inputWin.Close(); };
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            inputPanel.Children.Add(btnPanel);
            inputWin.Content = inputPanel;
            tb.Focus();
            if (inputWin.ShowDialog() == true && !string.IsNullOrEmpty(tb.Text))
                return tb.Text;
            return null;
        }
        /// <summary>
        /// Finds the registration form by type name across the loaded assemblies, using the first
        /// match, and drives it through reflection.
        /// </summary>
        private void AbrirCadastroDispositivo(string idArquivo, string idModelo, string idSensor, string nomeSensor, string distanciaSensorPlano)
        {
            try
            {
                Type t = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType("SIA.frmCadastroNovoDispositivo");
                    if (t != null) break;
                }
                if (t == null) { System.Windows.MessageBox.Show("Formulario nao encontrado."); return; }

                // The four-string constructor is preferred; otherwise a parameterless one is used.
                var ctor = t.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string), typeof(string) });
                object frm;
                if (ctor != null)
                    frm = ctor.Invoke(new object[] { idArquivo, idModelo, idSensor, nomeSensor });
                else
                    frm = Activator.CreateInstance(t);

                // Properties are set only if the form type has them; a null distance is passed as
                // an empty string.
                var prop = t.GetProperty("DistanciaSensorPlano");
                if (prop != null) prop.SetValue(frm, distanciaSensorPlano ?? "");

                var propTotal = t.GetProperty("TotalSensoresProjeto");
                if (propTotal != null) propTotal.SetValue(frm, CalcularTotalSensoresProjeto());

                var showDialog = t.GetMethod("ShowDialog", Type.EmptyTypes);
                if (showDialog != null) showDialog.Invoke(frm, null);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro: " + ex.Message);
            }
        }
        /// <summary>
        /// Same reflection lookup as AbrirCadastroDispositivo, but always with the parameterless
        /// constructor and no properties set.
        /// </summary>
        private void AbrirResultadosSensor()
        {
            try
            {
                Type t = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType("SIA.Visual.graficoSensor.graficoSensor");
                    if (t != null) break;
                }
                if (t == null) { System.Windows.MessageBox.Show("Formulario de Resultados nao encontrado."); return; }
                object frm = Activator.CreateInstance(t);
                var showDialog = t.GetMethod("ShowDialog", Type.EmptyTypes);
                if (showDialog != null) showDialog.Invoke(frm, null);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao abrir Resultados: " + ex.Message);
            }
        }

        /// <summary>
        /// Any open instance is closed first, then a fresh modal window is shown with the current
        /// command list.
        /// </summary>
        private void AbrirQuickAccessWindow()
        {
            FecharQuickAccessWindow();
            _quickAccessWindow = new QuickAccessWindow();
            _quickAccessWindow.Owner = this;
            _quickAccessWindow.DefinirComandos(CriarComandosQuickAccess());
            RegistrarAcao("Sistema", "Quick Access aberto (duplo Espaco)");
            Action pendingAction = _quickAccessWindow.PendingAction;
            _quickAccessWindow.ShowDialog();
            // The chosen action is read after the dialog closes, and the ?. guards against the
            // field being cleared while the dialog was open. It runs only after the window is
            // gone, and its errors are shown in a message box.
            pendingAction = _quickAccessWindow?.PendingAction ?? pendingAction;
            _quickAccessWindow = null;
            if (pendingAction != null)
            {
                try { pendingAction(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }
        /// <summary>
        /// Errors during Close are ignored; the field is cleared either way.
        /// </summary>
        private void FecharQuickAccessWindow()
        {
            if (_quickAccessWindow != null)
            {
                try { _quickAccessWindow.Close(); } catch { }
                _quickAccessWindow = null;
            }
        }
        private void RestaurarFocoMainWindow()
        {
            // Queued on the dispatcher instead of run inline, so activation and focus happen after
            // the current handler returns; the viewport gets focus last when it can take it.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    Activate();
                    Focus();
                    if (viewport != null && viewport.Focusable)
                        viewport.Focus();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Send);
        }
        /// <summary>
        /// Switches off every interactive mode so a new one can start cleanly.
        /// </summary>
        private void DesativarTodosModosAtivos()
        {
            _isTrimMode = false;
            _isNewSketchCircleMode = false;
            _isNewSketchPointMode = false;
            _isNewSketchPointRefMode = false;
            // Line mode also holds a picked first point, its marker in the viewport and a preview
            // line, which are removed here with it.
            if (_isNewSketchLineMode)
            {
                _isNewSketchLineMode = false;
                _sketchLineFirstPoint = null;
                if (_sketchLineFirstPointMarker != null && viewport != null && viewport.Children.Contains(_sketchLineFirstPointMarker))
                    viewport.Children.Remove(_sketchLineFirstPointMarker);
                _sketchLineFirstPointMarker = null;
                LimparLinhaPreview();
            }
            _isNewPlaneMode = false;
            _isNewSensorMode = false;
            _isMeasureMode = false;
            _isSmartDimensionMode = false;
            _isPlanoPerpendicularLinhaMode = false;
            // Offset mode is ended through its own finalizer only when active; annotations and the
            // snap indicator are cleared in every case.
            if (_isOffsetLineMode)
                FinalizarModoOffset();
            LimparAnotacoesMedirInteligente();
            LimparSnapIndicator();
        }
    }
}
