namespace SensorEvaluation
{
    /// <summary>
    /// Settings of the program given by its start switches.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Lists every COM port as a device, not only the sensor hub's.
        /// </summary>
        public static bool listAllCOMDevices;
    }
}
