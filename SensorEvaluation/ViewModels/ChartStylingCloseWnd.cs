namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// Closes the chart styling window.
    /// </summary>
    public delegate void ChartStylingCloseWnd();
}
