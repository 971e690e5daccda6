namespace Fenvilix.GanttChart
{
    /// <summary>
    /// Tarefa do aplicativo Gantt (antigo `GanttChartExample`, hoje `formGantt`).
    /// </summary>
    [System.Serializable]
    public class MyTask
    {
    }
}
