namespace SensorEvaluation.Properties
{
    using System.IO;

    /// <summary>
    /// Texts embedded in the program.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The sensor mask XML (SensorEvaluation.Business/Config/SensorMask.xml).
        /// </summary>
        internal static string SensorMask
        {
            get
            {
                // Manifest names are the namespace plus the dotted folder path. A wrong name
                // yields a null stream, on which StreamReader throws. The text is read anew on
                // each get.
                using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("SensorEvaluation.Config.SensorMask.xml")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
