// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Controle que hospeda um Viewport3D e mostra a cena pela sua camera. ZoomExtents enquadra os limites da cena.
    /// Com o mouse, altera a camera atual no lugar (o seu Changed dispara): arrastar com o botao direito gira em volta
    /// do ponto para onde ela olha (IsRotationEnabled), com o do meio desloca (IsPanEnabled), a roda aproxima (IsZoomEnabled).
    /// O arraste so comeca depois de alguns pixels, e o que o editor ja tratou, Shift/Alt+direito e o botao esquerdo ficam com ele.
    /// </summary>
    [ContentProperty("Children")]
    public class HelixViewport3D : Border
    {
        private const double GrausPorPixel = 0.5;

        // Pressionamento do botao direito ou do meio que pode virar arraste; o editor o recebe sem ele ser marcado
        // como tratado, e se o editor o tratar (menu do sensor, por exemplo) o arraste nao comeca.
        private MouseButtonEventArgs _pressionamento;
        private Point _ultimaPosicao;
        private bool _arrastando;

        public HelixViewport3D()
        {
            Viewport = new Viewport3D
            {
                Camera = new PerspectiveCamera(new Point3D(0, 0, 10), new Vector3D(0, 0, -10), new Vector3D(0, 1, 0), 45)
            };
            Background = Brushes.Transparent;
            Child = Viewport;
        }

        public Viewport3D Viewport { get; }

        public Visual3DCollection Children => Viewport.Children;

        public bool IsZoomEnabled { get; set; } = true;
        public bool IsRotationEnabled { get; set; } = true;
        public bool IsPanEnabled { get; set; } = true;

        public event EventHandler CameraChanged;

        public ProjectionCamera Camera
        {
            get { return Viewport.Camera as ProjectionCamera; }
            set
            {
                Viewport.Camera = value;
                CameraChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Enquadra todos os visuais da cena, mantendo a direcao da camera (sem animacao).</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            Rect3D limites = Rect3D.Empty;
            foreach (Visual3D filho in Children)
            {
                Rect3D limitesFilho = VisualTreeHelper.GetContentBounds(filho);
                limitesFilho.Union(VisualTreeHelper.GetDescendantBounds(filho));
                if (filho.Transform != null) limitesFilho = filho.Transform.TransformBounds(limitesFilho);
                limites.Union(limitesFilho);
            }

            ProjectionCamera camera = Camera;
            if (camera == null || limites.IsEmpty) return;

            Point3D centro = new Point3D(limites.X + limites.SizeX / 2, limites.Y + limites.SizeY / 2, limites.Z + limites.SizeZ / 2);
            double raio = new Vector3D(limites.SizeX, limites.SizeY, limites.SizeZ).Length / 2;
            if (raio <= 0) return;

            Vector3D direcao = camera.LookDirection;
            direcao.Normalize();
            double distancia = 2 * raio;
            if (camera is PerspectiveCamera perspectiva)
                distancia = raio / Math.Sin(perspectiva.FieldOfView * Math.PI / 360);
            else if (camera is OrthographicCamera ortografica)
                ortografica.Width = 2 * raio;

            camera.Position = centro - direcao * distancia;
            camera.LookDirection = direcao * distancia;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            bool direitoLivre = e.ChangedButton == MouseButton.Right && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Alt)) == 0;
            if (e.Handled || _arrastando || !(direitoLivre || e.ChangedButton == MouseButton.Middle)) return;
            _pressionamento = e;
            _ultimaPosicao = e.GetPosition(this);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Handled || _pressionamento == null) return;
            bool girar = _pressionamento.ChangedButton == MouseButton.Right;
            MouseButtonState estado = girar ? e.RightButton : e.MiddleButton;
            if (estado != MouseButtonState.Pressed || _pressionamento.Handled)
            {
                EncerrarArraste();
                return;
            }

            Point posicao = e.GetPosition(this);
            Vector delta = posicao - _ultimaPosicao;
            if (!_arrastando)
            {
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _arrastando = true;
                CaptureMouse();
            }
            _ultimaPosicao = posicao;

            ProjectionCamera camera = Camera;
            if (camera == null || Viewport.ActualWidth <= 0 || !(girar ? IsRotationEnabled : IsPanEnabled)) return;
            var projecao = new ScreenSpaceVisual3D.Projecao(camera, Viewport.ActualWidth);
            Point3D alvo = camera.Position + camera.LookDirection;
            if (girar)
            {
                // Arrastar para a direita/baixo gira a cena para a direita/baixo: a camera vai ao lado oposto.
                var rotacao = new Matrix3D();
                rotacao.Rotate(new Quaternion(projecao.Cima, -delta.X * GrausPorPixel));
                rotacao.Rotate(new Quaternion(projecao.Direita, -delta.Y * GrausPorPixel));
                camera.UpDirection = rotacao.Transform(camera.UpDirection);
                camera.LookDirection = rotacao.Transform(camera.LookDirection);
                camera.Position = alvo - camera.LookDirection;
            }
            else
            {
                camera.Position += (projecao.Cima * delta.Y - projecao.Direita * delta.X) * projecao.MundoPorPixel(alvo);
            }
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled || _pressionamento == null || e.ChangedButton != _pressionamento.ChangedButton) return;
            if (_arrastando) e.Handled = true;
            EncerrarArraste();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_arrastando) EncerrarArraste();
        }

        private void EncerrarArraste()
        {
            bool capturou = _arrastando;
            _pressionamento = null;
            _arrastando = false;
            if (capturou && IsMouseCaptured) ReleaseMouseCapture();
        }

        /// <summary>A roda para frente aproxima: a largura da camera ortografica ou a distancia da perspectiva ao alvo.</summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            ProjectionCamera camera = Camera;
            if (e.Handled || !IsZoomEnabled || camera == null) return;
            double fator = Math.Pow(0.999, e.Delta);
            if (camera is OrthographicCamera ortografica)
            {
                ortografica.Width *= fator;
            }
            else
            {
                Point3D alvo = camera.Position + camera.LookDirection;
                camera.LookDirection *= fator;
                camera.Position = alvo - camera.LookDirection;
            }
            e.Handled = true;
        }
    }
}
