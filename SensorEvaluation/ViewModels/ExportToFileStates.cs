namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// Results of an export; the values are the ones MainViewModel.ExportChartToFile tells apart.
    /// </summary>
    public enum ExportToFileStates
    {
        /// <summary>
        /// Failures are negative and other outcomes positive; ExportToExcel for registers tests ret
        /// &gt; 0.
        /// </summary>
        Failed = -4,
        FileFormatError = -3,
        SaveFileError = -1,
        NoDataToExport = 1,
        Completed = 2,
    }
}
