// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Model.ChartSeries
{
    using SciChart.Charting.Model.DataSeries;
    using SciChart.Charting.Visuals.RenderableSeries;

    /// <summary>
    /// A data series with the renderable series that shows it.
    /// </summary>
    public interface IChartSeriesViewModel
    {
        IDataSeries DataSeries { get; }

        FastLineRenderableSeries RenderSeries { get; }
    }

    /// <summary>
    /// Pairs a data series with its renderable series; the renderable series gets the data series.
    /// </summary>
    public class ChartSeriesViewModel : IChartSeriesViewModel
    {
        private FastLineRenderableSeries renderSeries;

        public ChartSeriesViewModel(IDataSeries dataSeries, FastLineRenderableSeries renderSeries)
        {
            this.DataSeries = dataSeries;
            this.RenderSeries = renderSeries;
        }

        public IDataSeries DataSeries { get; }

        public FastLineRenderableSeries RenderSeries
        {
            get => this.renderSeries;
            set
            {
                this.renderSeries = value;
                this.renderSeries.DataSeries = this.DataSeries;
            }
        }
    }
}
