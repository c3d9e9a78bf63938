namespace SensorEvaluation.ViewModels.SensorDataViewModels
{
    /// <summary>
    /// A page of the Sensor Data view: the sensors of one hub port.
    /// </summary>
    public interface ISensorDataViewModel
    {
        /// <summary>
        /// Display name of the page.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Hub port this page presents; handlers compare incoming port ids against it.
        /// </summary>
        int PortNumber { get; }
    }
}
