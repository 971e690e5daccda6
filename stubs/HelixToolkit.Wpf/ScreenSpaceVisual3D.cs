// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Base dos visuais medidos em pixels (linhas, pontos, textos): a cada quadro em que a camera, o tamanho
    /// da tela ou o proprio visual mudaram, refaz a malha voltada para a camera com o tamanho certo no mundo.
    /// Points e Color servem as linhas e os pontos.
    /// </summary>
    public abstract class ScreenSpaceVisual3D : ModelVisual3D
    {
        private object _ultimaVista;
        private bool _alterado = true;
        private Color _color = Colors.Black;

        protected ScreenSpaceVisual3D()
        {
            Modelo = new GeometryModel3D();
            Content = Modelo;
            Points.Changed += (s, e) => MarcarAlterado();
            PintarCom(new SolidColorBrush(_color));
        }

        protected GeometryModel3D Modelo { get; }

        public Point3DCollection Points { get; } = new Point3DCollection();

        public Color Color
        {
            get { return _color; }
            set { _color = value; PintarCom(new SolidColorBrush(value)); }
        }

        protected void MarcarAlterado()
        {
            _alterado = true;
        }

        /// <summary>Refaz a malha para a projecao atual.</summary>
        protected abstract void Reconstruir(Projecao projecao);

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            CompositionTarget.Rendering -= AoRenderizar;
            if (VisualTreeHelper.GetParent(this) == null) return;
            _alterado = true;
            CompositionTarget.Rendering += AoRenderizar;
        }

        private void AoRenderizar(object sender, EventArgs e)
        {
            DependencyObject no = this;
            while (no != null && !(no is Viewport3DVisual)) no = VisualTreeHelper.GetParent(no);
            var vista = no as Viewport3DVisual;
            var camera = vista?.Camera as ProjectionCamera;
            if (camera == null || vista.Viewport.Width <= 0) return;

            double abertura = camera is OrthographicCamera ortografica ? ortografica.Width : ((PerspectiveCamera)camera).FieldOfView;
            var chave = Tuple.Create(camera.Position, camera.LookDirection, camera.UpDirection, abertura, vista.Viewport.Size);
            if (!_alterado && chave.Equals(_ultimaVista)) return;
            _alterado = false;
            _ultimaVista = chave;
            Reconstruir(new Projecao(camera, vista.Viewport.Width));
        }

        /// <summary>Eixos da tela no mundo e tamanho de um pixel no mundo, para a camera atual (tambem para o HelixViewport3D e o GetRay).</summary>
        protected internal sealed class Projecao
        {
            private readonly ProjectionCamera _camera;
            private readonly double _larguraPixels;

            internal Projecao(ProjectionCamera camera, double larguraPixels)
            {
                _camera = camera;
                _larguraPixels = larguraPixels;
                Vector3D frente = camera.LookDirection;
                frente.Normalize();
                Vector3D direita = Vector3D.CrossProduct(frente, camera.UpDirection);
                direita.Normalize();
                Frente = frente;
                Direita = direita;
                Cima = Vector3D.CrossProduct(direita, frente);
            }

            public Vector3D Frente { get; }
            public Vector3D Direita { get; }
            public Vector3D Cima { get; }

            public double MundoPorPixel(Point3D ponto)
            {
                if (_camera is OrthographicCamera ortografica) return ortografica.Width / _larguraPixels;
                double distancia = Math.Max(Vector3D.DotProduct(ponto - _camera.Position, Frente), 1e-6);
                return 2 * distancia * Math.Tan(((PerspectiveCamera)_camera).FieldOfView * Math.PI / 360) / _larguraPixels;
            }
        }

        /// <summary>Retangulo centrado no ponto, com meios-eixos dados no mundo (texturas de cima para baixo).</summary>
        protected static void AdicionarRetangulo(MeshGeometry3D malha, Point3D centro, Vector3D meioX, Vector3D meioY)
        {
            int inicio = malha.Positions.Count;
            malha.Positions.Add(centro - meioX - meioY);
            malha.Positions.Add(centro + meioX - meioY);
            malha.Positions.Add(centro + meioX + meioY);
            malha.Positions.Add(centro - meioX + meioY);
            malha.TextureCoordinates.Add(new Point(0, 1));
            malha.TextureCoordinates.Add(new Point(1, 1));
            malha.TextureCoordinates.Add(new Point(1, 0));
            malha.TextureCoordinates.Add(new Point(0, 0));
            foreach (int indice in new[] { 0, 1, 2, 0, 2, 3 })
                malha.TriangleIndices.Add(inicio + indice);
        }

        /// <summary>Material de cor solida nos dois lados do modelo.</summary>
        protected void PintarCom(Brush pincel)
        {
            var material = new DiffuseMaterial(pincel);
            Modelo.Material = material;
            Modelo.BackMaterial = material;
        }
    }

    /// <summary>Segmentos de reta (pares de pontos em Points) com espessura em pixels.</summary>
    public class LinesVisual3D : ScreenSpaceVisual3D
    {
        private double _thickness = 1;

        public double Thickness
        {
            get { return _thickness; }
            set { _thickness = value; MarcarAlterado(); }
        }

        protected override void Reconstruir(Projecao projecao)
        {
            var malha = new MeshGeometry3D();
            for (int i = 0; i + 1 < Points.Count; i += 2)
            {
                Point3D p1 = Points[i], p2 = Points[i + 1];
                Point3D meio = p1 + (p2 - p1) / 2;
                Vector3D lado = Vector3D.CrossProduct(p2 - p1, projecao.Frente);
                if (lado.Length < 1e-12) lado = projecao.Direita;
                lado.Normalize();
                AdicionarRetangulo(malha, meio, (p2 - p1) / 2, lado * (_thickness * projecao.MundoPorPixel(meio) / 2));
            }
            Modelo.Geometry = malha;
        }
    }

    /// <summary>Pontos desenhados como quadrados de Size pixels.</summary>
    public class PointsVisual3D : ScreenSpaceVisual3D
    {
        private double _size = 4;

        public double Size
        {
            get { return _size; }
            set { _size = value; MarcarAlterado(); }
        }

        protected override void Reconstruir(Projecao projecao)
        {
            var malha = new MeshGeometry3D();
            foreach (Point3D ponto in Points)
            {
                double meio = _size * projecao.MundoPorPixel(ponto) / 2;
                AdicionarRetangulo(malha, ponto, projecao.Direita * meio, projecao.Cima * meio);
            }
            Modelo.Geometry = malha;
        }
    }
}
