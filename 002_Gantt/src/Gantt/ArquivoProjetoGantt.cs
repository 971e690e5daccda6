namespace Fenvilix.GanttChart
{
    /// <summary>
    /// Pacote completo de persistência do Gantt. Reúne o planejamento (`ProjectManager`)
    /// com a configuração da interface (`ConfiguracaoVisualGantt`) para que o usuário
    /// abra um arquivo e veja tudo exatamente como deixou.
    /// </summary>
    [System.Serializable]
    public class ArquivoProjetoGantt
    {
        /// <summary>
        /// Saved together so that reopening a file restores the plan and the form's window, grid
        /// and colors.
        /// </summary>
        public ProjectManager Projeto { get; set; }
        public ConfiguracaoVisualGantt Visual { get; set; }
    }
}
