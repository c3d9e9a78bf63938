namespace SensorEvaluation.Views
{
    /// <summary>
    /// The audio board's chart: left and right channel, with recording to a WAV file (an AudioChartViewModel).
    /// </summary>
    public partial class AudioChartControl
    {
        public AudioChartControl()
        {
            this.InitializeComponent();
        }
    }
}
