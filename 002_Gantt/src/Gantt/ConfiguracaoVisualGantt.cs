using System.Collections.Generic;

namespace Fenvilix.GanttChart
{
    /// <summary>
    /// Configuração visual de uma coluna da grade do Gantt (cabeçalho + largura).
    /// Armazena apenas os campos persistenciais.
    /// </summary>
    [System.Serializable]
    public class ColunaGridGantt
    {
        public string Nome { get; set; }
        public int Largura { get; set; }
        public int OrdemExibicao { get; set; }
    }

    /// <summary>
    /// Estado visual persistido do formulário Gantt: posição/estado da janela,
    /// distribuição entre grade e gráfico, aba selecionada, zoom/escala do tempo,
    /// visibilidade de overlays e cores de tarefa. Campos `Nullable` usam `null`
    /// como sinal de "ainda não salvo".
    /// </summary>
    [System.Serializable]
    public class ConfiguracaoVisualGantt
    {
        public ConfiguracaoVisualGantt()
        {
            // This gives a new instance an empty column list instead of null.
            Colunas = new List<ColunaGridGantt>();
        }

        public List<ColunaGridGantt> Colunas { get; set; }
        public int JanelaEsquerda { get; set; }
        public int JanelaTopo { get; set; }
        public int JanelaLargura { get; set; }
        public int JanelaAltura { get; set; }
        public int JanelaEstado { get; set; }
        public int DistanciaDivisor { get; set; }
        public int AbaSelecionada { get; set; }
        public int ResolucaoTempo { get; set; }
        public float Zoom { get; set; }
        public int LarguraMenor { get; set; }
        public int LarguraMaior { get; set; }
        public bool MostrarRelacoes { get; set; }
        public bool MostrarFolga { get; set; }
        public bool MostrarInstrucoes { get; set; }

        /// <summary>
        /// Colors are nullable so that null marks a color never saved, distinct from any stored
        /// value including 0.
        /// </summary>
        public int? CorTarefaRotulo { get; set; }
        public int? CorTarefaBorda { get; set; }
        public int? CorTarefaFundo { get; set; }
        public int? CorTarefaProgresso { get; set; }
        public int? CorTarefaFolga { get; set; }

        public int? CorCriticaRotulo { get; set; }
        public int? CorCriticaBorda { get; set; }
        public int? CorCriticaFundo { get; set; }
        public int? CorCriticaProgresso { get; set; }
        public int? CorCriticaFolga { get; set; }

        public int? CorCabecalhoTexto { get; set; }
        public int? CorCabecalhoBorda { get; set; }
        public int? CorCabecalhoClaro { get; set; }
        public int? CorCabecalhoEscuro { get; set; }
    }
}
