namespace SensorEvaluation.Localization
{
    /// <summary>
    /// Names shown in exported files and used for the user's folder.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Part of the user's folder name, so changing it changes that folder.
        /// </summary>
        public const string PublisherShortName = "Pelrebex";

        public const string AppName = "Sensor Evaluation";
    }
}
