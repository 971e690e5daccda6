/*
 * Implements the sketch trim tool. A menu handler turns trim mode on, and a later click on a line
 * or circle/arc removes the piece between the two cut points that bracket the click. The click is
 * cast as a ray onto the sketch's plane, then routed by the entity's Type string to a line or arc
 * routine. Those routines gather intersections with the other visible geometries of the same
 * sketch, working in 2D plane coordinates through WorldToPlane/PlaneToWorld over the shared
 * PlaneComponents, and order them by line parameter or by angle. Trimming edits the entry in
 * place, may add one new line or arc, and ends by rebuilding the sketch visuals and the design
 * tree.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using MySql.Data.MySqlClient;
using System.Windows.Input.Manipulations;
using FluentIcons.Common;
using System.Runtime.ConstrainedExecution;
using System.Windows.Media.TextFormatting;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Needs an active sketch whose linked plane has an entry in _planeComponents, since click
        /// handling later projects onto that plane; either failure shows a message and turns no
        /// mode on.
        /// </summary>
        private void MenuApararEntidades_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSketch == null)
            {
                MessageBox.Show("Crie ou selecione um esboco antes de aparar entidades.");
                return;
            }

            if (_activeSketch.LinkedPlane == null || !_planeComponents.ContainsKey(_activeSketch.LinkedPlane))
            {
                MessageBox.Show("O esboco ativo nao possui plano vinculado valido.");
                return;
            }

            DesativarTodosModosAtivos();

            _isTrimMode = true;
            RegistrarAcao("Aparar", "Modo aparar entidades ativado — clique no segmento a remover");
        }

        /// <summary>
        /// Converts a viewport click into a point on the sketch plane and hands it to the trim
        /// routine for the entity's type. Locked entries, sketches with no registered plane and
        /// clicks whose ray misses the plane return without a message; types other than Linha and
        /// Circunferencia are ignored.
        /// </summary>
        private void ExecutarApararEntidade(SketchEntry sketch, SketchGeometryEntry geo, System.Windows.Point pos)
        {
            if (sketch == null || geo == null)
                return;

            if (geo.IsLocked)
                return;

            if (sketch.LinkedPlane == null)
                return;

            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out var comps))
                return;

            Ray3D? rayNullable = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (rayNullable == null)
                return;

            Ray3D ray = rayNullable.Value;
            // The plane is rebuilt from the stored origin and normal; IntersectRay gives null when
            // the ray cannot meet it, for example when parallel.
            Plane3D planePlane = new Plane3D(comps.Origin, comps.Normal);
            Point3D? clickP = planePlane.IntersectRay(ray);
            if (clickP == null)
                return;

            Point3D clickOnPlane = clickP.Value;

            if (geo.Type == "Linha")
            {
                ExecutarApararLinha(sketch, geo, comps, clickOnPlane);
            }
            else if (geo.Type == "Circunferencia")
            {
                ExecutarApararCircunferencia(sketch, geo, comps, clickOnPlane);
            }
        }

        /// <summary>
        /// Removes the stretch of the line between the cut points that bracket the click. Example:
        /// line (0,0)-(10,0) cut at t=0.3 and t=0.7, click at t=0.5: bounds are [0, 0.3, 0.7, 1],
        /// the click falls in interval 1, so the entry becomes (0,0)-(3,0) and a new line
        /// (7,0)-(10,0) is added.
        /// </summary>
        private void ExecutarApararLinha(SketchEntry sketch, SketchGeometryEntry geo, PlaneComponents comps, Point3D clickOnPlane)
        {
            List<Point3D> intersecoes = ColetarIntersecoesLinha(sketch, geo, comps);

            if (intersecoes.Count == 0)
            {
                MessageBox.Show("A linha nao possui intersecoes internas com outras geometrias.");
                return;
            }

            Point3D linhaP1 = geo.EdgeP1;
            Point3D linhaP2 = geo.EdgeP2;
            Vector3D linhaDir = linhaP2 - linhaP1;
            double linhaComp2 = linhaDir.LengthSquared;

            // A zero-length line has no direction, and the parameter divisions below would divide
            // by its zero squared length.
            if (linhaComp2 < 1e-18)
                return;

            // Click parameter along P1->P2 (0 at P1, 1 at P2), clamped so a click beyond either
            // end selects the end interval.
            double paramClick = Vector3D.DotProduct(clickOnPlane - linhaP1, linhaDir) / linhaComp2;
            paramClick = Math.Max(0.0, Math.Min(1.0, paramClick));

            List<KeyValuePair<double, Point3D>> paramsIntersecoes = new List<KeyValuePair<double, Point3D>>();

            // Only strictly interior intersections become cut points; one sitting on an endpoint
            // would give an empty interval.
            for (int i = 0; i < intersecoes.Count; i++)
            {
                double t = Vector3D.DotProduct(intersecoes[i] - linhaP1, linhaDir) / linhaComp2;
                if (t > 1e-6 && t < 1.0 - 1e-6)
                {
                    paramsIntersecoes.Add(new KeyValuePair<double, Point3D>(t, intersecoes[i]));
                }
            }

            if (paramsIntersecoes.Count == 0)
            {
                MessageBox.Show("A linha nao possui intersecoes internas validas para aparar.");
                return;
            }

            paramsIntersecoes.Sort(delegate (KeyValuePair<double, Point3D> a, KeyValuePair<double, Point3D> b)
            {
                return a.Key.CompareTo(b.Key);
            });

            // Bounds are 0, each sorted cut parameter, then 1, so interval i runs from bounds[i]
            // to bounds[i+1].
            List<double> limitesIntervalos = new List<double>();
            limitesIntervalos.Add(0.0);

            for (int i = 0; i < paramsIntersecoes.Count; i++)
            {
                limitesIntervalos.Add(paramsIntersecoes[i].Key);
            }
            limitesIntervalos.Add(1.0);

            int indiceIntervalo = -1;
            for (int i = 0; i < limitesIntervalos.Count - 1; i++)
            {
                // Bounds are inclusive with 1e-6 slack; a click exactly on a cut point matches the
                // earlier interval because the loop stops at the first hit.
                if (paramClick >= limitesIntervalos[i] - 1e-6 && paramClick <= limitesIntervalos[i + 1] + 1e-6)
                {
                    indiceIntervalo = i;
                    break;
                }
            }

            if (indiceIntervalo < 0)
                return;

            double tInicioIntervalo = limitesIntervalos[indiceIntervalo];
            double tFimIntervalo = limitesIntervalos[indiceIntervalo + 1];

            if (tInicioIntervalo < 1e-6 && tFimIntervalo > 1.0 - 1e-6)
            {
                MessageBox.Show("Nao e possivel remover a linha inteira. Use 'Remover Geometria'.");
                return;
            }

            // Any highlight or selection that refers to this entry is cleared before its endpoints
            // change.
            if (_hasHighlightedLine && _highlightedLineGeo == geo)
                LimparLineHighlight();
            if (_hasSelectedLine && _selectedLineGeo == geo)
                LimparLineSelection();

            // Clicked piece touches P1: P1 moves forward to the first cut point and the rest of
            // the line stays.
            if (tInicioIntervalo < 1e-6)
            {
                Point3D novoInicio = linhaP1 + linhaDir * tFimIntervalo;
                geo.EdgeP1 = novoInicio;
                RegistrarAcao("Aparar", $"{geo.Name} aparada — P1 movido para intersecao (Comp={(geo.EdgeP2 - geo.EdgeP1).Length:0.######})");
            }
            else if (tFimIntervalo > 1.0 - 1e-6)
            {
                // Clicked piece touches P2: P2 moves back to the last cut point.
                Point3D novoFim = linhaP1 + linhaDir * tInicioIntervalo;
                geo.EdgeP2 = novoFim;
                RegistrarAcao("Aparar", $"{geo.Name} aparada — P2 movido para intersecao (Comp={(geo.EdgeP2 - geo.EdgeP1).Length:0.######})");
            }
            else
            {
                // Interior piece: the entry keeps P1 up to the interval start, and the part from
                // the interval end to the old P2 becomes a new line. linhaP2 was read before
                // EdgeP2 is overwritten, so the new line still reaches the original end.
                Point3D ponto1 = linhaP1 + linhaDir * tInicioIntervalo;
                Point3D ponto2 = linhaP1 + linhaDir * tFimIntervalo;

                geo.EdgeP2 = ponto1;

                CriarLinhaNoEsbocoInterno(sketch, ponto2, linhaP2, comps);

                RegistrarAcao("Aparar", $"{geo.Name} aparada — segmento intermediario removido, nova linha criada");
            }

            // Visuals are rebuilt only after all edits, so the added line is included.
            ReconstruirVisuaisEsboco(sketch);
            PopulateDesignTree();
        }

        /// <summary>
        /// Removes the arc between the two consecutive cut angles that bracket the click, angles
        /// being measured in the U/V frame around the circle's center. At least two distinct angles
        /// are needed, since one cut cannot bound a closed piece of a circle.
        /// </summary>
        private void ExecutarApararCircunferencia(SketchEntry sketch, SketchGeometryEntry geo, PlaneComponents comps, Point3D clickOnPlane)
        {
            List<Point3D> intersecoes = ColetarIntersecoesCircunferencia(sketch, geo, comps);

            if (intersecoes.Count < 2)
            {
                MessageBox.Show("A circunferencia necessita de pelo menos 2 intersecoes para aparar.");
                return;
            }

            List<double> angulosIntersecoes = new List<double>();
            for (int i = 0; i < intersecoes.Count; i++)
            {
                // Angles are in [0, 2π) from U toward V, so they can be sorted and compared
                // directly.
                double angulo = CalcularAnguloNoPlano(intersecoes[i], geo.Center, comps.U, comps.V);
                angulosIntersecoes.Add(NormalizarAngulo(angulo));
            }

            double anguloClick = CalcularAnguloNoPlano(clickOnPlane, geo.Center, comps.U, comps.V);
            anguloClick = NormalizarAngulo(anguloClick);

            angulosIntersecoes.Sort();

            // After sorting, an angle within 1e-6 of the last kept one is dropped, so a point
            // reported by two geometries counts once.
            List<double> angulosUnicos = new List<double>();
            for (int i = 0; i < angulosIntersecoes.Count; i++)
            {
                if (angulosUnicos.Count == 0 || Math.Abs(angulosIntersecoes[i] - angulosUnicos[angulosUnicos.Count - 1]) > 1e-6)
                {
                    angulosUnicos.Add(angulosIntersecoes[i]);
                }
            }

            if (angulosUnicos.Count < 2)
            {
                MessageBox.Show("A circunferencia necessita de pelo menos 2 intersecoes distintas para aparar.");
                return;
            }

            int qntAng = angulosUnicos.Count;
            int indiceIntervalo = -1;
            // Interval i runs counterclockwise from angle i to angle i+1; the modulo makes the
            // last interval wrap from the largest angle back to the smallest. Example: cuts at 0
            // and π/2 with a click at π/4 match interval 0.
            for (int i = 0; i < qntAng; i++)
            {
                double aIni = angulosUnicos[i];
                double aFim = angulosUnicos[(i + 1) % qntAng];
                if (AnguloNaoIntervalo(anguloClick, aIni, aFim))
                {
                    indiceIntervalo = i;
                    break;
                }
            }

            if (indiceIntervalo < 0)
                return;

            double anguloIni = angulosUnicos[indiceIntervalo];
            double anguloFim = angulosUnicos[(indiceIntervalo + 1) % qntAng];

            // The kept part is the complement of the clicked interval: it starts where that
            // interval ends and ends where it starts. With cuts at 0 and π/2 and a click at π/4,
            // it runs from π/2 round to 0, a span of 3π/2.
            double vaoAnguloI = anguloFim;
            double vaoAnguloF = anguloIni;
            double vaoSpan = vaoAnguloF - vaoAnguloI;
            if (vaoSpan < 0)
                vaoSpan += 2.0 * Math.PI;

            if (vaoSpan < 1e-6)
            {
                MessageBox.Show("Nao e possivel remover a circunferencia inteira. Use 'Remover Geometria'.");
                return;
            }

            if (_hasHighlightedCircle && _highlightedCircleGeo == geo)
                LimparCircleHighlight();
            if (_hasSelectedCircle && _selectedCircleGeo == geo)
                LimparCircleSelection();

            // The current span is wrapped into [0, 2π); a span within 1e-6 of a full turn marks a
            // whole circle.
            double arcoExistenteI = geo.StartAngle;
            double arcoExistenteF = geo.EndAngle;
            double arcoExistenteSpan = arcoExistenteF - arcoExistenteI;
            if (arcoExistenteSpan < 0)
                arcoExistenteSpan += 2.0 * Math.PI;

            bool isCirculoCompleto = arcoExistenteSpan > (2.0 * Math.PI - 1e-6);

            // A whole circle simply becomes the kept arc.
            if (isCirculoCompleto)
            {
                geo.StartAngle = NormalizarAngulo(vaoAnguloI);
                geo.EndAngle = NormalizarAngulo(vaoAnguloF);
            }
            else
            {
                // On an existing arc, both cut angles lying inside it means the clicked piece is
                // interior: the longer remaining side stays in this entry and the shorter side, if
                // wider than 1e-6, becomes a new arc with the same center and radius.
                if (AnguloNaoIntervalo(anguloIni, arcoExistenteI, arcoExistenteF) &&
                    AnguloNaoIntervalo(anguloFim, arcoExistenteI, arcoExistenteF))
                {
                    // compP1 is the angular length from the arc start to the first cut, compP2
                    // from the second cut to the arc end, both wrapped into [0, 2π).
                    double compP1 = anguloIni - arcoExistenteI;
                    if (compP1 < 0)
                        compP1 += 2.0 * Math.PI;
                    double compP2 = arcoExistenteF - anguloFim;
                    if (compP2 < 0)
                        compP2 += 2.0 * Math.PI;

                    if (compP1 >= compP2)
                    {
                        geo.StartAngle = NormalizarAngulo(arcoExistenteI);
                        geo.EndAngle = NormalizarAngulo(anguloIni);

                        if (compP2 > 1e-6)
                        {
                            CriarArcoNoEsbocoInterno(sketch, geo.Center, geo.Radius,
                                NormalizarAngulo(anguloFim), NormalizarAngulo(arcoExistenteF), comps);
                        }
                    }
                    else
                    {
                        geo.StartAngle = NormalizarAngulo(anguloFim);
                        geo.EndAngle = NormalizarAngulo(arcoExistenteF);

                        if (compP1 > 1e-6)
                        {
                            CriarArcoNoEsbocoInterno(sketch, geo.Center, geo.Radius,
                                NormalizarAngulo(arcoExistenteI), NormalizarAngulo(anguloIni), comps);
                        }
                    }
                }
                else if (AnguloNaoIntervalo(anguloIni, arcoExistenteI, arcoExistenteF))
                {
                    // Only the first cut lies on the arc: keep from the arc start up to that cut.
                    geo.StartAngle = NormalizarAngulo(arcoExistenteI);
                    geo.EndAngle = NormalizarAngulo(anguloIni);
                }
                else if (AnguloNaoIntervalo(anguloFim, arcoExistenteI, arcoExistenteF))
                {
                    // Only the second cut lies on the arc: keep from that cut to the arc end.
                    geo.StartAngle = NormalizarAngulo(anguloFim);
                    geo.EndAngle = NormalizarAngulo(arcoExistenteF);
                }
            }

            // Final span is wrapped the same way; it is used only in the log message, which
            // reports angles in degrees.
            double spanFinal = geo.EndAngle - geo.StartAngle;
            if (spanFinal < 0)
                spanFinal += 2.0 * Math.PI;

            RegistrarAcao("Aparar", $"{geo.Name} aparada — arco de {geo.StartAngle * 180.0 / Math.PI:0.##}° a {geo.EndAngle * 180.0 / Math.PI:0.##}° (span={spanFinal * 180.0 / Math.PI:0.##}°)");

            ReconstruirVisuaisEsboco(sketch);
            PopulateDesignTree();
        }

        /// <summary>
        /// Collects points where other visible geometries in the sketch cross the target line
        /// strictly between its ends. Results are neither deduplicated nor sorted; the caller sorts
        /// them by parameter.
        /// </summary>
        private List<Point3D> ColetarIntersecoesLinha(SketchEntry sketch, SketchGeometryEntry geoAlvo, PlaneComponents comps)
        {
            List<Point3D> pontos = new List<Point3D>();

            Point3D lp1 = geoAlvo.EdgeP1;
            Point3D lp2 = geoAlvo.EdgeP2;

            for (int i = 0; i < sketch.Geometries.Count; i++)
            {
                SketchGeometryEntry outra = sketch.Geometries[i];
                if (outra == geoAlvo || !outra.IsVisible)
                    continue;

                if (outra.Type == "Linha")
                {
                    Point3D? inter = IntersecaoLinhaLinha(lp1, lp2, outra.EdgeP1, outra.EdgeP2, comps);
                    if (inter != null)
                    {
                        // IntersecaoLinhaLinha already allows slight overshoot on both segments;
                        // this re-check also excludes hits at the target's own endpoints while
                        // still accepting hits at the other line's endpoints.
                        double t = ParametroNaLinha(inter.Value, lp1, lp2);
                        double tOutra = ParametroNaLinha(inter.Value, outra.EdgeP1, outra.EdgeP2);
                        if (t > 1e-6 && t < 1.0 - 1e-6 && tOutra > -1e-6 && tOutra < 1.0 + 1e-6)
                        {
                            pontos.Add(inter.Value);
                        }
                    }
                }
                else if (outra.Type == "Circunferencia" && outra.Radius > 0)
                {
                    // Line-circle solutions are for the full circle; PontoNoArco then keeps only
                    // those on the other entry's arc.
                    List<Point3D> interList = IntersecaoLinhaCircunferencia(lp1, lp2, outra.Center, outra.Radius, comps);
                    for (int j = 0; j < interList.Count; j++)
                    {
                        double t = ParametroNaLinha(interList[j], lp1, lp2);
                        if (t > 1e-6 && t < 1.0 - 1e-6 && PontoNoArco(interList[j], outra, comps))
                        {
                            pontos.Add(interList[j]);
                        }
                    }
                }
            }

            return pontos;
        }

        /// <summary>
        /// Collects points where other visible geometries meet the target's full circle, regardless
        /// of the target's own arc limits, which the caller handles by angle. Hits on another line
        /// must lie within that segment.
        /// </summary>
        private List<Point3D> ColetarIntersecoesCircunferencia(SketchEntry sketch, SketchGeometryEntry geoAlvo, PlaneComponents comps)
        {
            List<Point3D> pontos = new List<Point3D>();

            for (int i = 0; i < sketch.Geometries.Count; i++)
            {
                SketchGeometryEntry outra = sketch.Geometries[i];
                if (outra == geoAlvo || !outra.IsVisible)
                    continue;

                if (outra.Type == "Linha")
                {
                    List<Point3D> interList = IntersecaoLinhaCircunferencia(outra.EdgeP1, outra.EdgeP2, geoAlvo.Center, geoAlvo.Radius, comps);
                    for (int j = 0; j < interList.Count; j++)
                    {
                        double tLinha = ParametroNaLinha(interList[j], outra.EdgeP1, outra.EdgeP2);
                        if (tLinha > -1e-6 && tLinha < 1.0 + 1e-6)
                        {
                            pontos.Add(interList[j]);
                        }
                    }
                }
                else if (outra.Type == "Circunferencia" && outra.Radius > 0)
                {
                    List<Point3D> interList = IntersecaoCircunferenciaCircunferencia(
                        geoAlvo.Center, geoAlvo.Radius, outra.Center, outra.Radius, comps);
                    // Circle-circle hits are filtered against the other entry's arc only, since
                    // the target is treated as a whole circle here.
                    pontos.AddRange(interList.Where(p => PontoNoArco(p, outra, comps)));
                }
            }

            return pontos;
        }

        /// <summary>
        /// Intersects two segments by solving a1 + t(a2-a1) = b1 + u(b2-b1) with 2D cross products
        /// and returns the point on segment a, or null when parallel or when either parameter is
        /// outside [0, 1] by more than 1e-6. Example: a (0,0)-(2,0), b (1,-1)-(1,1): denom=4,
        /// t=0.5, u=0.5, point (1,0).
        /// </summary>
        private Point3D? IntersecaoLinhaLinha(Point3D a1, Point3D a2, Point3D b1, Point3D b2, PlaneComponents comps)
        {
            WorldToPlane(a1, comps.Origin, comps.U, comps.V, out double x1, out double y1);
            WorldToPlane(a2, comps.Origin, comps.U, comps.V, out double x2, out double y2);
            WorldToPlane(b1, comps.Origin, comps.U, comps.V, out double x3, out double y3);
            WorldToPlane(b2, comps.Origin, comps.U, comps.V, out double x4, out double y4);

            double dx = x2 - x1;
            double dy = y2 - y1;
            double dx2 = x4 - x3;
            double dy2 = y4 - y3;

            // denom is the cross product of the two directions; near zero means parallel or
            // collinear lines, which have no single crossing point.
            double denom = dx * dy2 - dy * dx2;
            if (Math.Abs(denom) < 1e-12)
                return null;

            double t = ((x3 - x1) * dy2 - (y3 - y1) * dx2) / denom;
            double u = ((x3 - x1) * dy - (y3 - y1) * dx) / denom;

            if (t < -1e-6 || t > 1.0 + 1e-6)
                return null;
            if (u < -1e-6 || u > 1.0 + 1e-6)
                return null;

            double ix = x1 + t * dx;
            double iy = y1 + t * dy;

            return PlaneToWorld(ix, iy, comps.Origin, comps.U, comps.V);
        }

        /// <summary>
        /// Intersects a segment with a full circle by solving |P1 + t·d − C|² = r², a quadratic in
        /// t, keeping roots with t in [0, 1] plus 1e-6 slack. Example: segment (-2,0)-(2,0) and
        /// unit circle at the origin: a=16, b=-16, c=3, delta=64, t=0.25 and 0.75, points (-1,0)
        /// and (1,0).
        /// </summary>
        private List<Point3D> IntersecaoLinhaCircunferencia(Point3D l1, Point3D l2, Point3D centro, double raio, PlaneComponents comps)
        {
            List<Point3D> resultados = new List<Point3D>();

            WorldToPlane(l1, comps.Origin, comps.U, comps.V, out double x1, out double y1);
            WorldToPlane(l2, comps.Origin, comps.U, comps.V, out double x2, out double y2);
            WorldToPlane(centro, comps.Origin, comps.U, comps.V, out double cx, out double cy);

            double dx = x2 - x1;
            double dy = y2 - y1;
            double fx = x1 - cx;
            double fy = y1 - cy;

            double a = dx * dx + dy * dy;
            double b = 2.0 * (fx * dx + fy * dy);
            double c = fx * fx + fy * fy - raio * raio;

            double delta = b * b - 4.0 * a * c;
            // Negative delta means the line misses the circle; a near-zero a means a zero-length
            // segment, for which the root formula would divide by zero.
            if (delta < 0 || a < 1e-18)
                return resultados;

            double sqrtDelta = Math.Sqrt(delta);
            double t1 = (-b - sqrtDelta) / (2.0 * a);
            double t2 = (-b + sqrtDelta) / (2.0 * a);

            if (t1 >= -1e-6 && t1 <= 1.0 + 1e-6)
            {
                double ix = x1 + t1 * dx;
                double iy = y1 + t1 * dy;
                resultados.Add(PlaneToWorld(ix, iy, comps.Origin, comps.U, comps.V));
            }

            // The second root is added only when delta exceeds 1e-12, so a tangent point is not
            // reported twice.
            if (delta > 1e-12 && t2 >= -1e-6 && t2 <= 1.0 + 1e-6)
            {
                double ix = x1 + t2 * dx;
                double iy = y1 + t2 * dy;
                resultados.Add(PlaneToWorld(ix, iy, comps.Origin, comps.U, comps.V));
            }

            return resultados;
        }

        /// <summary>
        /// Intersects two full circles: a is the distance from c1 to the foot of the common chord
        /// along the center line, h is half the chord length, and the points lie ±h perpendicular
        /// to that line. Example: unit circles at (0,0) and (1,0): d=1, a=0.5, h≈0.866, points
        /// (0.5, ±0.866).
        /// </summary>
        private List<Point3D> IntersecaoCircunferenciaCircunferencia(Point3D c1, double r1, Point3D c2, double r2, PlaneComponents comps)
        {
            List<Point3D> resultados = new List<Point3D>();

            WorldToPlane(c1, comps.Origin, comps.U, comps.V, out double x1, out double y1);
            WorldToPlane(c2, comps.Origin, comps.U, comps.V, out double x2, out double y2);

            double dx = x2 - x1;
            double dy = y2 - y1;
            double d = Math.Sqrt(dx * dx + dy * dy);

            // Concentric circles return nothing, even when they coincide; circles too far apart,
            // or one inside the other, also return nothing.
            if (d < 1e-9)
                return resultados;

            if (d > r1 + r2 + 1e-9)
                return resultados;
            if (d < Math.Abs(r1 - r2) - 1e-9)
                return resultados;

            double a = (r1 * r1 - r2 * r2 + d * d) / (2.0 * d);
            double h2 = r1 * r1 - a * a;
            // Rounding can leave h2 slightly negative when the circles just touch; clamping keeps
            // Math.Sqrt from returning NaN.
            if (h2 < 0)
                h2 = 0;
            double h = Math.Sqrt(h2);

            double pmx = x1 + a * dx / d;
            double pmy = y1 + a * dy / d;

            // Touching circles give a single point.
            if (h < 1e-9)
            {
                resultados.Add(PlaneToWorld(pmx, pmy, comps.Origin, comps.U, comps.V));
            }
            else
            {
                double offX = h * dy / d;
                double offY = h * dx / d;

                double ix1 = pmx + offX;
                double iy1 = pmy - offY;
                double ix2 = pmx - offX;
                double iy2 = pmy + offY;

                resultados.Add(PlaneToWorld(ix1, iy1, comps.Origin, comps.U, comps.V));
                resultados.Add(PlaneToWorld(ix2, iy2, comps.Origin, comps.U, comps.V));
            }

            return resultados;
        }

        /// <summary>
        /// Projection parameter of a point onto the line through p1 and p2, not clamped: 0 at p1, 1
        /// at p2, outside [0, 1] beyond the ends; a zero-length segment gives 0.
        /// </summary>
        private double ParametroNaLinha(Point3D ponto, Point3D p1, Point3D p2)
        {
            Vector3D dir = p2 - p1;
            double len2 = dir.LengthSquared;
            if (len2 < 1e-18)
                return 0;
            return Vector3D.DotProduct(ponto - p1, dir) / len2;
        }

        /// <summary>
        /// Angle of ponto around centro, using its dot products with u and v as x and y, mapped
        /// from Atan2's (-π, π] into [0, 2π).
        /// </summary>
        private double CalcularAnguloNoPlano(Point3D ponto, Point3D centro, Vector3D u, Vector3D v)
        {
            Vector3D d = ponto - centro;
            double x = Vector3D.DotProduct(d, u);
            double y = Vector3D.DotProduct(d, v);
            double angulo = Math.Atan2(y, x);
            if (angulo < 0)
                angulo += 2.0 * Math.PI;
            return angulo;
        }

        /// <summary>
        /// Wraps a finite angle into [0, 2π) by adding or subtracting whole turns.
        /// </summary>
        private double NormalizarAngulo(double angulo)
        {
            while (angulo < 0)
                angulo += 2.0 * Math.PI;
            while (angulo >= 2.0 * Math.PI)
                angulo -= 2.0 * Math.PI;
            return angulo;
        }

        /// <summary>
        /// True when angulo lies on the counterclockwise run from aIni to aFim, ends included. When
        /// aIni &gt; aFim after wrapping, the run crosses 0, so the test becomes an OR. Example:
        /// aIni=5.5, aFim=0.5: 6.0 and 0.2 are inside, 3.0 is not.
        /// </summary>
        private bool AnguloNaoIntervalo(double angulo, double aIni, double aFim)
        {
            angulo = NormalizarAngulo(angulo);
            aIni = NormalizarAngulo(aIni);
            aFim = NormalizarAngulo(aFim);

            if (aIni <= aFim)
            {
                return angulo >= aIni && angulo <= aFim;
            }
            else
            {
                return angulo >= aIni || angulo <= aFim;
            }
        }

        /// <summary>
        /// Tells whether a point on the circle lies on the entry's arc. A stored span of nearly a
        /// full turn counts as a whole circle without an angle test; otherwise the limits are
        /// widened by 1e-9 so hits at the arc ends pass.
        /// </summary>
        private bool PontoNoArco(Point3D ponto, SketchGeometryEntry arco, PlaneComponents comps)
        {
            if (arco.EndAngle - arco.StartAngle > 2.0 * Math.PI - 1e-6)
                return true;
            double angulo = CalcularAnguloNoPlano(ponto, arco.Center, comps.U, comps.V);
            return AnguloNaoIntervalo(angulo, arco.StartAngle - 1e-9, arco.EndAngle + 1e-9);
        }

        /// <summary>
        /// Adds a Linha entry with a generated unique name; segments shorter than 1e-9 are skipped.
        /// The visual goes into the viewport only when the sketch is shown, though the entry is
        /// marked visible; the caller rebuilds visuals afterwards.
        /// </summary>
        private void CriarLinhaNoEsbocoInterno(SketchEntry sketch, Point3D p1, Point3D p2, PlaneComponents comps)
        {
            if (sketch == null)
                return;

            double comp = (p2 - p1).Length;
            if (comp < 1e-9)
                return;

            ModelVisual3D vis = CriarLinhaVisual(p1, p2);
            if (sketch.IsVisible)
            {
                viewport.Children.Add(vis);
            }

            SketchGeometryEntry novoGeo = new SketchGeometryEntry()
            {
                Name = GerarNomeUnicoGeometria(sketch, "Linha"),
                Type = "Linha",
                EdgeP1 = p1,
                EdgeP2 = p2,
                Visual = vis,
                IsVisible = true
            };
            sketch.Geometries.Add(novoGeo);
        }
    }
}
