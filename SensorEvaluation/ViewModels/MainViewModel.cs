/*
 * Acts as the main view model of the WPF shell. It owns the docked chart documents, the three
 * sensor-port pages, the filter, register and chart-styling panes, and the menu commands. It
 * reacts to events from the event aggregator: a hub-info event empties the sensor and
 * data-descriptor caches and opens a chart for each distinct data type, while a disconnect resets
 * filters and closes audio settings. With a hub connected, export runs in two steps: the request
 * is stored and all sensors are disabled through an event, and the hub's confirmation event then
 * starts the file write. Mode values reported per sensor are kept in a nested dictionary for later
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using SensorEvaluation.Common;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using static SensorEvaluation.Communications.ApplicationLayer.SensorDataStorage;
using SensorEvaluation.Config;
using EventAggregator;
using SensorEvaluation.Filters;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Properties;
using SensorEvaluation.ViewModels.SensorDataViewModels;
using SensorEvaluation.Views;
using WPFCustomMessageBox;
using Xceed.Wpf.AvalonDock.Themes;
using ModeValue = SensorEvaluation.Models.SensorHubModels.ModeValue;
using ThreadStart = System.Threading.ThreadStart;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// Implements one ISubscriber per event type it handles; the constructor registers the instance
    /// with the aggregator, so each handler below runs when its event is published.
    /// </summary>
    public class MainViewModel : ViewModelBase, ISubscriber<SensorHubInfoEvent>, 
                                                ISubscriber<SensorDataPortSelected>, 
                                                ISubscriber<RemoveChartInDock>,
                                                ISubscriber<SensorHubDisconnectedEvent>,
                                                ISubscriber<ShowFilterSettingsWnd>,
                                                ISubscriber<AppClosingEvent>,
                                                ISubscriber<HubDisabledExportChartEvent>,
                                                ISubscriber<ShowMultiChartSettingsEvent>,
                                                ISubscriber<AddNewGlobalChartInDock>,
                                                ISubscriber<SensorSetMode>
    {
        /// <summary>
        /// Guards the lazy load of the static sensor mask so two loads never run at the same time.
        /// </summary>
        private static readonly object MaskLock = new object();

        /// <summary>
        /// Created eagerly; the constructor is private, so other code uses this one instance and
        /// its event subscriptions.
        /// </summary>
        public static MainViewModel Instance { get; } = new MainViewModel();

        /// <summary>
        /// Chart that currently has focus; setting it through ActiveChart also points the
        /// chart-styling view model at that chart.
        /// </summary>
        private ChartViewModel _activeChart;
        private ISensorDataViewModel _currentPageViewModel;
        /// <summary>
        /// Per-port pages, filled in the constructor through the lazy PageViewModels getter.
        /// </summary>
        private List<ISensorDataViewModel> _pageViewModels;
        private ISensorHubManager _sensorHubManager;        
        /// <summary>
        /// Charts shown as documents in the dock; bindings read it under _documentsLock, so it can
        /// be changed from other threads.
        /// </summary>
        private ObservableCollection<ChartViewModel> _documents = new ObservableCollection<ChartViewModel>();
        private readonly object _documentsLock = new object();
        private readonly PluginManager _pluginManager = new PluginManager();
        private readonly SensorFilterManager _sensorFilterManager = new SensorFilterManager();
        /// <summary>
        /// Built in the constructor from the plugin and filter managers, which it shares with this
        /// class.
        /// </summary>
        private readonly FilterSettingsViewModel _filterSettings;
        /// <summary>
        /// Deserialized sensor mask, shared through the static Mask property; null until a load
        /// succeeds.
        /// </summary>
        private static SensorMasks _mask;
        /// <summary>
        /// Last audio settings window opened, kept so the hub-info and disconnect handlers can
        /// close it.
        /// </summary>
        private AudioSettingsWindow _audioSettingsWindow;
        /// <summary>
        /// True while ExportChartToFile runs; blocks a second export and changes the question asked
        /// on closing.
        /// </summary>
        private bool _isSensorDataExporting;
        /// <summary>
        /// Set once the user has confirmed closing; after that CanCloseMainWnd returns true without
        /// asking again.
        /// </summary>
        private bool _isClosingApp;
        /// <summary>
        /// Last value seen per sensor id, then per command; filled by the SensorSetMode handler,
        /// read by getModeValue, emptied on each hub-info event.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _sensorsSettings = new Dictionary<string, Dictionary<string, string>>();

        public MultiChartSettingsViewModel MultiChartSettingsTab { get; set; }
        public SensorRegistersTabViewModel SensorRegistersTab { get; set; }

        private SettingsViewModel _commonSettingsVm;
        private AudioSettingsViewModel _audioSettingsVm;
        private Theme _appTheme = new VS2010Theme();
        private readonly LayoutAnchorableDispatcher _multiChartSettingsDispatcher = new LayoutAnchorableDispatcher();
        private readonly LayoutAnchorableDispatcher _sensorRegistersDispatcher = new LayoutAnchorableDispatcher();
        private readonly LayoutAnchorableDispatcher _filterSettingsDispatcher = new LayoutAnchorableDispatcher();
        private readonly ChartStylingViewModel _chartStylingViewModel = new ChartStylingViewModel();
        /// <summary>
        /// These three fields hold an export request while the hub disables its sensors, until the
        /// HubDisabledExportChartEvent handler uses them.
        /// </summary>
        private string _exportFileName;
        private string _exportFileType;
        private ChartViewModel _exportFileChart;
        /// <summary>
        /// Set true at the end of a hub-info event that found sensors and false on disconnect;
        /// decides whether export first disables sensors.
        /// </summary>
        private bool _sensorHubConnected = false;
        private MultiChartViewModel _multiChartViewModelTab;

        /// <summary>
        /// Subscribes before anything else, then adds three fixed port pages numbered 0 to 2 and
        /// selects the first one.
        /// </summary>
        private MainViewModel() : base()
        {
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);

            PageViewModels.Add(new SensorDataPortViewModel { Name = "Port 1", PortNumber = 0 });
            PageViewModels.Add(new SensorDataPortViewModel { Name = "Port 2", PortNumber = 1 });
            PageViewModels.Add(new SensorDataPortViewModel { Name = "Port 3", PortNumber = 2 });

            // Lets WPF bindings work with Documents while other threads add or remove charts, as
            // long as they take _documentsLock.
            BindingOperations.EnableCollectionSynchronization(Documents, _documentsLock);
            CurrentPageViewModel = PageViewModels[0];
            // Started without awaiting, so the constructor goes on while old temp files are
            // removed in the background.
            ClearCache();

            MultiChartSettingsTab = new MultiChartSettingsViewModel();
            _filterSettings = new FilterSettingsViewModel(_pluginManager, _sensorFilterManager);

            // The registers pane is offered only when the data-sheet folder exists and holds at
            // least one entry; otherwise SensorRegistersTab stays null, which is why the
            // disconnect handler uses ?. on it.
            if (Directory.Exists(@"Config\DataSheets\") && Directory.EnumerateFileSystemEntries(@"Config\DataSheets\").Any())
            {                
                SensorRegistersAvailability = true;
                // Raised by hand because SensorRegistersAvailability is an auto-property that
                // sends no notification of its own.
                OnPropertyChanged(nameof(SensorRegistersAvailability));
                SensorRegistersTab = new SensorRegistersTabViewModel(this);
            }
        }

        /// <summary>
        /// Runs the cleanup on a pool task; as an async void method it handles its own errors, and
        /// the outer try logs any that escape the loop.
        /// </summary>
        private async void ClearCache()
        {
            await Task.Factory.StartNew(() =>
            {
                string directoryPath = null;

                try
                {
                    // Fixed subfolder of the user's temp path; created if missing so that GetFiles
                    // below finds a folder.
                    directoryPath = Path.GetTempPath() + "brirara_sensorevaluation_data" + @"\";

                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    DirectoryInfo directoriesInfo = new DirectoryInfo(directoryPath);
                    // Only top-level files are examined; subfolders and their contents are left
                    // alone.
                    foreach (var item in directoriesInfo.GetFiles())
                    {
                        // Removes files created more than one day ago: a file created 30 hours ago
                        // has TotalDays 1.25 and is deleted, while one created 20 hours ago is
                        // kept.
                        if (DateTime.Now.Subtract(item.CreationTime).TotalDays > 1)
                        {
                            // A failure on one file, for example when it is still open, is logged
                            // and the loop moves on to the next file.
                            try
                            {
                                item.Delete();
                            }
                            catch (Exception ex)
                            {
                                Logger.err($"Failed to clear main cache. Issue: '{ex.Message}'. Path: '{directoryPath}'.");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.err($@"Failed to clean temp directory. Issue: '{ex.Message}'. Path: '{directoryPath}'.");
                }
            });
        }

        /// <summary>
        /// Reads the SensorMask XML text from the application resources and deserializes it into
        /// _mask; on failure it only writes a log entry and _mask keeps its old value.
        /// </summary>
        private static void MainLoadConfig()
        {
            try
            {
                XmlSerializer x = new XmlSerializer(typeof(SensorMasks));
                string configMaskFile = Resources.SensorMask;
                // The resource string is turned into UTF-8 bytes so the serializer can read it as
                // a stream.
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(configMaskFile));
                _mask = (SensorMasks)x.Deserialize(stream);
                stream.Close();
            }
            catch (Exception ex)
            {
                Logger.err($"Failed to load main config. Issue: '{ex.Message}'.");
            }
        }

        public static SensorMasks Mask
        {
            get
            {
                if (_mask == null)
                {
                    // The load runs on first read and again on each later read while _mask is
                    // still null, so callers can get null if loading keeps failing.
                    lock (MaskLock)
                    {
                        MainLoadConfig();
                    }
                }

                return _mask;
            }
        }

        /// <summary>
        /// Set from outside; the hub-info handler, the chart constructors and most commands read
        /// the hub through this value rather than through the event.
        /// </summary>
        public ISensorHubManager SensorHubManager
        {
            get { return _sensorHubManager; }
            set { _sensorHubManager = value; }
        }

        public Theme MainWindowTheme
        {
            get
            {
                return _appTheme;
            }
            set
            {
                _appTheme = value;
                // Bound by the dock layout; the three theme commands change it through
                // ChangeTheme.
                OnPropertyChanged("MainWindowTheme");
            }
        }

        /// <summary>
        /// Created on first access; the constructor adds the port pages through this getter.
        /// </summary>
        private List<ISensorDataViewModel> PageViewModels
        {
            get
            {
                if (_pageViewModels == null)
                    _pageViewModels = new List<ISensorDataViewModel>();
                return _pageViewModels;
            }
        }

        public ISensorDataViewModel CurrentPageViewModel
        {
            get => _currentPageViewModel;
            set
            {
                // Notifies only on a real change, so selecting the page that is already shown
                // raises no update.
                if (_currentPageViewModel != value)
                {
                    _currentPageViewModel = value;
                    OnPropertyChanged(nameof(CurrentPageViewModel));
                }
            }
        }

        public MultiChartViewModel MultiChartViewModelTab
        {
            get => _multiChartViewModelTab;
            set
            {
                _multiChartViewModelTab = value;
                OnPropertyChanged(nameof(MultiChartViewModelTab));
            }
        }

        public ChartViewModel ActiveChart
        {
            get => _activeChart;
            set
            {
                if (_activeChart == value)
                    return;
                _activeChart = value;
                // Keeps the styling window, if it is open, aimed at the chart that has focus.
                _chartStylingViewModel.ActiveChart = _activeChart;
                OnPropertyChanged(nameof(ActiveChart));
            }
        }

        public SensorFilterManager GetSensorFilterManager()
        {
            return _sensorFilterManager;
        }

        /// <summary>
        /// Each read returns a new command; all three theme commands only replace MainWindowTheme.
        /// </summary>
        public ICommand GenericThemeClicked
        {
            get { return new DelegateCommand(() => ChangeTheme(new GenericTheme())); }
        }

        public ICommand AeroThemeClicked
        {
            get { return new DelegateCommand(() => ChangeTheme(new AeroTheme())); }
        }

        public ICommand Vs2010ThemeClicked
        {
            get { return new DelegateCommand(() => ChangeTheme(new VS2010Theme())); }
        }

        private void ChangeTheme(Theme theme)
        {
            MainWindowTheme = theme;
        }

        /// <summary>
        /// The setter raises a Documents change so bindings pick up a replaced collection.
        /// </summary>
        public ObservableCollection<ChartViewModel> Documents
        {
            get { return _documents; }
            set
            {
                _documents = value;
                OnPropertyChanged("Documents");
            }
        }

        public LayoutAnchorableDispatcher MultiChartSettingsDispatcher
        {
            get { return _multiChartSettingsDispatcher; }
        }

        public LayoutAnchorableDispatcher SensorRegistersDispatcher
        {
            get { return _sensorRegistersDispatcher; }
        }

        /// <summary>
        /// Auto-property without notification; the constructor raises the change itself after
        /// setting it.
        /// </summary>
        public bool SensorRegistersAvailability {get; set;}

        public LayoutAnchorableDispatcher FilterSettingsDispatcher
        {
            get { return _filterSettingsDispatcher; }
        }

        /// <summary>
        /// Handles a newly reported hub. It empties the caches, selects the page for the hub's
        /// first port, and points the filters and the comparison chart at the event's manager. It
        /// then opens a chart for each distinct data descriptor. Any failure on the way is logged,
        /// and the steps not yet done are skipped.
        /// </summary>
        public void OnEventHandler(SensorHubInfoEvent e)
        {
            try
            {
                // Emptied so the lazy getters of Sensors and DataDescriptors rebuild them from
                // SensorHubManager on their next read, which the loop below makes.
                Sensors.Clear();
                DataDescriptors.Clear();
                Documents.Clear();
                _sensorsSettings.Clear();

                try
                {
                    // With no sensors there is nothing to chart: the handler stops with the caches
                    // empty and the connected flag unchanged.
                    if (e.SensorHubManager.SensorHub.SensorIds.Count == 0)
                        return;
                }
                catch (Exception ex)
                {
                    Logger.err($"Failed to get available sensors. Issue: '{ex.Message}'.");
                    return;
                }

                // Picks the page whose PortNumber matches the hub's first port; if there is no
                // port or no match it is null and the header shows empty parentheses.
                CurrentPageViewModel =
                    PageViewModels.FirstOrDefault(vm => vm.PortNumber == e.SensorHubManager?.SensorHub?.SensorHubPorts?.FirstOrDefault()?.PortNumber);
                SensorDataHeaderText.GetInstance.CustomSensorDataHeaderText = "Sensor Data (" + CurrentPageViewModel?.Name + ")   ";

                _sensorFilterManager.SetSensorHubManager(e.SensorHubManager);
                
                _filterSettings.RefreshConnectedSensors();

                MultiChartHeaderText.GetInstance.CustomMultiChartHeaderText = "Comparison Chart";
                MultiChartViewModelTab = new MultiChartViewModel(e.SensorHubManager);
                
                // The close goes through the window's dispatcher so it runs on the window's own
                // thread.
                if (_audioSettingsWindow != null && _audioSettingsWindow.IsVisible)
                {
                    _audioSettingsWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)_audioSettingsWindow.Close);
                }

                // DataDescriptors holds one entry per distinct Id across all sensors; charts are
                // matched by title, which is the descriptor's Name.
                foreach (var dd in DataDescriptors)
                {
                    var chartViewModel = Documents.FirstOrDefault(p => p.Title == dd.Name);

                    if (chartViewModel == null)
                    {
                        // Descriptor Id "s" gets the audio chart type; any other Id gets a regular
                        // chart wired to the filter manager.
                        ChartViewModel vm = dd.Id == "s" ? (ChartViewModel)new AudioChartViewModel(this, dd, SensorHubManager) : 
                                                           new ChartViewModel(this, dd, SensorHubManager, _sensorFilterManager);
                        Documents.Add(vm);
                    }
                    else
                    {
                        ActiveChart = chartViewModel;
                    }
                }
                
                _sensorHubConnected = true;
            }
            catch (Exception ex)
            {
                Logger.err($"Failed to handle sensor hub info event. Issue: '{ex.Message}'.");
            }
        }

        /// <summary>
        /// Switches the visible port page; an unknown port number leaves CurrentPageViewModel null
        /// and the header with empty parentheses.
        /// </summary>
        public void OnEventHandler(SensorDataPortSelected e)
        {
            CurrentPageViewModel = PageViewModels.FirstOrDefault(vm => vm.PortNumber == e.PortNumber);
            SensorDataHeaderText.GetInstance.CustomSensorDataHeaderText = "Sensor Data (" + CurrentPageViewModel?.Name + ")   ";
        }

        /// <summary>
        /// Removes the docked chart whose title equals that of the chart in the event; if the event
        /// holds something else or no title matches, nothing is removed.
        /// </summary>
        public void OnEventHandler(RemoveChartInDock e)
        {
            ChartViewModel chartViewModel = e.ChartViewModel as ChartViewModel;

            var vm = Documents.FirstOrDefault(p => p.Title == chartViewModel?.Title);
            Documents.Remove(vm);

            // Clears focus so the styling command no longer targets a removed chart.
            if (ActiveChart == vm)
                ActiveChart = null;
        }

        /// <summary>
        /// Explicit interface implementation, reached only through the ISubscriber interface when
        /// the aggregator calls it.
        /// </summary>
        void ISubscriber<SensorHubDisconnectedEvent>.OnEventHandler(SensorHubDisconnectedEvent s)
        {
            _sensorFilterManager.Reset();
            _filterSettings.RefreshConnectedSensors();
            SensorRegistersTab?.RefreshConnectedSensors();

            if (_audioSettingsWindow != null && _audioSettingsWindow.IsVisible)
            {
                _audioSettingsWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)_audioSettingsWindow.Close);
            }
            // Dropped so the next audio settings window builds a new view model with the current
            // SensorHubManager.
            _audioSettingsVm = null;
            _sensorHubConnected = false;
        }

        void ISubscriber<ShowMultiChartSettingsEvent>.OnEventHandler(ShowMultiChartSettingsEvent s)
        {
            _multiChartSettingsDispatcher.ToggleToShow();
        }

        /// <summary>
        /// Stores the latest value per sensor and command. A new sensor gets its own dictionary, a
        /// new command is added, and a known command is overwritten only when the value differs;
        /// e.g. ("2", "mode", "A") followed by ("2", "mode", "B") leaves "B".
        /// </summary>
        public void OnEventHandler(SensorSetMode e)
        {
            Dictionary<string, string> dict;

            if (!_sensorsSettings.TryGetValue(e.SensorId, out dict))
            {
                dict = new Dictionary<string, string>();
                _sensorsSettings.Add(e.SensorId, dict);
            }
            
            string storedValue;
            if (!dict.TryGetValue(e.Command, out storedValue))
            {
                dict.Add(e.Command, e.Value);
            }
            else
            {
                if (e.Value != storedValue)
                {
                    dict[e.Command] = e.Value;
                }
            }
        }

        /// <summary>
        /// Set by the export commands just before ExportData, and read when the file is written,
        /// which with a connected hub happens later in the HubDisabledExportChartEvent handler.
        /// </summary>
        private bool isExportAll;
        
        /// <summary>
        /// First half of export. It refuses to run while another export is running or when there is
        /// no plain chart. It picks the format, asking the user when filetype is empty, and asks
        /// for a target file. It then either writes at once or, with a hub connected, stores the
        /// request and publishes DisableAllHubSensorsEvent.
        /// </summary>
        private void ExportData(string filetype, ChartViewModel chart = null)
        {
            if (_isSensorDataExporting)
            {
                MessageBox.Show("Cannot start a second export to file because the first one is still running.",
                    "File Export of sensor Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Counts only documents whose runtime type is exactly ChartViewModel, so derived chart
            // types such as the audio chart do not count.
            if (Documents.Count(d => d.GetType() == typeof(ChartViewModel)) < 1)
            {
                MessageBox.Show("No data to export", "File Export of sensor Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();
            if (filetype == "")
            {
                // The custom box labels OK as Excel and Cancel as CSV; any other result aborts the
                // export.
                switch (CustomMessageBox.ShowOKCancel("Would you like to export to Excel or CSV?", "Choose Format", "Excel", "CSV"))
                {
                    case MessageBoxResult.OK:
                        filetype = "Excel";
                        break;
                    case MessageBoxResult.Cancel:
                        filetype = "CSV";
                        break;
                    default:
                        return;
                }
            }

            // "Excel2" gets the same xlsx filter as "Excel"; any other value leaves the dialog
            // without a filter.
            if (filetype.Equals("Excel") || filetype.Equals("Excel2"))
            {
                dlg.Filter = "Excel file (*.xlsx)|*.xlsx";
            }
            else if (filetype.Equals("CSV"))
            {
                dlg.Filter = "CSV file (*.csv)|*.csv";
            }

            if (dlg.ShowDialog() == true)
            {
                // With a hub connected, the sensors are disabled first, and the write is then
                // started by the HubDisabledExportChartEvent handler from the three stored fields.
                if (_sensorHubConnected)
                {
                    // Disable all sensors before export:
                    if (MessageBoxResult.OK == MessageBox.Show(
                         "The export operation will first disable all sensors. Do you wish to continue?",
                         "Confirm export operation", MessageBoxButton.OKCancel))
                    {
                        _exportFileName = dlg.FileName;
                        _exportFileType = filetype;
                        _exportFileChart = chart;
                        EventAggregator.EventAggregator.Instance.PublishEvent(new DisableAllHubSensorsEvent());
                    }
                }
                else
                {
                    ExportChartToFile(dlg.FileName, filetype, chart);
                }
                
            }
        }

        /// <summary>
        /// Describes one exported column pair. The X and Y names join the axis title and series
        /// name, e.g. axis "Time" and series "Sensor 1" give "Time-Sensor 1". The callers here pass
        /// null as the filter, so SensorFilter stays null.
        /// </summary>
        private ExportViewModel.ColInfo CreateColInfo(PluginFilterAdaptor sfilter, 
                                                      ChartViewModel chartModel, 
                                                      string seriesName,
                                                      bool isVisible,
                                                      DoubleRange timestampRange,
                                                      int dataColumn)
        {
            return new ExportViewModel.ColInfo
            {
                XName = chartModel.XAxis.AxisTitle + "-" + seriesName,
                YName = chartModel.YAxis.AxisTitle + "-" + seriesName,
                SensorFilter = sfilter?.createNewInstance(),
                IsVisible = isVisible,
                TimestampRange = timestampRange,
                DataColumn = dataColumn
            };
        }

        /// <summary>
        /// Second half of export. It collects one PlotInfo per sensor that appears in a chart,
        /// hands them to ExportViewModel for Excel or CSV, and reports the result code in the
        /// status bar and a message box. The busy flag covers collection and writing, and finally
        /// clears it even on failure.
        /// </summary>
        private async void ExportChartToFile(string outputPath, string ftype, ChartViewModel chart = null)
        {
            _isSensorDataExporting = true;

            // Stays -1 when the type is neither "Excel" nor "CSV" and becomes -2 on an exception;
            // other values come from ExportViewModel.
            int rslt = -1;
            try
            {
                StatusBarViewModel.GetInstance.StatusBarMessage = "Started Export of Sensor Data to File";

                List<ExportViewModel.PlotInfo> plotsToExport = new List<ExportViewModel.PlotInfo>();

                // Keeps the ports that have at least one sensor without an "s" descriptor; every
                // sensor of such a port is then considered.
                foreach (SensorHubPort shb in _sensorHubManager.SensorHub.SensorHubPorts.Where(shb => shb.Sensors.Any(s => s.DataDescriptors.FirstOrDefault(dd => dd.Id == "s") == null)))
                {
                    // ToArray loops over a snapshot, so a change to the port's sensor list during
                    // the loop does not break the enumeration.
                    foreach (Sensor s in shb.Sensors.ToArray())
                    {
                        ExportViewModel.PlotInfo rp = new ExportViewModel.PlotInfo
                        {
                            FileReader = new SensorDataReader(_sensorHubManager.GetSensorDataBuffer(int.Parse(s.Id) - 1))
                        };
                        List<ChartViewModel> charts;
                        if (chart != null)
                        {
                            charts = new List<ChartViewModel> { chart };
                        }
                        else
                        {
                            // For a full export, every document that plots this sensor adds
                            // columns.
                            charts = _documents.Where(doc => doc.SensorItems.Any(sen => sen.SensorId == s.Id)).ToList();
                        }
                        foreach (var chartI in charts)
                        {
                            var xyItem = chartI.SensorItems.FirstOrDefault(si => si.SensorId == s.Id);
                            if (xyItem == null) continue; // the single exported chart may not show this sensor
                            var chartSeries = xyItem.ChartItem.ChartSeries;
                            // Adds one column per chart. Visibility and X range come from the
                            // chart's series, and DataColumn is the index of the descriptor whose
                            // name equals the chart title, or -1 if none does.
                            rp.ColsSensor.Add(CreateColInfo(null, chartI, chartSeries.DataSeries.SeriesName, xyItem.ChartItem.ChartSeries.RenderSeries.IsVisible, xyItem.ChartItem.ChartSeries.DataSeries.XRange.AsDoubleRange(),
                                s.DataDescriptors.FindIndex(dd => dd.Name == chartI.Title))); // a chart's title is its data type's name
                        }

                        // Sensors that appear in no chart are left out of the export.
                        if (rp.ColsSensor.Count > 0)
                            plotsToExport.Add(rp);
                    }
                }

                ExportViewModel evm = new ExportViewModel();
                if (ftype.Equals("Excel"))
                {
                    // isExportAll is false only when the command parameter was "Visible".
                    rslt = await evm.ExportToExcel(outputPath, "Data Export", plotsToExport.ToArray(), isExportAll);
                }
                else if (ftype.Equals("CSV"))
                {
                    rslt = await evm.ExportToCsv(outputPath, "Data Export", plotsToExport.ToArray(), isExportAll);
                }
                
            }
            catch (Exception ex)
            {
                rslt = -2;
                Logger.err($@"Failed to export sensor data to file. Issue: '{ex.Message}'. FilePath={outputPath}.");
            }
            finally
            {
                _isSensorDataExporting = false;
            }

            try
            {
                switch (rslt)
                {
                    case (int)ExportToFileStates.Completed:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Complete Export of Sensor Data to File.";
                        MessageBox.Show("Export successfull!", "Export To File", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case (int)ExportToFileStates.NoDataToExport:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Cannot Export of Sensor Data to File";
                        MessageBox.Show("File with historical sensor data does not exist!", "Export To File", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        break;
                    case (int)ExportToFileStates.SaveFileError:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Cannot Export of Sensor Data to File";
                        MessageBox.Show($"Cannot write to file: '{outputPath}'. Please check write file permissions.", "Export To File", MessageBoxButton.OK, MessageBoxImage.Question);
                        break;
                    // Reached after any exception while collecting or writing, which is reported
                    // to the user as missing data.
                    case -2:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "No data to export.";
                        MessageBox.Show("No data to export. Please note that the export function doesn't export calculated data.", "Export To File", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    default:
                        StatusBarViewModel.GetInstance.StatusBarMessage = "Export Export of Sensor Data to File.";
                        MessageBox.Show("Failed to export!");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.err($@"Failed end of exporting to file. Issue: {ex.Message}.");
            }
        }

        /// <summary>
        /// The parameter "Visible" exports only visible data; any other value, null included,
        /// exports all of it.
        /// </summary>
        public ICommand ExportToExcelClicked
        {
            get
            {
                return new DelegateCommand<string>((string mode) =>
                {
                    isExportAll = mode == "Visible" ? false : true;
                    ExportData("Excel");
                });
            }
        }

        public ICommand ExportToCsvClicked
        {
            get
            {
                return new DelegateCommand<string>((string mode) =>
                {
                    isExportAll = mode == "Visible" ? false : true;
                    ExportData("CSV");
                });
            }
        }

        /// <summary>
        /// Passes an empty type string, so the user is asked for Excel or CSV each time, and only
        /// this chart's columns are exported.
        /// </summary>
        public void ExportSingleChartData(ChartViewModel chart)
        {
            ExportData("", chart);
        }

        /// <summary>
        /// Returns whether the main window may close, asking the user first; a running export
        /// changes the question. After a yes, _isClosingApp lets later calls pass without asking,
        /// so a window close after ExitClicked does not ask twice.
        /// </summary>
        public bool CanCloseMainWnd()
        {
            if (_isClosingApp)
            {
                return true;
            }
            else if (_isSensorDataExporting)
            {
                // Ask whether to abort export and close application
                if (MessageBoxResult.Yes !=
                    MessageBox.Show("Would you like to abort the started process of exporting sensor data to file and close application.", "Closing application", MessageBoxButton.YesNo, MessageBoxImage.Question))
                    return false;
            }
            else
            {
                // Ask whether to really close the application
                if (MessageBoxResult.Yes !=
                    MessageBox.Show("Do you want to exit the application?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question))
                    return false;
            }
            _isClosingApp = true;
            return true;
        }

        public ICommand ExitClicked
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    try
                    {
                        if (CanCloseMainWnd())
                        {
                            // Subscribers react to the closing, among them this class's
                            // AppClosingEvent handler, which closes the styling window.
                            EventAggregator.EventAggregator.Instance.PublishEvent(new AppClosingEvent());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.err($"Failed to public Close event. Isseu: '{ex.Message}'.");
                    }
                });
            }
        }

        public ICommand HelpMenuItemClicked
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    string docFile = null;
                    try
                    {
                        // The PDF is looked for in the folder of the running assembly; if opening
                        // it fails, the error is only logged.
                        docFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        docFile += @"\SES2G_User_Guide.pdf";
                        Process.Start(docFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.err($"Failed to open a user guide. Issue: '{ex.Message}'. Path: '{docFile}'.");
                    }
                });
            }
        }

        public ICommand AboutMenuItemClicked
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // The firmware text is added only when both the manager and its hub exist;
                    // otherwise it stays empty.
                    string strHwVersion = "";

                    if (_sensorHubManager != null)
                    {
                        if (_sensorHubManager.SensorHub != null)
                        {
                            strHwVersion += "Firmware Version : " + _sensorHubManager.SensorHub.Fw;
                        }
                        else
                        {
                            strHwVersion = "";
                        }
                    }
                    else
                    {
                        strHwVersion = "";
                    }

                    // Get executing assembly
                    string swVersion = "";
                    // The ProductVersion of the executing assembly's file supplies the software
                    // version.
                    string swLocation = Assembly.GetExecutingAssembly().Location;
                    if (swLocation != null)
                    {
                        swVersion = FileVersionInfo.GetVersionInfo(swLocation).ProductVersion + swVersion;
                    }

                    string sDebug = "";

                    MessageBox.Show("Software Version : " + swVersion + "General Release" + sDebug + Environment.NewLine +
                                   strHwVersion + Environment.NewLine + "© " + DateTime.Now.ToString("yyyy") + " Pelrebex Technologies AG. All Rights Reserved." + Environment.NewLine + "Release Date : 26.07.2018", "About", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
        }

        public ICommand CopyRightNoticeMenuItemClicked
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    try
                    {
                        var strCopyright = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        strCopyright += @"\Copyright and Permission.pdf";
                        Logger.debg(strCopyright);
                        Process.Start(strCopyright);
                    }
                    catch (Exception ex)
                    {
                        Logger.err($"Failed to open copy right. Issue: '{ex.Message}'.");
                        string errorMsg = "Error in opeing file" + Environment.NewLine + ex.Message;
                        MessageBox.Show(errorMsg);
                    }
                });

            }
        }

        public ICommand LicenseAggrementMenuItemClicked
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    string strEula = null;
                    try
                    {
                        strEula = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        strEula += @"\Evaluation Software License Agreement.pdf";
                        Logger.debg(strEula);
                        Process.Start(strEula);
                    }
                    catch (Exception ex)
                    {
                        Logger.err($"Failed to show license agreement. Issue: '{ex.Message}'. FilePath: '{strEula}'.");
                        string errorMsg = "Error in opeing file" + Environment.NewLine + ex.Message;
                        MessageBox.Show(errorMsg);
                    }
                });
            }
        }

        private SettingsViewModel CommonSettingsVm
        {
            get
            {
                // Created once, but pointed at the current hub manager and refreshed on every
                // read, so each window opened shows current values.
                if (_commonSettingsVm == null)
                    _commonSettingsVm = new SettingsViewModel();
                if (SensorHubManager != null)
                {
                    _commonSettingsVm.SensorHubManager = SensorHubManager;
                }
                _commonSettingsVm.Refresh();
                return _commonSettingsVm;
            }
        }

        public ICommand ShowCommonSettingsCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // The command is disabled while a CommonSettingsWindow is already open.
                    new CommonSettingsWindow { DataContext = CommonSettingsVm }.Show();
                }, () => !IsWindowOpen<CommonSettingsWindow>());
            }
        }

        private AudioSettingsViewModel AudioSettingsVm
        {
            get
            {                
                // Created on first use with the manager of that moment, and set back to null on
                // disconnect.
                return _audioSettingsVm ?? (_audioSettingsVm = new AudioSettingsViewModel(SensorHubManager));
            }
        }

        public ICommand ShowAudioSettingsCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // The window reference is kept so the hub handlers can close it; after showing
                    // it, the mixer values are requested from the hub.
                    _audioSettingsWindow = new AudioSettingsWindow {DataContext = AudioSettingsVm};
                    _audioSettingsWindow.Show();
                    SensorEvaluation.Communications.ApplicationLayer.Audio.AudioManagerExtension.GetMixerValues(SensorHubManager);

                }, () => IsAudioBoardConnected() && !IsWindowOpen<AudioSettingsWindow>());
            }
        }

        public ICommand ChartStylingCmd
        {
            get
            {
                return new DelegateCommand(ShowChartStyling, IsChartActive);
            }
        }

        private bool IsChartActive()
        {
            return _activeChart != null;
        }

        private void ShowChartStyling()
        {
            // One styling window at a time: the view model's IsShown flag tracks it, and
            // SetCloseWnd lets CloseWnd shut it when the app closes.
            if (_chartStylingViewModel.IsShown)
            {
                return;
            }
            _chartStylingViewModel.IsShown = true;
            var styling = new ChartStylingWnd { DataContext = _chartStylingViewModel };
            _chartStylingViewModel.SetCloseWnd(styling.Close);
            styling.Show();
        }

        public ICommand SensorRegistersCmd
        {
            get
            {
                return new DelegateCommand(OnShowSensorRegisters, IsDeviceConnected);
            }
        }

        public ICommand FilterSettingsCmd
        {
            get
            {
                return new DelegateCommand(OnShowFilterSettings, IsDeviceConnected);
            }
        }

        public ICommand ImportFilterCmd
        {
            get
            {
                return new DelegateCommand(OnImportFilter, IsDeviceConnected);
            }
        }

        public ICommand SpectrumAnalyzerCmd
        {
            get
            {
                return new DelegateCommand(OnSpectrumAnalyzer, () => IsAudioBoardConnected() || IsPressureDataPresent());
            }
        }

        /// <summary>
        /// Connected means a manager exists, reports itself connected and has at least one port;
        /// the register, filter and import commands use this as CanExecute.
        /// </summary>
        private bool IsDeviceConnected()
        {
            return _sensorHubManager != null && _sensorHubManager.IsConnected && 0 < _sensorHubManager.SensorHub.SensorHubPorts.Count;
        }

        private bool IsAudioBoardConnected()
        {
            // Needs a sensor of type "Audio Board" on a connected hub.
            return IsDeviceConnected() && _sensorHubManager.SensorHub.GetAllSensors().FirstOrDefault(sen => sen.Type == "Audio Board") != null;
        }

        private bool IsPressureDataPresent()
        {
            // True when any sensor has a descriptor with Id "p"; together with the audio check,
            // this enables the spectrum analyzer.
            return IsDeviceConnected() && _sensorHubManager.SensorHub.GetAllSensors().FirstOrDefault(sen => sen.DataDescriptors.FirstOrDefault(dd => dd.Id == "p") != null) != null;
        }

        /// <summary>
        /// Imports a filter plugin DLL chosen by the user. The dialog starts in the last import
        /// folder, or else the first removable drive, or else its own default. On success, the new
        /// filter is selected and the filter pane is shown.
        /// </summary>
        private void OnImportFilter()
        {
            string drive = _pluginManager.FolderLastImportedPlugin;

            if (drive == null || !Directory.Exists(drive))
            {
                drive = null;
                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    if (DriveType.Removable == driveInfo.DriveType)
                    {
                        drive = driveInfo.RootDirectory.ToString();
                        break;
                    }
                }
            }
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Import Sensor Filters",
                Filter = "Plugin (*.dll)|*.dll",
                CheckFileExists = true,
                CheckPathExists = true,
                ReadOnlyChecked = true,
                Multiselect = false,
                ShowReadOnly = true
            };

            if (drive != null)
            {
                openFileDialog.InitialDirectory = drive;
            }
            
            if (true == openFileDialog.ShowDialog())
            {
                // A null result means the import gave no filter, and nothing else changes.
                var filterItem = _pluginManager.ImportPlugin(openFileDialog.FileName);
                if (filterItem != null)
                {
                    _filterSettings.SelectedFilter = filterItem;
                    // Raised by hand so the pane's lists pick up the new plugin.
                    _filterSettings.OnPropertyChanged(nameof(_filterSettings.AvailableFilters));
                    _filterSettings.OnPropertyChanged(nameof(_filterSettings.SelectedFilter));
                    OnShowFilterSettings();
                }
            }
        }

        private void OnSpectrumAnalyzer()
        {
            // At most one spectrum chart: a request while one is docked does nothing.
            var chart = Documents.FirstOrDefault(d => d is FftChartViewModel);
            if (null != chart)
                return;

            var dd = new DataDescriptor("fft", "Spectrum", "fft", "Amplitude");
            var vm = new FftChartViewModel(dd, SensorHubManager);
            Documents.Add(vm);
        }

        private void OnShowSensorRegisters()
        {
            _sensorRegistersDispatcher.ToggleToShow();
        }

        /// <summary>
        /// Shows the filter pane only if the plugin manager passes its check and has at least one
        /// filter; otherwise a message box and a log entry say why.
        /// </summary>
        private void OnShowFilterSettings()
        {
            if (false == _pluginManager.Check())
            {
                var message = "Failed to show Filter Settings. See log output for more info.";
                MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.err(message);
                return;
            }
            if (false == _pluginManager.HasFilters)
            {
                var message = "There isn't available Filters.\nFolder path: '" + PluginManager.FilterFolder + "'.";
                Logger.info(message);
                MessageBox.Show(message, "Exclamation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            _filterSettings.RefreshConnectedSensors();
            _filterSettingsDispatcher.ToggleToShow();
        }

        public FilterSettingsViewModel FilterSettings
        {
            get { return _filterSettings; }
        }

        /// <summary>
        /// Preselects the port, sensor and filter type from the event, then goes through the same
        /// checks as the menu command.
        /// </summary>
        public void OnEventHandler(ShowFilterSettingsWnd e)
        {
            _filterSettings.SelectSensor(e.PortNumber, e.SensorId, e.FilterType);
            OnShowFilterSettings();
        }

        /// <summary>
        /// Lazy list of distinct descriptors across all sensors, refilled when empty; on a
        /// duplicate Id the first sensor's descriptor is kept. E.g. sensors with descriptors [a, t]
        /// and [t, p] give [a, t, p] with the first t.
        /// </summary>
        private List<DataDescriptor> DataDescriptors
        {
            get {
                if (_dataDescriptors.Count == 0)
                {
                    Sensors.ForEach(sen => sen.DataDescriptors.ForEach(dd =>
                    {
                        if (_dataDescriptors.FirstOrDefault(rhd => rhd.Id == dd.Id) == null)
                        {
                            _dataDescriptors.Add(dd);
                        }
                    }));
                }
                return _dataDescriptors;
            }
        }
        private readonly List<DataDescriptor> _dataDescriptors = new List<DataDescriptor>();

        /// <summary>
        /// Lazy flat list of the sensors of all hub ports, refilled when empty from the current
        /// SensorHubManager.
        /// </summary>
        private List<Sensor> Sensors
        {
            get
            {
                if (_sensors?.Count == 0)
                {
                    _sensorHubManager.SensorHub.SensorHubPorts.ForEach(shp => _sensors.AddRange(shp.Sensors));
                }
                return _sensors;
            }
        }
        private readonly List<Sensor> _sensors = new List<Sensor>();

        /// <summary>
        /// Closes the chart-styling window when the app closes.
        /// </summary>
        public void OnEventHandler(AppClosingEvent e)
        {
            _chartStylingViewModel.CloseWnd();
        }

        /// <summary>
        /// Second half of an export with a hub connected: once the hub reports all sensors disabled
        /// and the user confirms, the stored name, type and chart are written.
        /// </summary>
        public void OnEventHandler(HubDisabledExportChartEvent e)
        {
            if (MessageBoxResult.OK == MessageBox.Show(
                "All sensors have been disabled. Start export operation?",
                "Confirm export operation", MessageBoxButton.OKCancel))
            {
                ExportChartToFile(_exportFileName, _exportFileType, _exportFileChart);
            }
        }

        /// <summary>
        /// Adds a chart for the descriptor unless one with the same title is already docked; Id "s"
        /// gives an audio chart.
        /// </summary>
        public void OnEventHandler(AddNewGlobalChartInDock e)
        {
            var chartViewModel = Documents.FirstOrDefault(d => d.Title == e.DataDescriptor.Name);

            if (chartViewModel != null)
            {
                return;
            }

            Documents.Add(e.DataDescriptor.Id == "s" ?
                    new AudioChartViewModel(this, e.DataDescriptor, _sensorHubManager) :
                    new ChartViewModel(this, e.DataDescriptor, _sensorHubManager, _sensorFilterManager));
        }

        /// <summary>
        /// Looks up the last value stored by the SensorSetMode handler; returns null when that
        /// sensor or mode was never reported or a later hub-info event emptied the store.
        /// </summary>
        public ModeValue getModeValue(string sensorId, string mode)
        {
            Dictionary<string, string> dict;
            string value;

            if (_sensorsSettings.TryGetValue(sensorId, out dict))
            {
                if (dict.TryGetValue(mode, out value))
                {
                    return new ModeValue { SensorId = sensorId, Command = mode, Value = value };
                }
            }
            return null;
        }

        // check if window was instantiated
        private static bool IsWindowOpen<T>(string name = "") where T : Window
        {
            // With no name, any open window of type T counts; otherwise only a window whose Name
            // matches exactly.
            return string.IsNullOrEmpty(name) ? Application.Current.Windows.OfType<T>().Any() : Application.Current.Windows.OfType<T>().Any(w => w.Name.Equals(name));
        }
    }
}
