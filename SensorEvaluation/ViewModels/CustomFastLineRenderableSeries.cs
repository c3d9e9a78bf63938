namespace SensorEvaluation.ViewModels
{
    using System;
    using System.Linq;
    using SciChart.Charting.Visuals.RenderableSeries;

    /// <summary>
    /// The custom fast line renderable series to visualize annotations only for last visible renderable series.
    /// </summary>
    public class CustomFastLineRenderableSeries : FastLineRenderableSeries
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomFastLineRenderableSeries"/> class.
        /// </summary>
        public CustomFastLineRenderableSeries() => this.IsVisibleChanged += this.VisibilityChangedEvent;

        /// <summary>
        /// Change visibility of annotations for last visible renderable series.
        /// </summary>
        /// <param name="sender">Who made event.</param>
        /// <param name="e">Events parameters.</param>
        private void VisibilityChangedEvent(object sender, EventArgs e) => this.GetParentSurface().Annotations.OfType<CustomAnnotation>().ToList().Where(ann => this.DataSeries.SeriesName.StartsWith(ann.SeriesName)).ToList().ForEach(a => a.Visibility = this.IsVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
    }
}
