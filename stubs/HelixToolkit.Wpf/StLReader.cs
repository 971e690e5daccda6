// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Le arquivos STL binarios e ASCII. Cada solido vira um GeometryModel3D (sem material: quem le aplica o seu).
    /// </summary>
    public class StLReader
    {
        /// <summary>
        /// The dispatcher argument is ignored here, so models are built on the calling thread,
        /// while the library's reader keeps the dispatcher and builds the models on that
        /// dispatcher's thread.
        /// </summary>
        public StLReader(Dispatcher dispatcher = null)
        {
        }

        public Model3DGroup Read(string path)
        {
            byte[] dados = File.ReadAllBytes(path);
            var grupo = new Model3DGroup();
            if (dados.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(dados, 80) == dados.Length)
                LerBinario(dados, grupo);
            else
                LerAscii(Encoding.ASCII.GetString(dados), grupo);
            return grupo;
        }

        private static void LerBinario(byte[] dados, Model3DGroup grupo)
        {
            var malha = new MeshGeometry3D();
            uint triangulos = BitConverter.ToUInt32(dados, 80);
            for (int t = 0; t < triangulos; t++)
            {
                int inicio = 84 + 50 * t + 12; // pula a normal do triangulo
                for (int v = 0; v < 3; v++)
                {
                    int p = inicio + 12 * v;
                    malha.Positions.Add(new Point3D(BitConverter.ToSingle(dados, p), BitConverter.ToSingle(dados, p + 4), BitConverter.ToSingle(dados, p + 8)));
                    malha.TriangleIndices.Add(malha.Positions.Count - 1);
                }
            }
            grupo.Children.Add(new GeometryModel3D { Geometry = malha });
        }

        private static void LerAscii(string texto, Model3DGroup grupo)
        {
            MeshGeometry3D malha = null;
            var laco = new List<Point3D>();
            foreach (string linha in texto.Split('\n'))
            {
                string[] partes = linha.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 0) continue;
                switch (partes[0].ToLowerInvariant())
                {
                    case "solid":
                        malha = new MeshGeometry3D();
                        break;
                    case "vertex":
                        laco.Add(new Point3D(Numero(partes[1]), Numero(partes[2]), Numero(partes[3])));
                        break;
                    case "endloop":
                        if (malha == null) malha = new MeshGeometry3D();
                        for (int k = 1; k + 1 < laco.Count; k++)
                        {
                            foreach (Point3D p in new[] { laco[0], laco[k], laco[k + 1] })
                            {
                                malha.Positions.Add(p);
                                malha.TriangleIndices.Add(malha.Positions.Count - 1);
                            }
                        }
                        laco.Clear();
                        break;
                    case "endsolid":
                        if (malha != null) grupo.Children.Add(new GeometryModel3D { Geometry = malha });
                        malha = null;
                        break;
                }
            }
            if (malha != null) grupo.Children.Add(new GeometryModel3D { Geometry = malha });
        }

        private static double Numero(string texto)
        {
            return double.Parse(texto, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
