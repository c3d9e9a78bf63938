namespace SensorEvaluation.Views
{
    /// <summary>
    /// The audio board's mixer and gain settings (an AudioSettingsViewModel).
    /// </summary>
    public partial class AudioSettingsWindow
    {
        public AudioSettingsWindow()
        {
            this.InitializeComponent();
        }
    }
}
