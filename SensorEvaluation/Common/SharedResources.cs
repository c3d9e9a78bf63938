namespace SensorEvaluation.Common
{
    using System;
    using System.IO;
    using SensorEvaluation.Localization;

    /// <summary>
    /// Delegates and paths shared by the view models.
    /// </summary>
    public static class SharedResources
    {
        public delegate void VoidVoid();

        /// <summary>
        /// SetObject takes one argument of any type. AppHomeFolder below is built once on first use
        /// of the class, and the folder is not created here.
        /// </summary>
        public delegate void SetObject(object obj);

        /// <summary>
        /// The user's folder of the program (the log files).
        /// </summary>
        public static readonly string AppHomeFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.PublisherShortName, Constants.AppName);
    }
}
