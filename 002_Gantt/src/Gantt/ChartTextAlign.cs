namespace Fenvilix.GanttChart
{
	/// <summary>
	/// Alinhamento do texto dentro de uma caixa do gráfico (ver `GDIExtention.TextBoxAlign`).
	/// </summary>
	public enum ChartTextAlign
	{
		MiddleCenter,
		MiddleLeft
	}
}
