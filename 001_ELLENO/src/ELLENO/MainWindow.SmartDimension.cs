using FluentIcons.Wpf;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Point = System.Windows.Point;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace _ELLENO
{
    /// <summary>
    /// Implementação do recurso "Medir Inteligente" para a sketch2D (medição de linha e circunferência,
    /// com exibição de dimensão em popup flutuante e etiqueta 3D com linha de referência).
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Processamento principal

        /// <summary>
        /// Ponto de entrada principal do Medir Inteligente para uma LINHA selecionada ou em hover.
        /// Verifica se a geometria está bloqueada, captura o comprimento atual, exibe o popup
        /// de edição de dimensão flutuante e, se confirmado, atualiza a geometria e cria uma etiqueta 3D.
        /// </summary>
        private void ProcessarMedirInteligenteLinha()
        {
            SketchGeometryEntry geo = ObterLinhaAlvo();
            SketchEntry sketch = ObterSketchAlvoDaLinha();
            if (geo == null || sketch == null) return;

            // Verifica se a geometria está bloqueada antes de qualquer popup ou alteração.
            if (geo.IsLocked)
            {
                // The lock check runs before the popup, so a locked geometry never opens the
                // dialog. The mode flag is left as it is.
                RegistrarAcao("Medicao", string.Format(
                    "Medir Inteligente: {0} esta bloqueada, edicao impedida",
                    geo.Name ?? "Linha"));
                return;
            }

            double comprimentoAtual = CalcularComprimentoLinha(geo);
            string nomeGeometria = FormatarNomeGeometriaMI(geo, sketch);

            // Exibe o popup de edição de dimensão flutuante e aguarda confirmação do usuário.
            double novoComprimento = ExibirPopupEdicaoDimensao("Comprimento", nomeGeometria, comprimentoAtual);
            // -1 sinaliza cancelamento
            if (novoComprimento <= 0.0)
            {
                // Cancelling, or entering a non-positive value, also leaves the mode in this entry
                // path.
                _isSmartDimensionMode = false;
                RegistrarAcao("Medicao", "Medir Inteligente cancelado pelo usuario");
                return;
            }

            // Atualiza a geometria se o valor foi alterado
            if (ValorFoiAlterado(comprimentoAtual, novoComprimento))
            {
                // Values within 1e-9 of the current one count as unchanged, so retyping the same
                // number does not rebuild visuals.
                AplicarNovoComprimentoLinhaMI(geo, sketch, novoComprimento);
            }

            // Remove etiquetas antigas e cria a nova
            LimparAnotacoesMedirInteligente();
            // The value here is always positive, because non-positive results returned earlier.
            // The label therefore shows the confirmed value.
            CriarAnotacaoLinhaMI(geo, sketch, novoComprimento > 0.0 ? novoComprimento : comprimentoAtual);

            // Registra ação no painel lateral
            RegistrarAcaoMedirInteligente(geo, comprimentoAtual, novoComprimento);

            // Sai do modo Medir Inteligente após aplicar a dimensão com sucesso
            _isSmartDimensionMode = false;
            RegistrarAcao("Medicao", "Modo Medir Inteligente desativado apos aplicacao");
        }

        /// <summary>
        /// Ponto de entrada principal do Medir Inteligente para uma CIRCUNFERÊNCIA selecionada ou em hover.
        /// Verifica se a geometria está bloqueada, captura o diâmetro atual, exibe o popup
        /// de edição de dimensão flutuante e, se confirmado, atualiza a geometria e cria uma etiqueta 3D.
        /// </summary>
        private void ProcessarMedirInteligenteCircunferencia()
        {
            SketchGeometryEntry geo = ObterCircunferenciaAlvo();
            SketchEntry sketch = ObterSketchAlvoDaCircunferencia();
            if (geo == null || sketch == null) return;

            // Verifica se a geometria está bloqueada antes de qualquer popup ou alteração.
            if (geo.IsLocked)
            {
                RegistrarAcao("Medicao", string.Format(
                    "Medir Inteligente: {0} esta bloqueada, edicao impedida",
                    geo.Name ?? "Circunferencia"));
                return;
            }

            // For example, radius 2.5 gives diameter 5.
            double diametroAtual = geo.Radius * 2.0;
            string nomeGeometria = FormatarNomeGeometriaMI(geo, sketch);

            // Exibe o popup de edição de dimensão flutuante e aguarda confirmação do usuário.
            // Para Medir Inteligente, o campo é fixado em "Diâmetro"
            double novoDiametro = ExibirPopupEdicaoDimensao("Diametro", nomeGeometria, diametroAtual);
            // -1 sinaliza cancelamento
            if (novoDiametro <= 0.0)
            {
                // Cancelling, or entering a non-positive value, also leaves the mode in this entry
                // path.
                _isSmartDimensionMode = false;
                RegistrarAcao("Medicao", "Medir Inteligente cancelado pelo usuario");
                return;
            }

            // Atualiza a geometria se o valor foi alterado
            if (ValorFoiAlterado(diametroAtual, novoDiametro))
            {
                // Geometry is changed only when the diameter differs by more than 1e-9.
                AplicarNovoDiametroCircunferenciaMI(geo, sketch, novoDiametro);
            }

            // Remove etiquetas antigas e cria a nova
            LimparAnotacoesMedirInteligente();
            // All labels were cleared just before, so after this call only the label for this
            // circle exists.
            CriarAnotacaoCircunferenciaMI(geo, sketch, novoDiametro > 0.0 ? novoDiametro : diametroAtual);

            // Registra ação no painel lateral
            RegistrarAcaoMedirInteligente(geo, diametroAtual, novoDiametro);

            // Sai do modo Medir Inteligente após aplicar a dimensão com sucesso
            _isSmartDimensionMode = false;
            RegistrarAcao("Medicao", "Modo Medir Inteligente desativado apos aplicacao");
        }

        /// <summary>
        /// Retorna a geometria LINHA alvo para processamento do Medir Inteligente.
        /// Prioriza a geometria em hover com cursor sobre ela;
        /// caso contrário, retorna a última linha selecionada.
        /// </summary>
        private SketchGeometryEntry ObterLinhaAlvo()
        {
            // Hover wins over selection, so a hovered line is measured even when another line is
            // selected.
            if (_hasHighlightedLine && _highlightedLineGeo != null)
                return _highlightedLineGeo;

            if (_hasSelectedLine && _selectedLineGeo != null)
                return _selectedLineGeo;

            return null;
        }

        /// <summary>
        /// Retorna o esboço pai de uma geometria LINHA alvo (hover ou seleção).
        /// Necessário para reconstruir geometrias conectadas e sobreposições visuais após alteração.
        /// </summary>
        private SketchEntry ObterSketchAlvoDaLinha()
        {
            // The sketch uses the same hover-then-selection order as ObterLinhaAlvo, so geometry
            // and sketch come from the same source.
            if (_hasHighlightedLine && _highlightedLineSketch != null)
                return _highlightedLineSketch;

            if (_hasSelectedLine && _selectedLineSketch != null)
                return _selectedLineSketch;

            return null;
        }

        /// <summary>
        /// Retorna a geometria CIRCUNFERÊNCIA alvo para processamento do Medir Inteligente.
        /// Prioriza a geometria em hover com cursor sobre ela;
        /// caso contrário, retorna a última circunferência selecionada.
        /// </summary>
        private SketchGeometryEntry ObterCircunferenciaAlvo()
        {
            if (_hasHighlightedCircle && _highlightedCircleGeo != null)
                return _highlightedCircleGeo;

            if (_hasSelectedCircle && _selectedCircleGeo != null)
                return _selectedCircleGeo;

            return null;
        }

        /// <summary>
        /// Retorna o esboço pai de uma geometria CIRCUNFERÊNCIA alvo (hover ou seleção).
        /// Necessário para reconstruir sobreposições visuais após alteração do raio.
        /// </summary>
        private SketchEntry ObterSketchAlvoDaCircunferencia()
        {
            // The sketch uses the same hover-then-selection order as ObterCircunferenciaAlvo, so
            // geometry and sketch come from the same source.
            if (_hasHighlightedCircle && _highlightedCircleSketch != null)
                return _highlightedCircleSketch;

            if (_hasSelectedCircle && _selectedCircleSketch != null)
                return _selectedCircleSketch;

            return null;
        }

        /// <summary>
        /// Calcula o comprimento atual de uma geometria LINHA com base na distância entre EdgeP1 e EdgeP2.
        /// </summary>
        private double CalcularComprimentoLinha(SketchGeometryEntry geo)
        {
            var v = geo.EdgeP2 - geo.EdgeP1;
            return v.Length;
        }

        /// <summary>
        /// Retorna o nome completo da geometria no formato "Geometria@Esboco",
        /// usado como título do popup de edição.
        /// </summary>
        private string FormatarNomeGeometriaMI(SketchGeometryEntry geo, SketchEntry sketch)
        {
            string nomeGeometria = geo.Name ?? "Geometria";
            string nomeSketch = sketch.Name ?? "Esboco";
            // With both names null this gives "Geometria@Esboco".
            return nomeGeometria + "@" + nomeSketch;
        }

        /// <summary>
        /// Verifica se o valor retornado pelo popup de edição difere do valor original
        /// dentro de uma tolerância numérica mínima (1e-9).
        /// </summary>
        private bool ValorFoiAlterado(double valorOriginal, double novoValor)
        {
            // The tolerance is absolute, not relative to the size of the value.
            return Math.Abs(novoValor - valorOriginal) > 1e-9;
        }

        /// <summary>
        /// Exibe o popup flutuante de edição de dimensão (SmartDimensionWindow).
        /// Retorna o novo valor (positivo) inserido pelo usuário, ou -1 se a operação
        /// foi cancelada ou o valor não é positivo.
        /// </summary>
        private double ExibirPopupEdicaoDimensao(string labelValor, string nomeGeometria, double valorAtual)
        {
            var popup = new SmartDimensionWindow(labelValor, nomeGeometria, valorAtual, labelValor);
            // Owner keeps the modal popup tied to this window.
            popup.Owner = this;

            // ShowDialog blocks until the popup closes. It returns true only for an accepted
            // dialog.
            bool? resultado = popup.ShowDialog();
            // Zero or negative entries are reported as -1, the same as a cancel, so callers test
            // for <= 0.
            if (resultado == true && popup.Confirmed && popup.ResultValue > 0.0)
            {
                return popup.ResultValue;
            }

            return -1.0;
        }

        /// <summary>
        /// Atualiza a geometria LINHA com o novo comprimento informado,
        /// mantendo o ponto EdgeP1 fixo e reposicionando a ponta final na mesma direção,
        /// propagando o deslocamento para geometrias conectadas.
        /// O registro de ação fica delegado ao chamador (RegistrarAcaoMedirInteligente).
        /// </summary>
        private void AplicarNovoComprimentoLinhaMI(SketchGeometryEntry geo, SketchEntry sketch, double novoComprimento)
        {
            // The old end point is kept before it is overwritten. PropagarMovimentoPonto receives
            // this old position to find geometries attached there.
            Point3D pontoAnterior = geo.EdgeP2;

            Vector3D dir = geo.EdgeP2 - geo.EdgeP1;
            // A zero-length line has no direction, so the geometry is left unchanged.
            if (dir.Length < 1e-12) return;
            dir.Normalize();

            // EdgeP1 stays fixed and EdgeP2 moves along the old direction. For example, P1
            // (0,0,0), P2 (3,4,0) and new length 10 give dir (0.6,0.8,0), so P2 becomes (6,8,0)
            // and the displacement is (3,4,0).
            Point3D novoPonto = geo.EdgeP1 + dir * novoComprimento;
            geo.EdgeP2 = novoPonto;

            Vector3D deslocamento = novoPonto - pontoAnterior;
            // Propagation is skipped when the end point did not move in any meaningful way.
            if (deslocamento.Length > 1e-12)
            {
                PropagarMovimentoPonto(pontoAnterior, deslocamento, geo);
            }

            // Visuals are rebuilt after propagation so connected geometries are drawn at their
            // moved positions.
            ReconstruirVisuaisEsboco(sketch);

            // Se a geometria é a linha selecionada, atualizar os visuais de seleção
            if (_hasSelectedLine && _selectedLineGeo == geo)
            {
                AtualizarLineSelectionVisuals();
            }
        }

        /// <summary>
        /// Atualiza a geometria CIRCUNFERÊNCIA com o novo diâmetro informado,
        /// mantendo o centro fixo no espaço 3D e alterando apenas o raio.
        /// Marca a dimensão como bloqueada e registra a ação.
        /// </summary>
        private void AplicarNovoDiametroCircunferenciaMI(SketchGeometryEntry geo, SketchEntry sketch, double novoDiametro)
        {
            double novoRaio = novoDiametro / 2.0;
            // A non-positive radius leaves the circle unchanged.
            if (novoRaio <= 0.0) return;

            geo.Radius = novoRaio;
            // Only the circle path sets IsDimensionLocked. The line path leaves it untouched.
            geo.IsDimensionLocked = true;

            ReconstruirVisuaisEsboco(sketch);
            RegistrarAcao("Medicao", "Dimensao inteligente aplicada: diametro bloqueado para " + (geo.Name ?? "Circunferencia"));
        }

        /// <summary>
        /// Cria uma etiqueta 3D BillboardTextVisual3D acompanhando a geometria LINHA,
        /// deslocada perpendicularmente ao meio da linha. A etiqueta exibe apenas o comprimento
        /// e é ligada à linha por uma linha de referência.
        /// </summary>
        private void CriarAnotacaoLinhaMI(SketchGeometryEntry geo, SketchEntry sketch, double comprimento)
        {
            Point3D meio = new Point3D(
                (geo.EdgeP1.X + geo.EdgeP2.X) / 2.0,
                (geo.EdgeP1.Y + geo.EdgeP2.Y) / 2.0,
                (geo.EdgeP1.Z + geo.EdgeP2.Z) / 2.0);

            Vector3D offsetPerp = CalcularOffsetPerpendicularLinha(geo, sketch);
            // The label sits 30% of the line length away from the midpoint, at least 2 units. For
            // example, length 20 gives 6, and length 4 gives 1.2, which is raised to 2.
            double distanciaOffset = Math.Max((geo.EdgeP2 - geo.EdgeP1).Length * 0.3, 2.0);

            Point3D posicaoEtiqueta = meio + offsetPerp * distanciaOffset;

            // Invariant culture always uses a dot. For example, 12.345 gives "12.35" and 12 gives
            // "12".
            string comprimentoTexto = comprimento.ToString("0.##", CultureInfo.InvariantCulture);

            // Leader line: ponto da Linha mais próximo da etiqueta → posição da etiqueta
            Point3D pontoOrigemLeader = CalcularPontoProximoNaLinhaParaLeaderLine(geo, posicaoEtiqueta);
            // The leader joins the point on the line closest to the label to the label position
            // before the camera offset.
            LinesVisual3D leaderLine = CriarLinhaReferenciaMI(pontoOrigemLeader, posicaoEtiqueta);

            var etiqueta = CriarAnotacaoVisualMI(posicaoEtiqueta, comprimentoTexto);
            // Every label gets entries in all three maps. Click, drag and removal all look labels
            // up by this key.
            _smartDimAnnotationToGeo[etiqueta] = geo;
            _smartDimAnnotationToSketch[etiqueta] = sketch;
            _smartDimAnnotationToLeader[etiqueta] = leaderLine;
        }

        /// <summary>
        /// Cria uma etiqueta 3D BillboardTextVisual3D com o diâmetro da circunferência.
        /// A etiqueta é posicionada a partir do centro com offset em Z e Y e ligada à borda
        /// por uma linha de referência.
        /// </summary>
        private void CriarAnotacaoCircunferenciaMI(SketchGeometryEntry geo, SketchEntry sketch, double diametro)
        {
            // The label is offset by 1.5 radii along world Y and Z, whatever the sketch plane. For
            // example, radius 10 places it at center + (0,15,15).
            double radiusPlusOffset = geo.Radius * 1.5;
            Point3D posicaoEtiqueta = new Point3D(
                geo.Center.X,
                geo.Center.Y + radiusPlusOffset,
                geo.Center.Z + radiusPlusOffset);

            string diametroTexto = "Ø " + diametro.ToString("0.##", CultureInfo.InvariantCulture);

            // Leader line: ponto de borda da circunferência → posição da etiqueta
            Point3D pontoBordaLeader = CalcularPontoBordaParaLeaderLine(geo, posicaoEtiqueta, sketch);
            LinesVisual3D leaderLine = CriarLinhaReferenciaMI(pontoBordaLeader, posicaoEtiqueta);

            var etiqueta = CriarAnotacaoVisualMI(posicaoEtiqueta, diametroTexto);
            _smartDimAnnotationToGeo[etiqueta] = geo;
            _smartDimAnnotationToSketch[etiqueta] = sketch;
            _smartDimAnnotationToLeader[etiqueta] = leaderLine;
        }

        /// <summary>
        /// Cria o BillboardTextVisual3D da etiqueta MI com texto e deslocamento de 2% em
        /// direção à câmera (para evitar z-fighting com a malha do Sketch).
        /// </summary>
        private BillboardTextVisual3D CriarAnotacaoVisualMI(Point3D posicao, string texto)
        {
            Point3D posicaoComOffset = DeslocarPosicaoParaFrenteDaCameraMI(posicao);

            // The foreground matches the leader line color (0,80,200). Alpha 180 keeps the
            // geometry behind partly visible.
            var etiqueta = new BillboardTextVisual3D
            {
                Text = texto,
                Position = posicaoComOffset,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 80, 200)),
                Background = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                Padding = new Thickness(4, 2, 4, 2)
            };

            // The label is added to both the viewport and the tracked list. Removal code looks in
            // both.
            this.viewport.Children.Add(etiqueta);
            _smartDimensionAnnotations.Add(etiqueta);
            // The original position is stored before the camera offset is applied.
            // OnCameraChangedMI recomputes the offset from this value on every camera change.
            _smartDimAnnotationOriginalPos[etiqueta] = posicao;
            RegistrarHandlerCameraChangedMI();
            return etiqueta;
        }

        /// <summary>
        /// Cria uma LinesVisual3D simples azul (mesma cor da etiqueta MI) conectando
        /// os dois pontos informados. Usada como "leader line" entre etiqueta e geometria.
        /// </summary>
        private LinesVisual3D CriarLinhaReferenciaMI(Point3D pontoOrigem, Point3D pontoDestino)
        {
            var linha = new LinesVisual3D
            {
                Color = Color.FromRgb(0, 80, 200),
                Thickness = 1
            };
            linha.Points.Add(pontoOrigem);
            linha.Points.Add(pontoDestino);

            this.viewport.Children.Add(linha);
            _smartDimensionLeaderLines.Add(linha);
            return linha;
        }

        /// <summary>
        /// Calcula o ponto na borda da circunferência mais próximo da etiqueta MI,
        /// projetado no plano do esboço. Usado como origem do leader line até a etiqueta.
        /// </summary>
        private Point3D CalcularPontoBordaParaLeaderLine(SketchGeometryEntry geo, Point3D posicaoEtiqueta, SketchEntry sketch)
        {
            Vector3D dirCenterToLabel = posicaoEtiqueta - geo.Center;
            Vector3D? normalPlano = ObterNormalDoPlanoDoEsboco(sketch);
            if (normalPlano.HasValue)
            {
                // Projecting onto the sketch plane removes the out-of-plane part, so the leader
                // starts on the drawn circle and not above it.
                dirCenterToLabel = ProjetarDirecaoNoPlano(dirCenterToLabel, normalPlano.Value);
            }

            // If the label lies along the plane normal, the projection is zero, so world +Y is
            // used as the direction.
            if (dirCenterToLabel.Length < 1e-12)
            {
                dirCenterToLabel = new Vector3D(0, 1, 0);
            }
            dirCenterToLabel.Normalize();

            // Raio ligeiramente aumentado (1.008×) para que a linha parta logo fora da circunferência
            double nudgedRadius = geo.Radius * 1.008;
            Point3D pontoBorda = geo.Center + dirCenterToLabel * nudgedRadius;
            return pontoBorda;
        }

        /// <summary>
        /// Retorna a normal do plano associado ao esboço informado (consultando o PlaneComponents do plano),
        /// ou null se o esboço não estiver ancorado em um plano ou o plano não for encontrado.
        /// </summary>
        private Vector3D? ObterNormalDoPlanoDoEsboco(SketchEntry sketch)
        {
            if (sketch == null || sketch.LinkedPlane == null) return null;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out PlaneComponents comps)) return null;
            return comps.Normal;
        }

        /// <summary>
        /// Projeta uma direção no plano definido pelo vetor normal informado, removendo
        /// a componente normal (out-of-plane).
        /// </summary>
        private Vector3D ProjetarDirecaoNoPlano(Vector3D direcao, Vector3D normalPlano)
        {
            // A zero normal is left as is. The dot product is then 0 and the direction comes back
            // unchanged. For example, direction (3,4,5) with normal (0,0,2) gives (3,4,0).
            if (normalPlano.Length > 1e-12) normalPlano.Normalize();
            double comp = Vector3D.DotProduct(direcao, normalPlano);
            return direcao - comp * normalPlano;
        }

        /// <summary>
        /// Calcula o ponto do segmento de linha mais próximo da etiqueta MI.
        /// Usado como origem do leader line.
        /// </summary>
        private Point3D CalcularPontoProximoNaLinhaParaLeaderLine(SketchGeometryEntry geo, Point3D posicaoEtiqueta)
        {
            Vector3D lineDir = geo.EdgeP2 - geo.EdgeP1;
            double lineLenSq = lineDir.LengthSquared;
            // 1e-24 is the square of the 1e-12 length tolerance used elsewhere, because this
            // compares squared lengths. A degenerate line returns EdgeP1.
            if (lineLenSq < 1e-24) return geo.EdgeP1;

            // t is the projection of the label onto the line. It is clamped to [0,1] so the leader
            // starts on the segment, not its extension. For example, P1 (0,0,0), P2 (10,0,0) and
            // label (15,5,0) give t = 1.5, clamped to 1, so the point is (10,0,0).
            double t = Vector3D.DotProduct(posicaoEtiqueta - geo.EdgeP1, lineDir) / lineLenSq;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;

            Point3D pontoMaisProximo = new Point3D(
                geo.EdgeP1.X + lineDir.X * t,
                geo.EdgeP1.Y + lineDir.Y * t,
                geo.EdgeP1.Z + lineDir.Z * t);

            return pontoMaisProximo;
        }

        /// <summary>
        /// Calcula o vetor offset perpendicular à LINHA no plano do esboço.
        /// Usado para deslocar a etiqueta 3D do Medir Inteligente para fora da linha.
        /// Usa o vetor normal do plano do esboço; sem plano, recorre aos eixos globais Y e Z.
        /// </summary>
        private Vector3D CalcularOffsetPerpendicularLinha(SketchGeometryEntry geo, SketchEntry sketch)
        {
            Vector3D dir = geo.EdgeP2 - geo.EdgeP1;
            // A zero-length line has no perpendicular, so world +Y is used.
            if (dir.Length < 1e-12) return new Vector3D(0, 1, 0);
            dir.Normalize();

            Vector3D? normalPlano = ObterNormalDoPlanoDoEsboco(sketch);
            if (normalPlano.HasValue)
            {
                // The cross product of the line direction and the plane normal lies in the sketch
                // plane, perpendicular to the line. Which side it points to depends on the line's
                // direction.
                Vector3D perp = Vector3D.CrossProduct(dir, normalPlano.Value);
                if (perp.Length > 1e-12)
                {
                    perp.Normalize();
                    return perp;
                }
            }

            // Without a plane the world Y axis is tried first. If the line is parallel to Y, the
            // cross product is zero and the Z axis is used instead.
            Vector3D perpendicular = Vector3D.CrossProduct(dir, new Vector3D(0, 1, 0));
            if (perpendicular.Length < 1e-12)
            {
                perpendicular = Vector3D.CrossProduct(dir, new Vector3D(0, 0, 1));
            }

            if (perpendicular.Length > 1e-12)
                perpendicular.Normalize();
            else
                perpendicular = new Vector3D(0, 1, 0);

            return perpendicular;
        }

        /// <summary>
        /// Desloca a posição 3D da etiqueta MI em direção à câmera para que ela não fique encoberta
        /// pela malha do Sketch (prevenção de z-fighting). O offset é calculado como 2% da distância
        /// entre a posição e a câmera, garantindo que seja proporcional ao nível de zoom da tela.
        /// </summary>
        private Point3D DeslocarPosicaoParaFrenteDaCameraMI(Point3D posicao)
        {
            if (viewport == null || viewport.Camera == null)
            {
                return posicao;
            }

            // Trabalha apenas com cameras em perspectiva
            var cameraPerspectiva = viewport.Camera as PerspectiveCamera;
            // Orthographic or other cameras get no offset, and the position is returned as given.
            if (cameraPerspectiva == null)
            {
                return posicao;
            }

            Vector3D direcaoCameraBrut = cameraPerspectiva.Position - posicao;
            double distance = direcaoCameraBrut.Length;
            if (distance < 1e-12)
            {
                return posicao;
            }

            // Offset = 2% da distância total à câmera (em direção a ela)
            double offsetMagnitude = distance * 0.02;
            direcaoCameraBrut.Normalize();

            return new Point3D(
                posicao.X + direcaoCameraBrut.X * offsetMagnitude,
                posicao.Y + direcaoCameraBrut.Y * offsetMagnitude,
                posicao.Z + direcaoCameraBrut.Z * offsetMagnitude);
        }

        /// <summary>
        /// Registra o handler CameraChanged do viewport uma única vez, guardando flag para
        /// evitar múltiplos registros ao criar várias etiquetas MI.
        /// </summary>
        private void RegistrarHandlerCameraChangedMI()
        {
            // This flag keeps the single Changed subscription from being added again for each new
            // label.
            if (_isCameraChangedHandlerRegisteredMI) return;
            if (viewport == null || viewport.Camera == null) return;

            // The handler is attached to the camera object present at this moment.
            viewport.Camera.Changed += OnCameraChangedMI;
            _isCameraChangedHandlerRegisteredMI = true;
        }

        /// <summary>
        /// Desregistra o handler CameraChanged quando não há mais etiquetas MI ativas,
        /// evitando leak e processamento desnecessário a cada movimento de câmera.
        /// </summary>
        private void DesregistrarHandlerCameraChangedMI()
        {
            if (!_isCameraChangedHandlerRegisteredMI) return;
            if (viewport == null || viewport.Camera == null) return;

            viewport.Camera.Changed -= OnCameraChangedMI;
            _isCameraChangedHandlerRegisteredMI = false;
        }

        /// <summary>
        /// Reposiciona todas as etiquetas MI ativas para frente da câmera sempre que ela muda
        /// (orbitar, zoom, pan). Necessário porque o offset de 2% depende da distância atual
        /// à câmera.
        /// </summary>
        private void OnCameraChangedMI(object sender, EventArgs e)
        {
            // When there are no labels, camera moves do no work.
            if (_smartDimensionAnnotations.Count == 0) return;

            for (int i = 0; i < _smartDimensionAnnotations.Count; i++)
            {
                var etiqueta = _smartDimensionAnnotations[i];
                if (etiqueta == null) continue;

                // Labels without a stored original position keep their current position.
                if (_smartDimAnnotationOriginalPos.TryGetValue(etiqueta, out Point3D posOriginal))
                {
                    Point3D novaPos = DeslocarPosicaoParaFrenteDaCameraMI(posOriginal);
                    // The new position is always derived from the stored original position, never
                    // from the current Position, so repeated camera moves do not stack the 2%
                    // offsets.
                    etiqueta.Position = novaPos;
                }
            }
        }

        /// <summary>
        /// Calcula o ponto na borda estimada da etiqueta MI, na direção do ponto de ancoragem,
        /// para que o leader line termine fora do texto. Se a meia largura estimada da etiqueta
        /// for maior ou igual à distância até a ancoragem, o ponto é limitado a 80% do caminho.
        /// </summary>
        private Point3D CalcularPontoDestinoLeaderLineNaEtiqueta(Point3D posicaoEtiqueta, Point3D pontoAncoragem, string textoEtiqueta)
        {
            Vector3D direcao = pontoAncoragem - posicaoEtiqueta;
            double distancia = direcao.Length;
            if (distancia < 1e-12) return posicaoEtiqueta;

            double meiaLargura = EstimarMeiaLarguraEtiquetaMI(posicaoEtiqueta, textoEtiqueta);
            // If the label is wider than the gap, the end point is held at 80% of the way. For
            // example, distance 3 and half width 5 give 2.4.
            if (meiaLargura >= distancia)
                meiaLargura = distancia * 0.8;

            Vector3D direcaoNormalizada = direcao;
            direcaoNormalizada.Normalize();

            return new Point3D(
                posicaoEtiqueta.X + direcaoNormalizada.X * meiaLargura,
                posicaoEtiqueta.Y + direcaoNormalizada.Y * meiaLargura,
                posicaoEtiqueta.Z + direcaoNormalizada.Z * meiaLargura);
        }

        /// <summary>
        /// Estima a meia largura da etiqueta MI em unidades do mundo 3D, a partir do número de
        /// caracteres do texto (fonte 14, ~0.55 da fonte por caractere, mais padding), da distância
        /// à câmera, da largura do viewport e do campo de visão da câmera.
        /// </summary>
        private double EstimarMeiaLarguraEtiquetaMI(Point3D posicaoEtiqueta, string textoEtiqueta)
        {
            // Null or empty text is counted as one character, so the width is never zero.
            int numCaracteres = 1;
            if (textoEtiqueta != null && textoEtiqueta.Length > 0)
                numCaracteres = textoEtiqueta.Length;

            double tamanhoFonte = 14.0;
            // The 8.0 matches the 4 + 4 horizontal padding, and 14 matches the FontSize set in
            // CriarAnotacaoVisualMI. Keep these in step if the label style changes.
            double meiaLarguraPixels = (numCaracteres * tamanhoFonte * 0.55 + 8.0) / 2.0;

            double distanciaCamera = 100.0;
            double campoDeVisao = Math.PI / 4.0;
            PerspectiveCamera cameraPerspectiva = viewport != null ? viewport.Camera as PerspectiveCamera : null;
            if (cameraPerspectiva != null)
            {
                distanciaCamera = (cameraPerspectiva.Position - posicaoEtiqueta).Length;
                // Distance is clamped to 1 so a label right at the camera does not get a near-zero
                // width.
                if (distanciaCamera < 1.0) distanciaCamera = 1.0;
                // FieldOfView is in degrees and is converted to radians. Without a perspective
                // camera, 45° and distance 100 are used.
                campoDeVisao = cameraPerspectiva.FieldOfView * Math.PI / 180.0;
            }

            double larguraViewport = 800.0;
            // ActualWidth is 0 before layout, so 800 is used as a fallback width.
            if (viewport != null && viewport.ActualWidth > 0.0)
                larguraViewport = viewport.ActualWidth;

            double larguraVisivel = 2.0 * distanciaCamera * Math.Tan(campoDeVisao / 2.0);
            // Converts the pixel half width to world units at the label's distance. For example,
            // "12.5" has 4 chars, giving 19.4 px. At distance 100 with FOV 45° the visible width
            // is 2*100*tan(22.5°) ≈ 82.84. With an 800 px viewport this gives 19.4/800*82.84 ≈
            // 2.01 units.
            return meiaLarguraPixels / larguraViewport * larguraVisivel;
        }

        /// <summary>
        /// Atualiza o texto e o leader line de cada etiqueta MI que pertence à geometria informada,
        /// mantendo a etiqueta de texto no mesmo lugar. Usado quando a geometria é movida ou
        /// redimensionada, para que o leader line siga a nova posição da geometria.
        /// </summary>
        private void AtualizarLeaderLinesMIParaGeometria(SketchGeometryEntry geo, SketchEntry sketch)
        {
            if (geo == null || sketch == null) return;
            if (_smartDimAnnotationToGeo.Count == 0) return;

            // The loop changes only label text and leader points, never the dictionary, so
            // enumerating it here stays valid.
            foreach (var pair in _smartDimAnnotationToGeo)
            {
                BillboardTextVisual3D etiqueta = pair.Key;
                if (pair.Value != geo) continue;

                // Atualizar o texto da etiqueta com o valor atual da geometria
                if (geo.Type == "Circunferencia")
                {
                    double novoDiametro = geo.Radius * 2.0;
                    // This uses the same "Ø " prefix and "0.##" format as
                    // CriarAnotacaoCircunferenciaMI, so updated text looks the same as new text.
                    etiqueta.Text = "Ø " + novoDiametro.ToString("0.##", CultureInfo.InvariantCulture);
                }
                else if (geo.Type == "Linha")
                {
                    double novoComprimento = (geo.EdgeP2 - geo.EdgeP1).Length;
                    etiqueta.Text = novoComprimento.ToString("0.##", CultureInfo.InvariantCulture);
                }

                // A label without a leader still gets its text updated before it is skipped here.
                if (!_smartDimAnnotationToLeader.TryGetValue(etiqueta, out LinesVisual3D leaderLine)) continue;
                if (leaderLine == null) continue;

                // This uses the label's current Position, which includes the camera offset, not
                // the stored original position.
                Point3D posEtiqueta = etiqueta.Position;
                Point3D novoDestino;

                if (geo.Type == "Circunferencia")
                {
                    novoDestino = CalcularPontoBordaParaLeaderLine(geo, posEtiqueta, sketch);
                }
                else if (geo.Type == "Linha")
                {
                    novoDestino = CalcularPontoProximoNaLinhaParaLeaderLine(geo, posEtiqueta);
                }
                else
                {
                    // Types other than "Circunferencia" and "Linha" keep their leader unchanged.
                    continue;
                }

                // Points are replaced rather than appended, so the leader always has exactly two
                // points.
                leaderLine.Points.Clear();
                leaderLine.Points.Add(novoDestino);
                leaderLine.Points.Add(posEtiqueta);
            }
        }

        /// <summary>
        /// Remove TODAS as etiquetas MI + leader lines cuja geometria-alvo é a geometria informada
        /// e atualiza _smartDimensionAnnotations/_smartDimensionLeaderLines/_smartDimAnnotationToGeo.
        /// Chamado quando a geometria é deletada para evitar etiquetas/leader órfãs.
        /// </summary>
        private void RemoverAnotacoesMIParaGeometria(SketchGeometryEntry geo)
        {
            if (geo == null) return;
            if (_smartDimAnnotationToGeo.Count == 0) return;

            // Snapshot para evitar modificar a coleção durante enumeração
            List<BillboardTextVisual3D> etiquetasParaRemover = new List<BillboardTextVisual3D>();
            // Keys are collected first, because removing from the dictionary while enumerating it
            // would throw.
            foreach (var pair in _smartDimAnnotationToGeo)
            {
                if (pair.Value == geo)
                    etiquetasParaRemover.Add(pair.Key);
            }

            for (int i = 0; i < etiquetasParaRemover.Count; i++)
            {
                BillboardTextVisual3D etiqueta = etiquetasParaRemover[i];

                // The Contains check allows a label that is already detached from the viewport.
                if (etiqueta != null && viewport != null && viewport.Children.Contains(etiqueta))
                    viewport.Children.Remove(etiqueta);

                // Remover leader line associada (se houver) para evitar órfão visual e de coleção
                if (_smartDimAnnotationToLeader.TryGetValue(etiqueta, out LinesVisual3D leaderLine))
                {
                    if (leaderLine != null && viewport != null && viewport.Children.Contains(leaderLine))
                        viewport.Children.Remove(leaderLine);

                    // The leader must leave both the viewport and the tracked list. Otherwise
                    // LimparAnotacoesMedirInteligente would see a stale entry.
                    _smartDimensionLeaderLines.Remove(leaderLine);
                    _smartDimAnnotationToLeader.Remove(etiqueta);
                }

                // Every map keyed by the label is cleared here. Click, drag and camera handling
                // look labels up in these maps.
                _smartDimAnnotationToGeo.Remove(etiqueta);
                _smartDimAnnotationToSketch.Remove(etiqueta);
                _smartDimAnnotationOriginalPos.Remove(etiqueta);
                _smartDimensionAnnotations.Remove(etiqueta);
            }

            // Sem etiquetas MI restantes, desregistrar handler de câmera
            if (_smartDimensionAnnotations.Count == 0)
            {
                // The camera handler is dropped only when no label is left at all.
                DesregistrarHandlerCameraChangedMI();
            }
        }

        /// <summary>
        /// Remove TODAS as etiquetas Medir Inteligente e leader lines MI do viewport e
        /// limpa as coleções auxiliares.
        /// </summary>
        private void LimparAnotacoesMedirInteligente()
        {
            // Remove BillboardTextVisual3D de todas as etiquetas rastreadas
            for (int i = 0; i < _smartDimensionAnnotations.Count; i++)
            {
                BillboardTextVisual3D etiqueta = _smartDimensionAnnotations[i];
                if (etiqueta != null && viewport != null && viewport.Children.Contains(etiqueta))
                {
                    viewport.Children.Remove(etiqueta);
                }
            }
            // The list is cleared after the loop, so indexing stays valid during removal.
            _smartDimensionAnnotations.Clear();

            // Remove LinesVisual3D de todas as leader lines rastreadas
            for (int i = 0; i < _smartDimensionLeaderLines.Count; i++)
            {
                LinesVisual3D leaderLine = _smartDimensionLeaderLines[i];
                if (leaderLine != null && viewport != null && viewport.Children.Contains(leaderLine))
                {
                    viewport.Children.Remove(leaderLine);
                }
            }
            _smartDimensionLeaderLines.Clear();
            _smartDimAnnotationToGeo.Clear();
            _smartDimAnnotationToSketch.Clear();
            _smartDimAnnotationToLeader.Clear();
            // All four maps are cleared together, so no map keeps keys for labels that are gone.
            _smartDimAnnotationOriginalPos.Clear();

            // Com nenhuma etiqueta restante deve-se desregistrar o handler de câmera
            DesregistrarHandlerCameraChangedMI();
        }

        /// <summary>
        /// Adiciona registro no painel lateral de ações informando a medição e alteração (se aplicada).
        /// Os valores são formatados com até 6 casas decimais.
        /// </summary>
        private void RegistrarAcaoMedirInteligente(SketchGeometryEntry geo, double valorOriginal, double novoValor)
        {
            string nomeGeo = geo.Name ?? "Geometria";
            // This uses the same 1e-9 tolerance as ValorFoiAlterado. When nothing changed, only
            // the current value is logged.
            if (novoValor > 0.0 && Math.Abs(novoValor - valorOriginal) > 1e-9)
            {
                // "0.######" shows up to six decimals and drops trailing zeros.
                RegistrarAcao("Medicao", string.Format("Medir Inteligente: {0} alterado de {1:0.######} para {2:0.######}",
                    nomeGeo, valorOriginal, novoValor));
            }
            else
            {
                RegistrarAcao("Medicao", string.Format("Medir Inteligente: {0} = {1:0.######}",
                    nomeGeo, valorOriginal));
            }
        }

        /// <summary>
        /// Handler do item de menu que limpa as anotações Medir Inteligente.
        /// Remove todas as etiquetas Medir Inteligente do viewport e registra a ação no painel lateral.
        /// </summary>
        private void MenuLimparAnotacoesInteligentes_Click(object sender, RoutedEventArgs e)
        {
            // This also unregisters the camera handler.
            LimparAnotacoesMedirInteligente();
            RegistrarAcao("Medicao", "Anotacoes Medir Inteligente removidas");
        }

        /// <summary>
        /// Detecta se o hit test atingiu uma etiqueta BillboardTextVisual3D do Medir Inteligente
        /// e, se sim, reativa o modo Medir Inteligente para a geometria-alvo daquela etiqueta.
        /// Retorna true quando o clique foi consumido.
        /// </summary>
        private bool TentarProcessarCliqueEmEtiquetaMI(HelixToolkit.Wpf.Viewport3DHelper.HitResult hitResult)
        {
            if (hitResult == null) return false;

            // Hits on anything other than a billboard label are not consumed.
            BillboardTextVisual3D hitTag = hitResult.Visual as BillboardTextVisual3D;
            if (hitTag == null) return false;

            // Verificar se a etiqueta é uma etiqueta MI (rastreada pela coleção)
            if (!_smartDimensionAnnotations.Contains(hitTag)) return false;

            // Recuperar geometria-alvo e o sketch pai da etiqueta
            if (!_smartDimAnnotationToGeo.TryGetValue(hitTag, out SketchGeometryEntry geo)) return false;
            // A label with no geometry or sketch entry does not consume the click.
            if (!_smartDimAnnotationToSketch.TryGetValue(hitTag, out SketchEntry sketch)) return false;
            if (geo == null || sketch == null) return false;

            // Reativar Medir Inteligente para a geometria da etiqueta clicada
            ReativarMedirInteligenteParaGeometria(geo, sketch);
            // The click counts as consumed even if the reactivated popup is cancelled or the
            // geometry is locked.
            return true;
        }

        /// <summary>
        /// Reativa o Medir Inteligente para uma geometria já dimensionada via etiqueta MI.
        /// Reabre o popup com o valor atual da geometria e, se confirmado, atualiza o valor
        /// e recria a etiqueta MI.
        /// </summary>
        private void ReativarMedirInteligenteParaGeometria(SketchGeometryEntry geo, SketchEntry sketch)
        {
            // Type is compared as an exact string, and any other type does nothing.
            if (geo.Type == "Circunferencia")
            {
                ReativarMedirInteligenteCircunferencia(geo, sketch);
                return;
            }

            if (geo.Type == "Linha")
            {
                ReativarMedirInteligenteLinha(geo, sketch);
            }
        }

        /// <summary>
        /// Reativação do Medir Inteligente clicando na etiqueta de uma circunferência já dimensionada.
        /// </summary>
        private void ReativarMedirInteligenteCircunferencia(SketchGeometryEntry geo, SketchEntry sketch)
        {
            if (geo.IsLocked)
            {
                RegistrarAcao("Medicao", string.Format(
                    "Medir Inteligente: {0} esta bloqueada, edicao impedida",
                    geo.Name ?? "Circunferencia"));
                return;
            }
            double diametroAtual = geo.Radius * 2.0;
            string nomeGeometria = FormatarNomeGeometriaMI(geo, sketch);
            double novoDiametro = ExibirPopupEdicaoDimensao("Diametro", nomeGeometria, diametroAtual);
            if (novoDiametro <= 0.0)
            {
                // In the reactivation path a cancel leaves _isSmartDimensionMode as it is.
                RegistrarAcao("Medicao", "Medir Inteligente cancelado pelo usuario (reativacao via etiqueta)");
                return;
            }
            if (ValorFoiAlterado(diametroAtual, novoDiametro))
            {
                AplicarNovoDiametroCircunferenciaMI(geo, sketch, novoDiametro);
            }
            // Every MI label is removed, not only the one clicked.
            LimparAnotacoesMedirInteligente();
            CriarAnotacaoCircunferenciaMI(geo, sketch, novoDiametro > 0.0 ? novoDiametro : diametroAtual);
            RegistrarAcaoMedirInteligente(geo, diametroAtual, novoDiametro);
        }

        /// <summary>
        /// Reativação do Medir Inteligente clicando na etiqueta de uma linha já dimensionada.
        /// </summary>
        private void ReativarMedirInteligenteLinha(SketchGeometryEntry geo, SketchEntry sketch)
        {
            if (geo.IsLocked)
            {
                RegistrarAcao("Medicao", string.Format(
                    "Medir Inteligente: {0} esta bloqueada, edicao impedida",
                    geo.Name ?? "Linha"));
                return;
            }
            double comprimentoAtual = CalcularComprimentoLinha(geo);
            string nomeGeometria = FormatarNomeGeometriaMI(geo, sketch);
            double novoComprimento = ExibirPopupEdicaoDimensao("Comprimento", nomeGeometria, comprimentoAtual);
            if (novoComprimento <= 0.0)
            {
                // In the reactivation path a cancel leaves _isSmartDimensionMode as it is.
                RegistrarAcao("Medicao", "Medir Inteligente cancelado pelo usuario (reativacao via etiqueta)");
                return;
            }
            if (ValorFoiAlterado(comprimentoAtual, novoComprimento))
            {
                AplicarNovoComprimentoLinhaMI(geo, sketch, novoComprimento);
            }
            LimparAnotacoesMedirInteligente();
            CriarAnotacaoLinhaMI(geo, sketch, novoComprimento > 0.0 ? novoComprimento : comprimentoAtual);
            RegistrarAcaoMedirInteligente(geo, comprimentoAtual, novoComprimento);
        }

        /// <summary>
        /// Inicia o arrasto da etiqueta MI atingida pelo hit test, projetando o cursor no plano
        /// do esboço associado à geometria alvo. Retorna true quando o arrasto foi iniciado.
        /// </summary>
        private bool TentarIniciarDragEtiquetaMI(Point pos, HelixToolkit.Wpf.Viewport3DHelper.HitResult hitResult)
        {
            if (hitResult == null) return false;

            BillboardTextVisual3D tag = hitResult.Visual as BillboardTextVisual3D;
            if (tag == null) return false;
            if (!_smartDimensionAnnotations.Contains(tag)) return false;

            if (!_smartDimAnnotationToGeo.TryGetValue(tag, out SketchGeometryEntry geo)) return false;
            if (!_smartDimAnnotationToSketch.TryGetValue(tag, out SketchEntry sketch)) return false;
            if (geo == null || sketch == null) return false;

            // The lookup result is ignored, so leaderLine is null when the label has no leader.
            _smartDimAnnotationToLeader.TryGetValue(tag, out LinesVisual3D leaderLine);

            // Projetar cursor no plano do esboço da geometria alvo (mesmo sistema de coords da etiqueta)
            Point3D? pontoNoPlano = ProjetarCursorNoPlanoDoEsbocoMI(pos, sketch);
            // Without a plane intersection the drag does not start and the event is not consumed.
            if (pontoNoPlano == null) return false;

            IniciarDragEtiquetaMI(tag, geo, sketch, leaderLine, pontoNoPlano.Value);
            return true;
        }

        /// <summary>
        /// Projeta a posição 2D do cursor no plano do esboço associado à etiqueta MI alvo.
        /// Retorna null se o sketch não estiver ancorado em um plano, se o plano não for encontrado
        /// ou se não houver interseção.
        /// </summary>
        private Point3D? ProjetarCursorNoPlanoDoEsbocoMI(Point pos, SketchEntry sketch)
        {
            // This method dereferences sketch without a null check. The drag caller checks it
            // before calling.
            if (sketch.LinkedPlane == null) return null;
            if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out PlaneComponents comps)) return null;

            Ray3D? rayOpt = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (rayOpt == null) return null;

            Ray3D ray = rayOpt.Value;
            Plane3D plano = new Plane3D(comps.Origin, comps.Normal);
            // The cursor ray is intersected with the sketch plane, so the dragged label stays in
            // that plane.
            Point3D? pontoInterseccao = plano.IntersectRay(ray);
            return pontoInterseccao;
        }

        #endregion
    }
}
