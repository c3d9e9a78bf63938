namespace SensorEvaluation.Drivers
{
    /// <summary>
    /// Result of a driver installation.
    /// </summary>
    public enum DriverInstallationStatus
    {
        /// <summary>
        /// DriverInstallRequiresRestart also means the drivers went in; only DriverInstallFailed
        /// means they did not.
        /// </summary>
        DriverInstallSuccess,
        DriverInstallRequiresRestart,
        DriverInstallFailed
    }
}
