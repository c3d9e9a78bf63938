namespace SensorEvaluation.ViewModels
{
    using SciChart.Charting.Visuals.Annotations;

    /// <summary>
    /// The CustomAnnotation class of annotation.
    /// </summary>
    public class CustomAnnotation : TextAnnotation
    {
        /// <summary>
        /// Gets or sets the name of series.
        /// </summary>
        public string SeriesName { get; set; }
    }
}
