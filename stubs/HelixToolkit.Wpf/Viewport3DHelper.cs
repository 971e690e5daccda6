// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Raio em coordenadas do mundo.</summary>
    public class Ray3D
    {
        public Ray3D(Point3D origin, Vector3D direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Point3D Origin { get; }
        public Vector3D Direction { get; }
    }

    public static class Viewport3DHelper
    {
        /// <summary>Um acerto do teste de clique, em coordenadas do mundo.</summary>
        public class HitResult
        {
            /// <summary>
            /// This HitResult carries only these four values, while the library's HitResult also
            /// carries Distance, Mesh and RayHit. Callers here learn the distance only from each
            /// hit's place in the sorted list.
            /// </summary>
            public Visual3D Visual { get; set; }
            public Model3D Model { get; set; }
            public Point3D Position { get; set; }
            public Vector3D Normal { get; set; }
        }

        /// <summary>
        /// Raio que passa pelo ponto da tela. Com camera ortografica o raio parte do plano proximo
        /// (que pode ficar atras da camera), para alcancar tudo o que aparece.
        /// </summary>
        public static Ray3D GetRay(Viewport3D viewport, Point position)
        {
            var camera = viewport.Camera as ProjectionCamera;
            double largura = viewport.ActualWidth, altura = viewport.ActualHeight;
            if (camera == null || largura <= 0 || altura <= 0) return null;

            var projecao = new ScreenSpaceVisual3D.Projecao(camera, largura);
            Vector3D frente = projecao.Frente, direita = projecao.Direita, cima = projecao.Cima;

            double x = 2 * position.X / largura - 1;
            double y = 1 - 2 * position.Y / altura;

            if (camera is OrthographicCamera ortografica)
            {
                double meiaLargura = ortografica.Width / 2;
                Point3D origem = ortografica.Position + frente * ortografica.NearPlaneDistance
                    + direita * (x * meiaLargura) + cima * (y * meiaLargura * altura / largura);
                return new Ray3D(origem, frente);
            }

            double tangente = Math.Tan(((PerspectiveCamera)camera).FieldOfView * Math.PI / 360);
            Vector3D direcao = frente + direita * (x * tangente) + cima * (y * tangente * altura / largura);
            direcao.Normalize();
            return new Ray3D(camera.Position, direcao);
        }

        /// <summary>Todos os triangulos sob o ponto da tela, o mais proximo da camera primeiro.</summary>
        public static IList<HitResult> FindHits(Viewport3D viewport, Point position)
        {
            var camera = viewport.Camera as ProjectionCamera;
            var acertos = new List<Tuple<double, HitResult>>();
            if (camera == null) return new List<HitResult>();
            Vector3D frente = camera.LookDirection;
            frente.Normalize();

            VisualTreeHelper.HitTest(viewport, null, resultado =>
            {
                if (resultado is RayMeshGeometry3DHitTestResult malha)
                {
                    Matrix3D paraMundo = TransformacaoParaMundo(malha);
                    Point3D a = paraMundo.Transform(malha.MeshHit.Positions[malha.VertexIndex1]);
                    Point3D b = paraMundo.Transform(malha.MeshHit.Positions[malha.VertexIndex2]);
                    Point3D c = paraMundo.Transform(malha.MeshHit.Positions[malha.VertexIndex3]);
                    Point3D ponto = new Point3D(
                        a.X * malha.VertexWeight1 + b.X * malha.VertexWeight2 + c.X * malha.VertexWeight3,
                        a.Y * malha.VertexWeight1 + b.Y * malha.VertexWeight2 + c.Y * malha.VertexWeight3,
                        a.Z * malha.VertexWeight1 + b.Z * malha.VertexWeight2 + c.Z * malha.VertexWeight3);
                    Vector3D normal = Vector3D.CrossProduct(b - a, c - a);
                    if (normal.Length > 0) normal.Normalize();
                    if (Vector3D.DotProduct(normal, frente) > 0) normal = -normal;

                    acertos.Add(Tuple.Create(Vector3D.DotProduct(ponto - camera.Position, frente), new HitResult
                    {
                        Visual = malha.VisualHit,
                        Model = malha.ModelHit,
                        Position = ponto,
                        Normal = normal
                    }));
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));

            return acertos.OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
        }

        /// <summary>Transformacoes do modelo atingido (e dos grupos que o contem) seguidas das dos visuais ate o Viewport3D.</summary>
        private static Matrix3D TransformacaoParaMundo(RayMeshGeometry3DHitTestResult acerto)
        {
            Matrix3D matriz = Matrix3D.Identity;
            if (acerto.VisualHit is ModelVisual3D visualModelo && visualModelo.Content != null)
                AcumularAteModelo(visualModelo.Content, acerto.ModelHit, ref matriz);
            for (DependencyObject no = acerto.VisualHit; no is Visual3D visual; no = VisualTreeHelper.GetParent(no))
                Anexar(ref matriz, visual.Transform);
            return matriz;
        }

        private static bool AcumularAteModelo(Model3D atual, Model3D alvo, ref Matrix3D matriz)
        {
            bool achou = atual == alvo;
            if (!achou && atual is Model3DGroup grupo)
            {
                foreach (Model3D filho in grupo.Children)
                {
                    if (AcumularAteModelo(filho, alvo, ref matriz))
                    {
                        achou = true;
                        break;
                    }
                }
            }
            if (achou) Anexar(ref matriz, atual.Transform);
            return achou;
        }

        private static void Anexar(ref Matrix3D matriz, Transform3D transformacao)
        {
            if (transformacao != null) matriz.Append(transformacao.Value);
        }
    }
}
