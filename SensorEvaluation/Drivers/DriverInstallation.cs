using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace SensorEvaluation.Drivers
{
    /// <summary>
    /// Installs the board's driver from the driver files beside the program (folder Drivers).
    /// The driver package is the board maker's and is not shipped: without its files the installation fails.
    /// </summary>
    public class DriverInstallation
    {
        /// <summary>
        /// pnputil's exit code for success that needs a Windows restart.
        /// </summary>
        private const int RebootRequired = 3010;

        /// <summary>
        /// Resolved from the program's folder, not from the working directory.
        /// </summary>
        private static string DriverFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drivers");

        /// <summary>
        /// Installs every .inf driver of the driver folder with pnputil.
        /// </summary>
        /// <param name="silent">true: run without asking; false: ask Windows for administrator rights first.</param>
        public DriverInstallationStatus InitiateDriverInstallation(bool silent)
        {
            var infFiles = DriverFiles("*.inf");
            // With no .inf file no process is started, and the result is a failure.
            if (infFiles.Length == 0)
            {
                return DriverInstallationStatus.DriverInstallFailed;
            }

            var restart = false;
            foreach (var inf in infFiles)
            {
                try
                {
                    // Silent runs without a shell or a prompt, so the program must already have
                    // administrator rights (see CheckAdminRights). Otherwise "runas" shows the
                    // elevation prompt; declining it throws, which the catch turns into a failure.
                    var startInfo = new ProcessStartInfo("pnputil.exe", $"/add-driver \"{inf}\" /install")
                    {
                        UseShellExecute = !silent,
                        CreateNoWindow = silent,
                        Verb = silent ? string.Empty : "runas"
                    };
                    using (var process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        // A restart request is remembered and the loop goes on. Any other nonzero
                        // code stops at this file, and the files installed before it stay
                        // installed.
                        if (process.ExitCode == RebootRequired)
                        {
                            restart = true;
                        }
                        else if (process.ExitCode != 0)
                        {
                            return DriverInstallationStatus.DriverInstallFailed;
                        }
                    }
                }
                catch (Exception)
                {
                    return DriverInstallationStatus.DriverInstallFailed;
                }
            }

            // The result is a restart if any single file asked for one.
            return restart ? DriverInstallationStatus.DriverInstallRequiresRestart : DriverInstallationStatus.DriverInstallSuccess;
        }

        /// <summary>
        /// Copies the driver files into a folder for a manual installation; false when there are none.
        /// </summary>
        public bool ExtractDriverFilesTo(string path)
        {
            // Only the folder's top level is copied, not subfolders.
            var files = DriverFiles("*");
            if (files.Length == 0)
            {
                return false;
            }

            foreach (var file in files)
            {
                // Existing files are overwritten. A missing target folder throws and is not caught
                // here.
                File.Copy(file, Path.Combine(path, Path.GetFileName(file)), true);
            }
            return true;
        }

        /// <summary>
        /// The files of the driver folder that match the pattern, none without the folder.
        /// </summary>
        private static string[] DriverFiles(string pattern) =>
            Directory.Exists(DriverFolder) ? Directory.GetFiles(DriverFolder, pattern) : new string[0];

        public static bool CheckAdminRights()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
