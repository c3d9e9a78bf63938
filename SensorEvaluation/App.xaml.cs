using System;
using System.Windows;
using SensorEvaluation.Views;

namespace SensorEvaluation
{
    /// <summary>
    /// The program: reads the start switches and shows the main window.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Lists every COM port as a device, not only the sensor hub's.
        /// </summary>
        public static bool listAllCOMDevices;

        /// <summary>
        /// The device list entry of the simulated sensor hub.
        /// </summary>
        public const string SimulatedHubDevice = "Simulated sensor hub";

        /// <summary>
        /// Offers the simulated sensor hub in the device list.
        /// </summary>
        public static bool offerSimulatedHub;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Switches match case-insensitively and in any order. Unknown arguments are ignored.
            foreach (var arg in e.Args)
            {
                if (string.Equals(arg, "--list-all-com-devices", StringComparison.OrdinalIgnoreCase))
                {
                    listAllCOMDevices = true;
                }
                else if (string.Equals(arg, "--simulated-hub", StringComparison.OrdinalIgnoreCase))
                {
                    offerSimulatedHub = true;
                }
            }

            // The flags are set before the window is created, so MainWindow's construction already
            // sees them.
            this.MainWindow = new MainWindow();
            this.MainWindow.Show();
        }
    }
}
