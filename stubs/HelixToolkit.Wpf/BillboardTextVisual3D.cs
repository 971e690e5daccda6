// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Texto sempre de frente para a camera, com o tamanho em pixels da fonte.</summary>
    public class BillboardTextVisual3D : ScreenSpaceVisual3D
    {
        private string _text;
        private Point3D _position;
        private Brush _foreground = Brushes.Black;
        private Brush _background;
        private double _fontSize = 12;
        private Thickness _padding;
        private Size _tamanhoPixels;
        private bool _textoAlterado = true;

        public string Text { get { return _text; } set { _text = value; AlterarTexto(); } }
        public Brush Foreground { get { return _foreground; } set { _foreground = value; AlterarTexto(); } }
        public Brush Background { get { return _background; } set { _background = value; AlterarTexto(); } }
        public double FontSize { get { return _fontSize; } set { _fontSize = value; AlterarTexto(); } }
        public Thickness Padding { get { return _padding; } set { _padding = value; AlterarTexto(); } }

        public Point3D Position
        {
            get { return _position; }
            set { _position = value; MarcarAlterado(); }
        }

        private void AlterarTexto()
        {
            _textoAlterado = true;
            MarcarAlterado();
        }

        protected override void Reconstruir(Projecao projecao)
        {
            if (_textoAlterado)
            {
                _textoAlterado = false;
                // The label always uses the TextBlock's default font family and weight, while the
                // library's BillboardTextVisual3D also takes properties such as FontFamily and
                // FontWeight.
                var etiqueta = new Border
                {
                    Background = _background,
                    Padding = _padding,
                    Child = new TextBlock { Text = _text ?? string.Empty, Foreground = _foreground, FontSize = _fontSize }
                };
                etiqueta.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                etiqueta.Arrange(new Rect(etiqueta.DesiredSize));
                _tamanhoPixels = etiqueta.DesiredSize;
                var imagem = new RenderTargetBitmap(
                    Math.Max(1, (int)Math.Ceiling(_tamanhoPixels.Width)), Math.Max(1, (int)Math.Ceiling(_tamanhoPixels.Height)),
                    96, 96, PixelFormats.Pbgra32);
                imagem.Render(etiqueta);
                PintarCom(new ImageBrush(imagem));
            }

            var malha = new MeshGeometry3D();
            double mundoPorPixel = projecao.MundoPorPixel(_position);
            AdicionarRetangulo(malha, _position,
                projecao.Direita * (_tamanhoPixels.Width * mundoPorPixel / 2),
                projecao.Cima * (_tamanhoPixels.Height * mundoPorPixel / 2));
            Modelo.Geometry = malha;
        }
    }
}
