namespace SensorEvaluation.Views
{
    /// <summary>
    /// The sensor hub's settings (a SettingsViewModel).
    /// </summary>
    public partial class CommonSettingsWindow
    {
        public CommonSettingsWindow()
        {
            this.InitializeComponent();
        }
    }
}
