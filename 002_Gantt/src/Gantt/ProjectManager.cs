namespace Fenvilix.GanttChart
{
    /// <summary>
    /// Planejamento do Gantt (tarefas, recursos e relações) que `ArquivoProjetoGantt.Projeto`
    /// guarda. Persistido com BinaryFormatter junto com o arquivo.
    /// </summary>
    [System.Serializable]
    public class ProjectManager
    {
    }
}
