/*
 * Exports recorded sensor data and sensor register tables to CSV or Excel files, each on a
 * background task that returns an ExportToFileStates code as an int; HandleResult turns that code
 * into a status bar text and a message box. Sensor data exports take PlotInfo entries, start the
 * plot readers, then read one row from every plot per pass and write three cells per exported
 * column. Excel output rolls over to a new numbered workbook once a book's row counter reaches
 * 50,000. Progress goes to the shared status bar only on whole-percent steps. Register exports
 * build a semicolon CSV, which the Excel variant loads into a sheet through a temporary file.
 */
namespace SensorEvaluation.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using ClosedXML.Excel;
    using Brirara.ClosedXML;
    using OfficeOpenXml;
    using OfficeOpenXml.Table;
    using Common;
    using SciChart.Data.Model;
    using static SensorEvaluation.Communications.ApplicationLayer.SensorDataStorage;
    using SensorEvaluation.Filters;
    using SensorEvaluation.Localization;
    using SensorEvaluation.ViewModels.SensorRegistersTabViewModels;

    public class ExportViewModel : ViewModelBase
    {
        private Visibility _progressBarVisibility = Visibility.Hidden;

        private double _percent;

        /// <summary>
        /// Last whole percent sent to the status bar; ExportPercentStatusBar compares against it to
        /// skip repeats.
        /// </summary>
        private int _lastExportPercent;

        /// <summary>
        /// One exported column group, giving three output columns: the raw first timestamp slot,
        /// the second slot divided by ten, and the value. All are taken from slot DataColumn of
        /// each row the plot's reader returns. A sample is written only when its second slot
        /// divided by ten lies in TimestampRange, and SensorFilter is applied first if set.
        /// </summary>
        public class ColInfo
        {
            public string        XName;
            public string        YName;
            public IFilter       SensorFilter;
            public bool          IsVisible;
            public DoubleRange   TimestampRange;
            public int           DataColumn; // the column of its data type in a stored row
        }

        /// <summary>
        /// One data source. Each ReadRow call on FileReader yields one row, and every ColInfo of
        /// the plot picks its own slot from that same row. The Excel export walks sensor columns
        /// and then filter columns; the sensor data CSV export walks sensor columns only.
        /// </summary>
        public class PlotInfo
        {
            public          SensorDataReader               FileReader;
            public readonly List<ColInfo> ColsSensor = new List<ColInfo>();
            public readonly List<ColInfo> ColsFilters = new List<ColInfo>();
        }

        public Visibility BarVisibility
        {
            get
            {
                return _progressBarVisibility;
            }

            set
            {
                _progressBarVisibility = value;

                this.OnPropertyChanged("BarVisibility");
            }
        }

        public double Percent
        {
            get
            {
                return _percent;
            }

            set
            {
                _percent = value;

                this.OnPropertyChanged("Percent");
            }
        }

        /// <summary>
        /// With exportAll every column is written; otherwise only visible ones. When exportAll is
        /// set, all columns share one sheet row per pass. Otherwise each column keeps its own
        /// next-row counter, so its samples stack downward without gaps from passes where it had no
        /// data.
        /// </summary>
        public Task<int> ExportToExcel(string fpath, string port, PlotInfo[] plots, bool exportAll)
        {
            return Task.Factory.StartNew(() =>
            {

                string  val = null, tx = null, ty = null;
                int     col = -1, row = -1;

                try
                {
                    if (plots.Length == 0)
                    {
                        // No plots returns Completed without creating a workbook.
                        return (int)ExportToFileStates.Completed;
                    }

                    int exportRowLim = 50 * 1000;
                    int maxRawCount = 0;
                    int colCountForExprot = 0;
                    int maxRowIdx = 0;
                    int xlsRowOffset = 3; // excel start at 1, first row is header, we use +1 for algorithm

                    double exportPercent = 1;
                    ExportPercentStatusBar(exportPercent);

                    List<string> colHeader = new List<string>();

                    // Next sheet row for each exported column, used only when exportAll is false.
                    // Every entry starts at the first data row, 3.
                    Dictionary<ColInfo, int> colXlsRowDic = new Dictionary<ColInfo, int>();

                    // To extract data from source files we may use temporary memory
                    // that depends from source file content. We need to discover maximum 
                    // temporary memories need it and then recycle it again and again.
                    foreach (var plot in plots)
                    {
                        // Update sensor filter and etc.. 
                        plot.FileReader.StartReading();

                        // The read buffers below must fit the widest plot, so the largest RowInx
                        // length over all plots sizes them.
                        maxRawCount = Math.Max(maxRawCount, plot.FileReader.DataBuf.RowInx.Length);

                        colCountForExprot +=plot.ColsSensor.Count + plot.ColsFilters.Count;

                        // The longest plot's row count sets how many read passes the loop makes.
                        maxRowIdx = Math.Max(maxRowIdx, plot.FileReader.DataBuf.RowCount);

                        // Prepare Xls Header
                        for (int i = 0; i < plot.ColsSensor.Count + plot.ColsFilters.Count; i++)
                        {
                            // i runs over sensor columns first and then filter columns, with i
                            // minus the sensor count picking the filter. Writing uses the same
                            // order, so data cells line up with these headers.
                            ColInfo colInfo = i < plot.ColsSensor.Count ? plot.ColsSensor[i] : plot.ColsFilters[i - plot.ColsSensor.Count];

                            if (exportAll || colInfo.IsVisible)
                            {
                                // Three header cells per column, matching the three cells written
                                // per sample.
                                colHeader.Add("UTC " + colInfo.XName);
                                colHeader.Add(colInfo.XName);
                                colHeader.Add(colInfo.YName);
                                colXlsRowDic.Add(colInfo, xlsRowOffset);
                            }
                        }
                    }

                    // Reached when no column of any plot is exported, for example when exportAll
                    // is false and none is visible.
                    if (colHeader.Count < 1)
                    {
                        return (int)ExportToFileStates.NoDataToExport; ;
                    }

                    exportPercent = 2;
                    ExportPercentStatusBar(exportPercent);

                    // Calculate how many XLWBooks we expect to export (a book's rows start below its header)
                    int fileCount = maxRowIdx / (exportRowLim - xlsRowOffset) + (0 < maxRowIdx % (exportRowLim - xlsRowOffset) ? 1 : 0);
                    // fileCount above divides the rows by the 49,997 data rows one book holds and
                    // rounds up. For example, 100,000 rows give 2 full books plus 6 rows, so 3
                    // files. SaveXlWBook raises fileInx before each save to number the files.
                    int fileInx = 0;

                    XLWorkbook wb;
                    IXLWorksheet ws;
                    CreateXlsBook(port, colHeader.ToArray(), out wb, out ws);

                    // Slot k of a row uses rawX[2k], rawX[2k+1] and rawY[k], so rawX holds twice
                    // the widest row and rawY once. Both arrays are reused for every ReadRow call.
                    long[]    rawX = new long[2 * maxRawCount];
                    double[]  rawY = new double[maxRawCount];
                    string[]  sensorVal = new string[colCountForExprot];

                    // Shifting the limit by the offset lets row start at 3 and still make as many
                    // passes as the longest plot has rows.
                    maxRowIdx += xlsRowOffset;
                    int rowOffset = xlsRowOffset;

                    // Each pass gets this share of the remaining 98 percent. For 1,000 rows the
                    // limit is 1,003, so each pass adds about 0.098.
                    double xlsRowPercent = (maxRowIdx == 0) ? 100 - exportPercent : (100 - exportPercent) / maxRowIdx;
                    Logger.info("Writing Excel file on disk at: " + Path.GetDirectoryName(fpath));

                    row = xlsRowOffset;
                    for (; row < maxRowIdx; row++)
                    {
                        bool writeRow = true;
                        ExportPercentStatusBar(exportPercent + xlsRowPercent * row);

                        // rowOffset counts rows used in the current book. When it reaches 50,000,
                        // the book is saved, all per-column counters return to row 3, and a fresh
                        // book with the same headers takes over.
                        if (rowOffset == exportRowLim)
                        {
                            rowOffset = xlsRowOffset;
                            foreach (ColInfo colInfo in new List<ColInfo>(colXlsRowDic.Keys))
                            {
                                colXlsRowDic[colInfo] = xlsRowOffset;
                            }
                            SaveXlWBook(ref fileInx, fileCount, fpath, wb);

                            CreateXlsBook(port, colHeader.ToArray(), out wb, out ws);
                        }

                        ExportPercentStatusBar(exportPercent + xlsRowPercent * row);

                        // Read from each plot data source respectively...
                        col = 1;
                        // col restarts at sheet column 1 each pass and moves by 3 for every
                        // exported column, even when that column gets no sample, so each column
                        // group stays in fixed sheet columns.
                        foreach (var plot in plots)
                        {
                            // A plot whose reader is complete is not read again, and its columns
                            // write nothing from then on while other plots continue.
                            bool eof = plot.FileReader.IsComplete();
                            
                            // A failed read ends the whole export with FileFormatError, and the
                            // current book is not saved.
                            if ((eof == false) && !plot.FileReader.ReadRow(rawX, rawY))
                            {
                                Logger.err("Cannot export data to XLS because failed sensor data reading from file. FilePath: '" + plot.FileReader.FilePath + "'.");
                                return (int)ExportToFileStates.FileFormatError;
                            }

                            int rawDataInx = 0;
                            for (int i = 0; i < plot.ColsSensor.Count + plot.ColsFilters.Count; i++)
                            {
                                ColInfo subPlot = i < plot.ColsSensor.Count ? plot.ColsSensor[i] : plot.ColsFilters[i - plot.ColsSensor.Count];

                                if (exportAll || subPlot.IsVisible)
                                {
                                    // These hold the latest cell values so the catch block can log
                                    // them with col and row.
                                    val = "0";
                                    tx = "0";
                                    ty = "0";

                                    rawDataInx = subPlot.DataColumn;
                                    // The range check divides the second slot by ten with integer
                                    // division, while the cell below gets a 10.0 division. For
                                    // 12,345, the check sees 1,234 and the cell gets 1234.5.
                                    bool withinTimeRange = (exportAll || subPlot.IsVisible) && subPlot.TimestampRange.IsValueWithinRange((double)(rawX[rawDataInx * 2 + 1] / 10));

                                    // A first slot of -1 marks no sample for this column in this
                                    // row, and the column's cells are then left empty.
                                    if ((eof == false) && (rawX[rawDataInx * 2] != -1) && withinTimeRange)
                                    {
                                        bool passThrough = true;
                                        double filteredValue = rawY[rawDataInx];

                                        if (subPlot.SensorFilter != null)
                                        {
                                            // The filter may change the value in place. When it
                                            // returns false, sensorVal[i] keeps whatever string it
                                            // held before (null at first), and that string is
                                            // written.
                                            passThrough = subPlot.SensorFilter.Apply(ref filteredValue, (ulong)rawX[2 * rawDataInx]);
                                        }

                                        if (passThrough)
                                        {
                                            sensorVal[i] = filteredValue.ToString();
                                        }

                                        val = rawX[2 * rawDataInx].ToString();
                                        tx = (rawX[2 * rawDataInx + 1] / 10.0).ToString();
                                        ty = sensorVal[i];

                                        int rowOfsetLoc = rowOffset;
                                        if (!exportAll)
                                        {
                                            // Takes the column's own next row and advances it, so
                                            // the column's samples pack downward independently of
                                            // other columns.
                                            rowOfsetLoc = colXlsRowDic[subPlot]++;
                                        }

                                        IXLCell cell = ws.Cell(rowOfsetLoc, col);
                                        cell.Value = val;
                                        // The value is assigned as text and the cell type is then
                                        // set to Number.
                                        cell.DataType = XLDataType.Number;

                                        cell = ws.Cell(rowOfsetLoc, col + 1);
                                        cell.Value = tx;
                                        cell.DataType = XLDataType.Number;

                                        cell = ws.Cell(rowOfsetLoc, col + 2);
                                        cell.Value = ty;
                                        cell.DataType = XLDataType.Number;

                                        writeRow = false;
                                    }

                                    rawDataInx++;
                                    if (rawDataInx == plot.FileReader.DataBuf.RowInx.Length)
                                    {
                                        rawDataInx = 0;
                                    }

                                    col += 3;
                                }
                            }
                        }

                        // Passes that wrote nothing leave rowOffset unchanged, so they add no
                        // blank rows and do not count toward the 50,000 rollover.
                        if (!writeRow)
                        {
                            rowOffset++;
                        }
                    }
                                        
                    // Saves the last, possibly partial, book. With a single file it goes to fpath
                    // itself.
                    SaveXlWBook(ref fileInx, fileCount, fpath, wb);

                    return (int)ExportToFileStates.Completed;
                }
                catch (Exception ex)
                {
                    Logger.err("Failed to export to Excel file. FilePath: '" + fpath +
                        "' Coordinates(x,y)=(" + col + "," + row + ") " + 
                        "Value(x,y)=(" + val + "," + tx + "," + ty + "). " +
                        "Issue: " + ex.Message);

                    // An IOException maps to SaveFileError; any other exception maps to
                    // FileFormatError.
                    return (ex is IOException) ? (int)ExportToFileStates.SaveFileError : (int)ExportToFileStates.FileFormatError;
                }
            });
        }

        /// <summary>
        /// Truncates percent to an integer and posts the text only when that integer changes, so
        /// thousands of calls cause roughly one update per whole percent. For example, 2.3 and then
        /// 2.9 both give 2, and the second call is skipped.
        /// </summary>
        private void ExportPercentStatusBar(double percent)
        {
            if (_lastExportPercent == (int)percent)
            {
                return;
            }

            _lastExportPercent = (int)percent;

            StatusBarViewModel.GetInstance.StatusBarMessage = _lastExportPercent + " % of Exported Sensor Data ";
        }

        /// <summary>
        /// Writes semicolon-separated text: a title line, a header line, then one line per read
        /// pass in which at least one column had a sample. Only sensor columns are exported here.
        /// Hidden columns add no fields, and exported columns without a sample add three empty
        /// fields so lines stay aligned with the header.
        /// </summary>
        public Task<int> ExportToCsv(string fpath, string port, PlotInfo[] plots, bool exportAll)
        {
            return Task.Factory.StartNew(() =>
            {

                try
                {
                    if (plots.Length == 0)
                    {
                        return (int)ExportToFileStates.Completed ;
                    }

                    using StreamWriter sr = new StreamWriter(fpath);
                    // Add header in export file...
                    sr.WriteAsync(Constants.PublisherShortName + " " + Constants.AppName + " - " + port + "\n");

                    double exportPercent = 1;
                    ExportPercentStatusBar(exportPercent);

                    // Header 
                    int colCount = 0;
                    foreach (var plot in plots)
                    {
                        ExportPercentStatusBar(exportPercent);

                        foreach (var plotChild in plot.ColsSensor)
                        {
                            if (exportAll || plotChild.IsVisible)
                            {
                                // Each field ends in a semicolon, so the header line, like the
                                // data lines, ends with one.
                                sr.Write("UTC " + plotChild.XName + ";" + plotChild.XName + ";" + plotChild.YName + ";");
                                colCount++;
                            }
                        }
                    }
                    
                    // By this point the title line has already gone to the stream.
                    if (colCount < 1)
                    {
                        return (int)ExportToFileStates.NoDataToExport;
                    }

                    sr.Write('\n');
                    int maxRawCount = 0;
                    int colCountForExprot = 0;
                    int maxRowIdx = 0;

                    // Initialize total file size (read from sensor...)
                    foreach (var plot in plots)
                    {
                        maxRawCount = Math.Max(maxRawCount, plot.FileReader.DataBuf.RowInx.Length); // every plot's rows are read, hidden ones too
                        foreach (var plotEntry in plot.ColsSensor)
                        {
                            // Reader start and row count come only from exported columns. A plot
                            // with no exported column is neither started nor counted in maxRowIdx,
                            // and a failed start returns FileFormatError.
                            if (exportAll || plotEntry.IsVisible)
                            {
                                maxRowIdx = Math.Max(maxRowIdx, plot.FileReader.DataBuf.RowCount);
                                maxRawCount = Math.Max(maxRawCount, plot.FileReader.DataBuf.RowInx.Length);
                                colCountForExprot += plot.ColsSensor.Count;

                                if (plot.FileReader.StartReading() == false)
                                {
                                    Logger.err("Failed to start data export. Issue: Cannot read stored sensord data from file. FilePaht: '" + plot.FileReader.FilePath + "'.");
                                    return (int)ExportToFileStates.FileFormatError ;
                                }
                            }
                        }
                    }

                    exportPercent = 2;
                    ExportPercentStatusBar(exportPercent);


                    // In order read a row, we need to reserver buffer in count for how many sensors we are saving..
                    long[] rawX = new long[2 * maxRawCount];
                    double[] rawY = new double[maxRawCount];
                    string[] sensorVal = new string[colCountForExprot];
                    // Each line gets this share of the remaining 98 percent; 500 rows give 0.196
                    // each.
                    double exportPercentCsv = (maxRowIdx == 0) ? 100 - exportPercent : (100 - exportPercent) / maxRowIdx;

                    // Each line is one row. 
                    for (int row = 0; row < maxRowIdx; row++)
                    {
                        ExportPercentStatusBar(exportPercent + row * exportPercentCsv);

                        string line = "";
                        bool writeLine = true;

                        // Read from each data source...
                        foreach (var plot in plots)
                        {
                            bool eof = plot.FileReader.IsComplete();
                            int rawDataInx = 0;

                            if ((eof == false) && !plot.FileReader.ReadRow(rawX, rawY))
                            {
                                // We can read only on  row at once...
                                Logger.err("Failed read stored sensor data. PlotInfo=" + plot + " RowIndex=" + row + " RawCount=" + maxRowIdx + " FilePath: " + plot.FileReader.FilePath);
                                return (int)ExportToFileStates.FileFormatError;
                            }

                            // We can have one source created for multiple filter
                            // So we need to save them in columns...
                            for (int i = 0; i < plot.ColsSensor.Count; i++)
                            {
                                ColInfo subPlot = plot.ColsSensor[i];
                                rawDataInx = subPlot.DataColumn;
                                // Same checks as the Excel export: an integer-division range test
                                // on the second slot, and -1 in the first slot meaning no sample.
                                bool withinTimeRange = (exportAll || subPlot.IsVisible) && subPlot.TimestampRange.IsValueWithinRange((double)(rawX[rawDataInx * 2 + 1] / 10));

                                if ((eof == false) && (rawX[rawDataInx * 2] != -1) && withinTimeRange)
                                {
                                    bool passThrough = true;
                                    ulong tstamp = (ulong)rawX[2 * rawDataInx];
                                    double filteredValue = rawY[rawDataInx];
                                    if (subPlot.SensorFilter != null)
                                    {
                                        // On rejection, sensorVal[i] keeps its earlier string.
                                        // Here i counts only within the current plot.
                                        passThrough = subPlot.SensorFilter.Apply(ref filteredValue, tstamp);
                                    }

                                    if (passThrough)
                                    {
                                        sensorVal[i] = filteredValue.ToString();
                                    }

                                    line += rawX[2 * rawDataInx].ToString() + ";";
                                    line += (rawX[2 * rawDataInx + 1] / 10.0).ToString() + ";";
                                    line += sensorVal[i] + ";";
                                    writeLine = false;
                                }
                                else if (exportAll || subPlot.IsVisible)
                                {
                                    // Keeps field positions fixed for exported columns that have
                                    // no sample in this pass.
                                    line += ";;;";
                                }

                                rawDataInx++;
                                if (rawDataInx == plot.FileReader.DataBuf.RowInx.Length)
                                {
                                    rawDataInx = 0;
                                }
                            }
                        }

                        // Lines with no sample in any column are dropped, so the file can have
                        // fewer data lines than maxRowIdx.
                        if (writeLine == false)
                        {
                            sr.Write(line + "\n");
                        }
                    }

                    StatusBarViewModel.GetInstance.StatusBarMessage = "Finalizing file operation...";
                    sr.Flush();
                    sr.Close();
                    return (int)ExportToFileStates.Completed;
                }
                catch (Exception ex)
                {
                    Logger.err("Failed to export to CSV file. FilePath: '" + fpath + "'. Issue: " + ex.Message);
                    return (ex is IOException) ? (int)ExportToFileStates.SaveFileError : (int)ExportToFileStates.FileFormatError ;
                }
            });
        }

        /// <summary>
        /// Builds a workbook with one sheet named Sensor Data, the title with the port at A1 and
        /// the column headers from A2. This leaves row 3 as the first data row that xlsRowOffset
        /// expects.
        /// </summary>
        private static void CreateXlsBook(string port, string[] colHeader, out XLWorkbook wbook, out IXLWorksheet wsheet)
        {
            HandleExcel hexcel = new HandleExcel();
            wbook = hexcel.CreateWorkbook();
            wsheet = hexcel.CreateWorksheet(wbook, "Sensor Data");

            hexcel.CreateHeader(wsheet, new string[] { Constants.PublisherShortName + " " + Constants.AppName + " - " + port }, "A1");
            hexcel.CreateHeader(wsheet, colHeader, "A2");
        }

        /// <summary>
        /// A single-file export saves to fpath. A multi-file export raises fileInx first and
        /// inserts two spaces and "k of n" before the extension, so out\data.xlsx in a 3-file
        /// export is first saved as out\data  1 of 3.xlsx.
        /// </summary>
        private static void SaveXlWBook(ref int fileInx, int fileCount, string fpath, XLWorkbook wbook)
        {
            string outputFile = fpath;

            if (1 < fileCount)
            {
                fileInx++;
                outputFile = Path.GetDirectoryName(fpath) + @"\" + Path.GetFileNameWithoutExtension(fpath) + "  " + fileInx + " of " + fileCount + Path.GetExtension(fpath);
            }

            Logger.info("Writing file: " + outputFile);
            wbook.SaveAs(outputFile);
        }

        /// <summary>
        /// Wraps each register view model on the calling thread, then builds the CSV on a
        /// background task: a header of RegisterForExport property names, then one line per
        /// register. Each value is passed through MakeValueCsvFriendly. The wrappers read their
        /// view models only when GetValue runs inside the task. An empty array returns Completed
        /// without creating the file.
        /// </summary>
        public static async Task<int> ExportToCsv(string fpath, SensorRegisterViewModel[] registers)
        {
            RegisterForExport[] registersForExport = new RegisterForExport[registers.Length];

            var c = 0;
            foreach (SensorRegisterViewModel reg in registers)
            {
                registersForExport[c++] = new RegisterForExport(reg);
            }

            return await Task.Factory.StartNew(
                () =>
                    {
                        try
                        {
                            if (registersForExport.Length == 0)
                            {
                                return (int)ExportToFileStates.Completed;
                            }

                            StringBuilder csv = new StringBuilder();
                            IList<PropertyInfo> propInfos = typeof(RegisterForExport).GetProperties();
                            foreach (var propInfo in propInfos)
                            {
                                csv.Append(propInfo.Name).Append(";");
                            }

                            // Drops the trailing semicolon before ending the line. AppendLine uses
                            // Environment.NewLine, which the Excel import below expects as its
                            // line end.
                            csv.Remove(csv.Length - 1, 1).AppendLine();

                            foreach (RegisterForExport reg in registersForExport)
                            {
                                foreach (var propInfo in propInfos)
                                {
                                    csv.Append(MakeValueCsvFriendly(propInfo.GetValue(reg, null))).Append(";");
                                }

                                csv.Remove(csv.Length - 1, 1).AppendLine();
                            }

                            System.IO.File.WriteAllText(fpath, csv.ToString());

                            return (int)ExportToFileStates.Completed;
                        }
                        catch (Exception ex)
                        {
                            Logger.err("Failed to export to CSV file. FilePath: '" + fpath + "'. Issue: " + ex.Message);
                            return (ex is IOException) ? (int)ExportToFileStates.SaveFileError : (int)ExportToFileStates.FileFormatError;
                        }
                    });
        }

        /// <summary>
        /// Writes the registers to a temporary CSV. When that returns a positive code, it loads the
        /// CSV into a new sheet named after the first register's SelectedSensor, styled as a table
        /// with the first row as header. The temporary file is deleted afterwards whether or not
        /// the import succeeded.
        /// </summary>
        public static async Task<int> ExportToExcel(string fpath, SensorRegisterViewModel[] registers)
        {
            string csvFpath = Path.GetTempFileName();
            int ret = await ExportToCsv(csvFpath, registers);
            if (ret > 0)
            {
                var format = new ExcelTextFormat();
                // These settings mirror the CSV writer: semicolon fields, Environment.NewLine line
                // ends, and double-quote quoting as done by MakeValueCsvFriendly.
                format.Delimiter = ';';
                format.EOL = Environment.NewLine;
                format.TextQualifier = '"';

                var fCsv = new FileInfo(csvFpath);

                // ExcelPackage opens an existing file at the given path, so the old file is
                // deleted first to start from an empty workbook.
                File.Delete(fpath);
                using (var package = new ExcelPackage(new FileInfo(fpath)))
                {
                    ExcelWorksheet ws = package.Workbook.Worksheets.Add(registers[0].SelectedSensor);
                    try
                    {
                        ws.Cells["A1"].LoadFromText(fCsv, format, TableStyles.Medium25, FirstRowIsHeader: true);
                        package.Save();
                        ret = (int)ExportToFileStates.Completed;
                    }
                    catch (Exception ex)
                    {
                        ret = (int)ExportToFileStates.Failed;
                        Logger.err("Error in ExportToExcell(" + fpath + "). " + ex.Message);
                    }
                }
            }

            File.Delete(csvFpath);
            return ret;
        }

        /// <summary>
        /// Database null values become empty fields. DateTimes whose time of day rounds to zero
        /// seconds print as a date only; others include the time. Any other value is quoted when it
        /// contains a comma, semicolon or double quote, with inner quotes doubled, so a"b becomes
        /// "a""b".
        /// </summary>
        private static string MakeValueCsvFriendly(object value)
        {
            var nullable = value as INullable;
            if ((nullable != null) && nullable.IsNull)
            {
                return string.Empty;
            }

            if (value is DateTime)
            {
                var dt = (DateTime)value;

                return dt.ToString(Convert.ToInt32(dt.TimeOfDay.TotalSeconds) == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss");
            }

            string output = value.ToString();
            if (output.Contains(",") || output.Contains(";") || output.Contains("\""))
            {
                output = "\"" + output.Replace("\"", "\"\"") + "\"";
            }

            return output;
        }

        /// <summary>
        /// Maps an export state code to a status bar message and a message box. Codes other than
        /// the three handled ones fall to the generic failure box. Exceptions raised here are only
        /// logged.
        /// </summary>
        public static void HandleResult(int exportResult, string outputPath)
        {

            try
            {
                switch (exportResult)
                {
                    case (int)ExportToFileStates.Completed:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Complete Export of Sensor Data to File.";
                        MessageBox.Show("Export successfull!", "Export To File", MessageBoxButton.OK, MessageBoxImage.Information);

                        break;
                    case (int)ExportToFileStates.NoDataToExport:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Cannot Export of Sensor Data to File";
                        MessageBox.Show("File with historical sensor data does not exist!", "Export To File", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case (int)ExportToFileStates.SaveFileError:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Cannot Export of Sensor Data to File";
                        MessageBox.Show("Cannot write to file: '" + outputPath + "'. Please check write file permissions.", "Export To File", MessageBoxButton.OK, MessageBoxImage.Question);
                        break;

                    default:
                       StatusBarViewModel.GetInstance.StatusBarMessage = "Export Export of Sensor Data to File.";
                        MessageBox.Show("Failed to export!");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.err("Failed end of exporting to file. Issue: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Read-only view over one register. Its public properties, in the order GetProperties
        /// returns them, become the CSV columns, so adding a property adds a column to both
        /// register exports.
        /// </summary>
        private class RegisterForExport
        {
            private readonly SensorRegisterViewModel _regVm;

            public string Address
            {
                get
                {
                    return _regVm.AddresHex;
                }
            }

            public string Name
            {
                get
                {
                    return _regVm.Name;
                }
            }

            public string Description
            {
                get
                {
                    return _regVm.Description;
                }
            }

            public string Bits
            {
                get
                {
                    // Binary text of the shown value, padded with zeros to the register length;
                    // value 5 with length 8 gives 00000101. Longer binary text is not cut.
                    return Convert.ToString(_regVm.IntShownValue, 2).PadLeft(_regVm.Lenght, '0');
                }
            }

            public int Decimal
            {
                get
                {
                    return _regVm.IntShownValue;
                }
            }

            public string Hex
            {
                get
                {
                    return _regVm.HexShownValue;
                }
            }

            public RegisterForExport(SensorRegisterViewModel regVm)
            {
                _regVm = regVm;
            }
        }
    }
}
