namespace SensorEvaluation.Views
{
    /// <summary>
    /// The spectrum analyser's chart with its FFT settings (an FftChartViewModel).
    /// </summary>
    public partial class FrequencyBaseChartControl
    {
        public FrequencyBaseChartControl()
        {
            this.InitializeComponent();
        }
    }
}
