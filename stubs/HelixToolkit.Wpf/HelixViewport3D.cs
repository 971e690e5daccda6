// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Controle que hospeda um Viewport3D e mostra a cena pela sua camera. ZoomExtents enquadra os limites da cena.
    /// Nao gira, aproxima nem desloca a camera com o mouse: IsZoomEnabled/IsRotationEnabled/IsPanEnabled so sao guardados.
    /// </summary>
    [ContentProperty("Children")]
    public class HelixViewport3D : Border
    {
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
    }
}
