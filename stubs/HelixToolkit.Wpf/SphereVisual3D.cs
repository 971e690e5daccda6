// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Esfera que refaz a sua malha quando o centro ou o raio mudam.</summary>
    public class SphereVisual3D : ModelVisual3D
    {
        /// <summary>
        /// The sphere always uses these fixed 24 slices and 12 stacks, while the library's
        /// SphereVisual3D lets the caller set the divisions through ThetaDiv and PhiDiv.
        /// </summary>
        private const int Fatias = 24;
        private const int Pilhas = 12;
        private readonly GeometryModel3D _modelo = new GeometryModel3D();
        private Point3D _center;
        private double _radius = 1;

        public SphereVisual3D()
        {
            Content = _modelo;
            Reconstruir();
        }

        public Point3D Center
        {
            get { return _center; }
            set { _center = value; Reconstruir(); }
        }

        public double Radius
        {
            get { return _radius; }
            set { _radius = value; Reconstruir(); }
        }

        public Material Material
        {
            get { return _modelo.Material; }
            set { _modelo.Material = value; }
        }

        private void Reconstruir()
        {
            var malha = new MeshGeometry3D();
            for (int i = 0; i <= Pilhas; i++)
            {
                double phi = Math.PI * i / Pilhas;
                for (int j = 0; j <= Fatias; j++)
                {
                    double theta = 2 * Math.PI * j / Fatias;
                    var normal = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    malha.Positions.Add(_center + normal * _radius);
                    malha.Normals.Add(normal);
                }
            }
            for (int i = 0; i < Pilhas; i++)
            {
                for (int j = 0; j < Fatias; j++)
                {
                    int a = i * (Fatias + 1) + j, b = a + Fatias + 1;
                    foreach (int indice in new[] { a, b, a + 1, a + 1, b, b + 1 })
                        malha.TriangleIndices.Add(indice);
                }
            }
            _modelo.Geometry = malha;
        }
    }
}
