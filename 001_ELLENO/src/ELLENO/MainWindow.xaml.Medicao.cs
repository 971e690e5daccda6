/*
 * Runs two-click distance measurement. Each click is snapped and marked with a cone. The second
 * click draws a line, logs both points and the distance, shows the result window and leaves
 * measure mode. An already open result window is refreshed instead of duplicated, and its
 * callbacks either clear everything or clear and start a new measurement. Cones live under
 * _planeVisualRoot and the line under SceneRoot, so the cleanup below removes each from its own
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace _ELLENO
{
    public partial class MainWindow
    {
        /// <summary>
        /// Processa cada ponto clicado na medicao (2 pontos obrigatorios).
        /// </summary>
        private void ProcessarMedicao(Point3D hit, Vector3D normal)
        {
            // Clicks outside measure mode are ignored.
            if (!_isMeasureMode)
            {
                return;
            }

            // The snapped point, not the raw hit, is stored and used for the distance.
            Point3D adjusted = AplicarSnap(hit);
            _measurePoints.Add(adjusted);
            // The first point gets a lighter cone than later ones.
            CriarConeMedicao(adjusted, normal, _measurePoints.Count == 1);

            if (_measurePoints.Count == 1)
            {
                RegistrarAcao("Medicao",
                    string.Format("Ponto 1: ({0:0.###},{1:0.###},{2:0.###})", adjusted.X, adjusted.Y, adjusted.Z));
            }
            else if (_measurePoints.Count == 2)
            {
                Point3D p1 = _measurePoints[0];
                Point3D p2 = _measurePoints[1];

                CriarLinhaMedicao(p1, p2);
                RegistrarAcao("Medicao",
                    string.Format("Ponto 2: ({0:0.###},{1:0.###},{2:0.###})", adjusted.X, adjusted.Y, adjusted.Z));
                RegistrarAcao("Medicao",
                    string.Format("Distancia: {0:0.######}", (p2 - p1).Length));

                ExibirResultadoMedicao(p1, p2);
                // Measure mode ends after the second point, so further clicks are ignored until
                // LimparENovaMedicao turns it back on.
                _isMeasureMode = false;
                LimparSnapIndicator();
            }
        }

        private void ExibirResultadoMedicao(Point3D p1, Point3D p2)
        {
            // An open, loaded window is updated and brought forward instead of opening a second
            // one.
            if (_measureResultWindow != null && _measureResultWindow.IsLoaded)
            {
                _measureResultWindow.AtualizarResultados(p1, p2);
                _measureResultWindow.Activate();
                return;
            }

            _measureResultWindow = new MeasureResultWindow(p1, p2);
            _measureResultWindow.Owner = this;
            _measureResultWindow.OnLimparENovaMedicao += LimparENovaMedicao;
            _measureResultWindow.OnFecharComLimpezaCompleta += LimparMedicoesEFechar;
            // Clearing the field on close makes the next measurement create a fresh window.
            _measureResultWindow.Closed += (s, a) => { _measureResultWindow = null; };
            _measureResultWindow.Show();
        }

        private void LimparMedicoes()
        {
            _isMeasureMode = false;
            _measurePoints.Clear();
            LimparSnapIndicator();

            // Cones are detached only when the plane root exists, but the cone list is emptied
            // either way.
            if (_planeVisualRoot != null)
            {
                foreach (ModelVisual3D cone in _measureCones)
                {
                    if (_planeVisualRoot.Children.Contains(cone))
                    {
                        _planeVisualRoot.Children.Remove(cone);
                    }
                }
            }

            _measureCones.Clear();

            if (_measureLine != null)
            {
                if (SceneRoot.Children.Contains(_measureLine))
                {
                    SceneRoot.Children.Remove(_measureLine);
                }
                _measureLine = null;
            }
        }

        private void LimparMedicoesEFechar()
        {
            LimparMedicoes();
        }

        private void FecharFormularioMedicao()
        {
            if (_measureResultWindow != null)
            {
                try
                {
                    _measureResultWindow.Close();
                }
                catch
                {
                }
                _measureResultWindow = null;
            }
            _measureCones.Clear();
            RegistrarAcao("Medicao", "Formulario fechado.");
        }

        private void LimparENovaMedicao()
        {
            LimparMedicoes();
            // Everything is cleared first, then measure mode is switched back on for two new
            // clicks.
            _isMeasureMode = true;
            _measurePoints.Clear();
            RegistrarAcao("Medicao", "Nova medicao iniciada");
        }

        private void CriarConeMedicao(Point3D pos, Vector3D normalSurface, bool isPrimeiro)
        {
            Material mat;
            if (isPrimeiro)
            {
                // Alpha 200 makes both cone colors partly transparent.
                mat = MaterialHelper.CreateMaterial(Color.FromArgb(200, 90, 150, 255));
            }
            else
            {
                mat = MaterialHelper.CreateMaterial(Color.FromArgb(200, 0, 60, 180));
            }

            ModelVisual3D cone = CriarConeMesh(pos, normalSurface, mat);
            // The plane root is created if needed before the cone is added to it.
            EnsurePlaneVisualRoot();
            _planeVisualRoot.Children.Add(cone);
            _measureCones.Add(cone);
        }

        private void CriarLinhaMedicao(Point3D p1, Point3D p2)
        {
            // Any earlier measurement line is removed, so only one line is shown at a time.
            if (_measureLine != null && SceneRoot.Children.Contains(_measureLine))
            {
                SceneRoot.Children.Remove(_measureLine);
            }

            _measureLine = new LinesVisual3D();
            _measureLine.Color = Color.FromRgb(0, 100, 200);
            _measureLine.Thickness = 2;
            _measureLine.Points.Add(p1);
            _measureLine.Points.Add(p2);
            SceneRoot.Children.Add(_measureLine);
        }
    }
}
