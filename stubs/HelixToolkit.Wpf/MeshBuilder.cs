// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Monta uma malha de triangulos. As normais ficam por conta do WPF, que as calcula quando a malha nao as traz.</summary>
    public class MeshBuilder
    {
        private readonly MeshGeometry3D _malha = new MeshGeometry3D();

        public MeshBuilder(bool generateNormals = true, bool generateTextureCoordinates = false)
        {
        }

        public void AddTriangle(Point3D p0, Point3D p1, Point3D p2)
        {
            int inicio = _malha.Positions.Count;
            _malha.Positions.Add(p0);
            _malha.Positions.Add(p1);
            _malha.Positions.Add(p2);
            _malha.TriangleIndices.Add(inicio);
            _malha.TriangleIndices.Add(inicio + 1);
            _malha.TriangleIndices.Add(inicio + 2);
        }

        public void AddQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            AddTriangle(p0, p1, p2);
            AddTriangle(p2, p3, p0);
        }

        public MeshGeometry3D ToMesh(bool freeze = false)
        {
            if (freeze) _malha.Freeze();
            return _malha;
        }
    }
}
