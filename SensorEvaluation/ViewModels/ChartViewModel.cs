/*
 * Drives one time-based chart for a single data descriptor. The public constructor collects every
 * sensor that reports that descriptor, builds one line per sensor plus one line per configured
 * filter, and hooks the hub's sample event. Each incoming sample is routed by sensor id through
 * Id2SensorItem to its SensorItem, appended as an absolute or relative value, passed through that
 * sensor's filters, and summarised in the series name with rate, min and max. RefreshChartSeries
 * rebuilds the bound ChartSeries collection from Id2SensorItem whenever filters are added, and
 * RefreshChartStyling then dashes the filter lines. Event-aggregator handlers add and remove
 * filter lines and keep the coex toggle in step with the hub, while the bound properties and
 * commands switch relative mode, precision, time labels, thickness and auto-range, and pause,
 * clear, export, zoom and annotate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EventAggregator;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SensorEvaluation.Common;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Filters;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Themes;
using SensorEvaluation.Views;
using SciChart.Data.Model;

namespace SensorEvaluation.ViewModels
{
    public class ChartViewModel : ViewModelBase, ISubscriber<AddedSensorFilterEvent>, ISubscriber<RemovedSensorFilterEvent>, ISubscriber<CoexModeAvailability>, ISubscriber<SensorSetMode>
    {
        /// <summary>
        /// Running minimum and maximum of one sensor's values. Update only ever widens the range,
        /// so after Reset both ends sit at 0 and 0 stays inside the range: for example, Reset
        /// followed by samples 5 and 7 gives Min 0 and Max 7.
        /// </summary>
        public class MinMax
        {
            public double Min { get; set; }
            public double Max { get; set; }

            public void Update(double v)
            {
                if (Min > v)
                    Min = v;
                if (Max < v)
                    Max = v;
            }

            public void Reset()
            {
                Min = 0;
                Max = 0;
            }
        }

        /// <summary>
        /// Pairs a data series with the view model that draws it, plus the baseline subtracted in
        /// relative mode. LastReceivedValue is a field rather than a property so that
        /// SensorDataReceived can pass it by ref to the filter's Apply.
        /// </summary>
        public class ChartItem
        {
            public double LastReceivedValue;

            public double LastRelativeValue
            {
                get;
                set;
            }

            public XyDataSeries<double, double> DataSeries
            {
                get;
                set;
            }

            public ChartSeriesViewModel ChartSeries
            {
                get;
                set;
            }
        }

        /// <summary>
        /// One filter line belonging to a sensor: the adaptor that transforms each sample, the type
        /// used to find the line again on removal, and the line it draws into. SkipValues counts
        /// down from SKIPP_CNT_OF_RECEIVED_VALUES; while it is above zero the filter still sees
        /// samples but nothing is plotted.
        /// </summary>
        public class FilterItem
        {
            public FilterItem()
            {
                SkipValues = SKIPP_CNT_OF_RECEIVED_VALUES;
            }

            public int SkipValues
            {
                get;
                set;
            }
            public PluginFilterAdaptor Filter
            {
                get;
                set;
            }
            public Type FilterType
            {
                get;
                set;
            }
            public ChartItem ChartItem
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Per-sensor state for this chart, keyed by sensor id in Id2SensorItem. It holds the raw
        /// line, its filter lines, and the raw timestamp of the last sample (0 until one arrives),
        /// which is used for the rate shown in the legend. It also holds the min/max shown next to
        /// the rate, which stays null until the first sample.
        /// </summary>
        public class SensorItem
        {
            public SensorItem()
            {
                FilterItems = new List<FilterItem>();
            }

            /// <summary>
            /// The sensor id parsed as an integer, minus one; an id that does not parse yields -1.
            /// </summary>
            public int SensorInx
            {
                get;
                set;
            }

            public long TimeStamp
            {
                get;
                set;
            }

            public MinMax LastRelativeMinMax
            {
                get;
                set;
            }

            public ChartItem ChartItem
            {
                get;
                set;
            }
            public string SensorId
            {
                get;
                set;
            }
            public List<FilterItem> FilterItems
            {
                get;
            }
        }

        /// <summary>
        /// Prints the x value unchanged in the current culture's default number format, e.g. 1234.5
        /// becomes "1234.5".
        /// </summary>
        public class MillisecondsLabelProvider : SciChart.Charting.Visuals.Axes.LabelProviders.NumericLabelProvider
        {
            public override string FormatLabel(IComparable dataValue)
            {
                return ((double)dataValue).ToString();
            }
        }

        /// <summary>
        /// Chooses the unit of the x labels from the width of the visible range, treating x values
        /// as milliseconds, and rewrites the axis title to match each time a label is formatted.
        /// </summary>
        public class DynamicTimeLabelProvider : SciChart.Charting.Visuals.Axes.LabelProviders.NumericLabelProvider
        {
            public override string FormatLabel(IComparable dataValue)
            {
                // Negative x values get no label, and 0 is always "0" whatever unit is in use.
                if ((double)dataValue < 0)
                {
                    return "";
                }

                if ((double)dataValue == 0)
                {
                    return "0";
                }

                String formatOut = "";
                TimeSpan val = TimeSpan.FromMilliseconds((double)dataValue);

                // Under one second of visible range, labels are plain milliseconds: 250 gives
                // "250".
                if ((double)ParentAxis.VisibleRange.Diff < 1000) 
                {
                    ParentAxis.AxisTitle = "Time (ms)";
                    formatOut = val.TotalMilliseconds.ToString();
                } 
                else
                if ((double)ParentAxis.VisibleRange.Diff < 10000)
                {
                    // Between one and ten seconds of range, the label is seconds with three
                    // decimals: 1234 ms gives "1.234".
                    ParentAxis.AxisTitle = "Time (sec , ms)";
                    formatOut = val.TotalSeconds.ToString("F3");
                }
                else if ((double)ParentAxis.VisibleRange.Diff < 60000) // Range span is less than 60 seconds
                {
                    // From ten to sixty seconds of range, plain seconds are used: 12500 ms gives
                    // "12.5".
                    ParentAxis.AxisTitle = "Time (sec)";
                    formatOut = val.TotalSeconds.ToString();
                }
                else if ((double)ParentAxis.VisibleRange.Diff < 3.6e+6) // Range span is less than 1 hour
                {
                    // Below one hour of range, labels read minutes:seconds, with hours and days
                    // prefixed only for values that reach them. So 125000 ms gives "2:05", and
                    // 3725000 ms gives "1:02:05" because the minutes are then padded to two
                    // digits.
                    String axisTitle = "Time (";
                    // 8.64e+7 ms is one day; val.Days is then written before the time part.
                    if (((double) dataValue) >= 8.64e+7)
                    {
                        axisTitle += "days, ";
                        formatOut += val.Days + ", ";
                    }
                    String mmarker = "0";
                    if (((double)dataValue) >= 3.6e+6)
                    {
                        axisTitle += "hrs : ";
                        formatOut += val.Hours + ":";
                        mmarker = "00";
                    }

                    ParentAxis.AxisTitle = axisTitle + "min : sec)";
                    formatOut += val.Minutes.ToString(mmarker) + ":" + val.Seconds.ToString("00");
                }
                else
                {
                    // Ranges of an hour or more show hours:minutes, with days prefixed once
                    // reached; 5400000 ms gives "1:30", and seconds are dropped.
                    String axisTitle = "Time(";
                    if (((double)dataValue) >= 8.64e+7)
                    {
                        axisTitle += "days, ";
                        formatOut += val.Days + ", ";
                    }
                    ParentAxis.AxisTitle = axisTitle + "hrs : min)";
                    formatOut += val.Hours + ":" + val.Minutes.ToString("00");
                }
                return formatOut;
            }

            /// <summary>
            /// Cursor readouts show the x value rounded to a whole number by Convert.ToInt64, e.g.
            /// 1234.6 gives "1235".
            /// </summary>
            public override string FormatCursorLabel(IComparable dataValue)
            {
                return Convert.ToInt64(dataValue).ToString();
            }

        }

        /// <summary>
        /// Formats both axis labels and cursor values with one fixed numeric format string; a null
        /// format falls back to default double formatting.
        /// </summary>
        protected class DoubleLabelProvider : SciChart.Charting.Visuals.Axes.LabelProviders.NumericLabelProvider
        {
            private readonly string _format;

            public DoubleLabelProvider(string format = null)
            {
                _format = format;
            }

            public override string FormatLabel(IComparable dataValue)
            {
                return Convert.ToDouble(dataValue).ToString(_format);
            }

            public override string FormatCursorLabel(IComparable dataValue)
            {
                return Convert.ToDouble(dataValue).ToString(_format);
            }
        }

        /// <summary>
        /// Source of sensor descriptions and of the SensorDataReceived event; the IsRelative setter
        /// does nothing while this is null.
        /// </summary>
        protected readonly ISensorHubManager SensorHubManager;
        /// <summary>
        /// Every sensor shown on this chart, keyed by its string id. The public constructor fills
        /// it; AddFilter and the removal handler change only the filter lists inside it.
        /// </summary>
        protected readonly Dictionary<string, SensorItem> Id2SensorItem = new Dictionary<string, SensorItem>();
        /// <summary>
        /// Collection bound to the chart surface; RefreshChartSeries rebuilds it as each sensor
        /// line followed by that sensor's filter lines.
        /// </summary>
        protected readonly ObservableCollection<IChartSeriesViewModel> _chartSeries;
        protected bool _isMaxPrecision;
        /// <summary>
        /// While set, SensorDataReceived drops incoming samples outright, so nothing received
        /// during a pause is plotted later.
        /// </summary>
        protected bool IsPaused;
        /// <summary>
        /// Sensors that report this chart's data descriptor. It stays null when only the protected
        /// constructor runs, which the filter-added handler checks for.
        /// </summary>
        private readonly List<Sensor> _sensors;
        private readonly DataDescriptor _dataDescriptor;
        private string _title;
        private bool _isRelative;
        private UserControl _controlContent;
        private IAxis _xAxis;
        private IAxis _yAxis;
        private MainViewModel _parent;
        protected bool _isTimeInMs;
        private bool _isCoexModeOn;
        private bool _isCoexModeVisible;
        private int _selectedStrokeThickness = 1;
        private AnnotationCollection _chartAnnotations;
        private String _chartTheme = "BrightSpark";
        /// <summary>
        /// Raw sample timestamps are divided by this to get the x values that the time label
        /// providers treat as milliseconds; a raw 12345 plots at x 1234.
        /// </summary>
        private readonly double _xAxisDividor = 10;
        /// <summary>
        /// Number of leading samples each new filter line receives before it starts plotting.
        /// </summary>
        private const int SKIPP_CNT_OF_RECEIVED_VALUES = 20;

        /// <summary>
        /// Choices offered for SelectedStrokeThickness.
        /// </summary>
        public IEnumerable<int> StrokeThicknesses => new int[5] { 1, 2, 3, 4, 5 };

        /// <summary>
        /// Theme names offered for ChartTheme, taken from SciChart's ThemeManager.
        /// </summary>
        public IEnumerable<string> AllThemes => SciChart.Charting.ThemeManager.AllThemes;

        #region Data Bindings

        /// <summary>
        /// In relative mode each sample is plotted minus a baseline, taken from the last value
        /// received when the mode was switched on. Switching the mode off sets every baseline back
        /// to 0.
        /// </summary>
        public bool IsRelative
        {
            get
            {
                return _isRelative;
            }
            set
            {
                // Nothing happens unless the hub manager exists and the value actually changes, so
                // setting the current value again neither clears the chart nor resets the filters.
                if (null != SensorHubManager && _isRelative != value)
                {
                    if (value)
                    {
                        // For each sensor with an entry, the raw line's baseline becomes its last
                        // received value: after a last value of 10.2, the next sample of 10.5
                        // plots as 0.3. Clear then empties every line and also removes the click
                        // annotations.
                        foreach (var item in _sensors)
                        {
                            SensorItem si;
                            if (Id2SensorItem.TryGetValue(item.Id, out si))
                            {
                                if (null != si?.FilterItems)
                                {
                                    // update the chartItem relative label

                                    si.ChartItem.LastRelativeValue = si.ChartItem.LastReceivedValue;
                                    // Reset puts min and max back to 0, so the legend's range
                                    // restarts from the new baseline rather than keeping values
                                    // measured against the old one.
                                    si.LastRelativeMinMax?.Reset();

                                    // update the filterItems chartItem
                                    foreach (var f in si.FilterItems)
                                    {
                                        f.ChartItem.LastRelativeValue = f.ChartItem.LastReceivedValue;
                                        // Each filter line takes the same kind of baseline from
                                        // its own last value, and its filter adaptor is reset.
                                        f.Filter.Reset();
                                    }
                                }
                            }

                            // clear the data series
                            Clear();
                        }
                    }
                    else
                    {
                        // Turning relative mode off zeroes every baseline, so samples plot as
                        // received again.
                        foreach (var item in _sensors)
                        {
                            SensorItem si;
                            if (Id2SensorItem.TryGetValue(item.Id, out si))
                            {
                                if (null != si?.ChartItem)
                                {
                                    // update the chartItem relative label
                                    si.ChartItem.LastRelativeValue = 0;
                                    si.LastRelativeMinMax?.Reset();

                                    // update the filterItems chartItem
                                    foreach (var f in si.FilterItems)
                                    {
                                        f.ChartItem.LastRelativeValue = 0;
                                        f.Filter.Reset();
                                    }
                                }
                            }

                            // clear the data series
                            Clear();
                        }
                    }

                    _isRelative = value;
                    OnPropertyChanged("IsRelative");
                }

            }

            
        }

        /// <summary>
        /// Switches the y-axis labels between 17 and 3 decimal places by installing a new
        /// DoubleLabelProvider; YAxis must already exist, as the constructor ensures.
        /// </summary>
        public virtual bool IsMaxPrecision
        {
            get
            {
                return _isMaxPrecision;
            }
            set
            {
                _isMaxPrecision = value;
                YAxis.LabelProvider = (_isMaxPrecision)
                    ? new DoubleLabelProvider("0.00000000000000000")
                    : new DoubleLabelProvider("0.000");
                OnPropertyChanged("IsMaxPrecision");
            }
        }

        public bool IsSeriesValueVisible { get; set; }

        /// <summary>
        /// Sensor items in numeric order of their ids: keys "1", "10", "2" come out as 1, 2, 10.
        /// Every key must parse as an int, or int.Parse throws FormatException. RefreshChartSeries
        /// uses this order for the lines.
        /// </summary>
        public SensorItem[] SensorItems
        {
            get
            {
                
                return (from x in new SortedDictionary<string, SensorItem>(Id2SensorItem)
                        orderby int.Parse(x.Key)
                        select x).ToDictionary(x => x.Key, x => x.Value                       
                        ).Values.ToArray();                       
            }
        }

        /// <summary>
        /// Reads and writes the y axis's AutoRange directly, with no change notification here.
        /// </summary>
        private AutoRange YAxisAutoRange
        {
            get { return YAxis.AutoRange; }
            set { YAxis.AutoRange = value; }
        }

        /// <summary>
        /// Checkbox binding that is true only for AutoRange.Always, so any other mode, such as
        /// Once, reads as false. Setting it picks Always or Never and notifies both property names.
        /// </summary>
        public bool YAxisAutoRangeBinding
        {
            get
            {
                if (YAxisAutoRange == AutoRange.Always)
                    return true;
                return false;
            }
            set
            {
                YAxisAutoRange = value ? AutoRange.Always : AutoRange.Never;
                OnPropertyChanged("YAxisAutoRange");
                OnPropertyChanged("YAxisAutoRangeBinding");
            }
        }

        public string ChartTheme
        {
            get
            {
                return _chartTheme;
            }
            set
            {
                _chartTheme = value;
                OnPropertyChanged("ChartTheme");
            }
        }

        /// <summary>
        /// Applies a new thickness to every current line. RefreshChartSeries also uses the stored
        /// value for the lines it recreates, so the choice survives rebuilds.
        /// </summary>
        public int SelectedStrokeThickness
        {
            get { return _selectedStrokeThickness; }
            set
            {
                if (_selectedStrokeThickness == value)
                    return;
                _selectedStrokeThickness = value;
                foreach (IChartSeriesViewModel cs in _chartSeries)
                {
                    cs.RenderSeries.StrokeThickness = value;
                }
                OnPropertyChanged("SelectedStrokeThickness");
            }
        }

        public virtual ObservableCollection<IChartSeriesViewModel> ChartSeries
        {
            get
            {
                return _chartSeries;
            }
        }

        public string Title
        {
            get { return _title; }
            private set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool CanClose { get; set; }

        public IAxis XAxis
        {
            get
            {
                return _xAxis;
            }
            set
            {
                _xAxis = value;
                OnPropertyChanged("XAxis");
            }
        }

        public IAxis YAxis
        {
            get
            {
                return _yAxis;
            }
            set
            {
                _yAxis = value;
                OnPropertyChanged("YAxis");
            }
        }

        public UserControl ControlContent
        {
            get { return _controlContent; }
            set
            {
                _controlContent = value;
                OnPropertyChanged("ControlContent");
            }
        }

        /// <summary>
        /// Each command getter returns a new DelegateCommand on every read; StartCommand clears the
        /// pause flag.
        /// </summary>
        public ICommand StartCommand
        {
            get
            {
                return new DelegateCommand(StartClicked);
            }
        }

        public ICommand PauseCommand
        {
            get
            {
                return new DelegateCommand(PauseClicked);
            }
        }

        /// <summary>
        /// Clear empties all lines and removes click annotations without touching baselines or
        /// filter state.
        /// </summary>
        public ICommand ClearCommand
        {
            get
            {
                return new DelegateCommand(Clear);
            }
        }

        /// <summary>
        /// Export hands this chart to the parent view model; _parent is set only by the public
        /// constructor.
        /// </summary>
        public ICommand ExportCommand
        {
            get
            {
                return new DelegateCommand(Export);
            }
        }

        private void StartClicked()
        {
            IsPaused = false;
        }

        private void PauseClicked()
        {
            IsPaused = true;
        }


        /// <summary>
        /// Adds a line for the new filter. It then gives the last filter item of every sensor that
        /// has filters the sensor's current baseline, so a filter added in relative mode measures
        /// from the same reference as its sensor line.
        /// </summary>
        public void OnEventHandler(AddedSensorFilterEvent e)
        {
            if (null == _sensors) return; // audio and spectrum charts (protected constructor) hold no sensor filters
            AddFilter(e.SensorId, e.PluginFilterAdaptors);

            // update the RelativeValue of the chartItems to the last receivedValues
            foreach (var item in _sensors)
            {
                SensorItem si;
                if (Id2SensorItem.TryGetValue(item.Id, out si))
                {
                    if (null != si?.FilterItems && 0 < si.FilterItems.Count)
                    {
                        si.FilterItems.Last().ChartItem.LastRelativeValue = si.ChartItem.LastRelativeValue;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first filter item of the sensor whose type matches the event, together with
        /// its line; only one item goes per event even if several share the type. An unknown sensor
        /// or filter type only logs a warning.
        /// </summary>
        public void OnEventHandler(RemovedSensorFilterEvent e)
        {
            SensorItem si;
            Id2SensorItem.TryGetValue(e.SensorId, out si);
            // si stays null when the sensor id is unknown, and the null-conditional then yields a
            // null f.
            FilterItem f = si?.FilterItems.FirstOrDefault(x => x.FilterType == e.FilterType);
            if (null == f)
            {
                Logger.warn($"Cannot find an expected filter. SensorId = {e.SensorId}, FilterType = {e.FilterType}");
                return;
            }

            _chartSeries.Remove(f.ChartItem.ChartSeries);
            si.FilterItems.Remove(f);
        }

        /// <summary>
        /// Empties every line's data and removes the annotation kinds AddAnnotation creates.
        /// Matching is on the exact type, so subclasses of these annotation types stay.
        /// </summary>
        public void Clear()
        {
            foreach (var chartSeriesItem in _chartSeries)
            {
                chartSeriesItem.DataSeries.Clear();
            }

            // Removals are gathered first because removing from ChartAnnotations while enumerating
            // it would invalidate the enumerator.
            List<IAnnotation> removals = new List<IAnnotation>();
            foreach (IAnnotation annotation in ChartAnnotations)
            {
                if (annotation.GetType() == typeof(VerticalLineAnnotation)
                    || annotation.GetType() == typeof(CustomAnnotation))
                {
                    removals.Add(annotation);
                }
            }
            foreach (IAnnotation removal in removals)
            {
                ChartAnnotations.Remove(removal);
            }

        }

        /// <summary>
        /// Pause and UnPause set the same flag as the Pause and Start commands, for callers outside
        /// the bindings.
        /// </summary>
        public void Pause()
        {
            IsPaused = true;
        }

        public void UnPause()
        {
            IsPaused = false;
        }

        protected void Export()
        {
            _parent.ExportSingleChartData(this);
        }

        /// <summary>
        /// Handler for every sample from the hub. Samples of other data descriptors, and of sensors
        /// not on this chart, are ignored. Any exception while plotting is logged instead of
        /// escaping to the code that raised the event.
        /// </summary>
        private void SensorDataReceived(Object sender, ISensorData<double> data)
        {
            if (IsPaused)
                return;

            if (data.GetDataId() == _dataDescriptor.Id)
            {
                try
                {
                    SensorItem si;
                    Id2SensorItem.TryGetValue(data.GetId(), out si);
                    if (null != si)
                    {
                        // Divides, then truncates through the ulong cast: a raw timestamp of 12345
                        // gives x 1234.
                        var timestamp = (ulong)(data.GetTimeStamp() / _xAxisDividor);
                        var receivedValue = data.GetData();

                        // The raw value is kept even in relative mode, so that toggling IsRelative
                        // can take it as the next baseline.
                        si.ChartItem.LastReceivedValue = receivedValue;

                        // In the relative branch, the sensor line plots value minus baseline,
                        // min/max follow the plotted values, and each filter works on the value
                        // minus its own baseline.
                        if (IsRelative)
                        {
                            var relativeValue = receivedValue - si.ChartItem.LastRelativeValue;
                            si.ChartItem.DataSeries.Append(timestamp, relativeValue);

                            // Update the min & max of the relative data
                            if (null == si.LastRelativeMinMax)
                            {
                                // The first relative sample seeds both ends, so the range starts
                                // from real data rather than from 0.
                                si.LastRelativeMinMax = new MinMax() {Min = relativeValue, Max = relativeValue};
                            }
                            else
                            {
                                si.LastRelativeMinMax.Update(relativeValue);
                            }

                            // Now process the filters if any
                            foreach (var fItem in si.FilterItems)
                            {
                                // During the skip window the filter still receives every sample;
                                // only plotting is held back. With a count of 20, the 21st sample
                                // is the first one drawn.
                                var skip = fItem.SkipValues > 0;
                                if (skip)
                                {

                                    // Once we receive SKIPP_CNT_OF_RECEIVED_VALUES
                                    // we inforce a chart formatting to avoid the flat
                                    // initial value
                                    if (SKIPP_CNT_OF_RECEIVED_VALUES == fItem.SkipValues)
                                    {
                                        // This fires only on a filter's first sample, while the
                                        // counter still holds its initial value. The styling pass
                                        // is posted to the UI dispatcher rather than run in this
                                        // call.
                                        Application.Current.Dispatcher.BeginInvoke(new SharedResources.VoidVoid(RefreshChartStyling));
                                    }

                                    fItem.SkipValues--;
                                }

                                // The filter receives the value minus its own baseline, by ref.
                                // Apply may change it in place, and whatever Apply leaves becomes
                                // the plotted point and the legend value when it returns true.
                                fItem.ChartItem.LastReceivedValue = receivedValue - fItem.ChartItem.LastRelativeValue;

                                if (fItem.Filter.Apply(ref fItem.ChartItem.LastReceivedValue, timestamp)
                                    && !skip)
                                {
                                    fItem.ChartItem.DataSeries.Append(timestamp, fItem.ChartItem.LastReceivedValue);
                                    // The legend shows the latest filtered value with one decimal,
                                    // e.g. "<filter name> Sensor 3: 12.3".
                                    fItem.ChartItem.DataSeries.SeriesName = fItem.Filter.FilterName + " Sensor " + data.GetId() +
                                                                            ": " + string.Format("{0:0.0}", fItem.ChartItem.LastReceivedValue);
                                }
                            }
                        }
                        else
                        {
                            // In the absolute branch, min/max come from the sensor's own limits
                            // for this data id, re-read on every sample, rather than from the
                            // data.
                            var sensor = SensorHubManager.SensorHub.GetSensor(data.GetId());

                            if (null == si.LastRelativeMinMax)
                            {
                                si.LastRelativeMinMax = new MinMax() {Min = sensor.GetMin(data.GetDataId()), Max = sensor.GetMax(data.GetDataId())};
                            }
                            else
                            {
                                si.LastRelativeMinMax.Min = sensor.GetMin(data.GetDataId());
                                si.LastRelativeMinMax.Max = sensor.GetMax(data.GetDataId());
                            }
                            // regular data
                            si.ChartItem.DataSeries.Append(timestamp, receivedValue);

                            // Each filter gets its own copy of the raw value, so one filter's
                            // in-place change never reaches the next; LastReceivedValue is updated
                            // only for plotted points.
                            for (var i = 0; i < si.FilterItems.Count; i++)
                            {
                                // Make sure we aren't skipping the filter values
                                var fItem = si.FilterItems[i];

                                var skip = fItem.SkipValues > 0;
                                if (skip)
                                {
                                    // Once we receive SKIPP_CNT_OF_RECEIVED_VALUES
                                    // we inforce a chart formatting to avoid the flat
                                    // initial value
                                    if (SKIPP_CNT_OF_RECEIVED_VALUES == fItem.SkipValues)
                                    {
                                        Application.Current.Dispatcher.BeginInvoke(new SharedResources.VoidVoid(RefreshChartStyling));
                                    }

                                    fItem.SkipValues--;
                                }

                                var v = receivedValue;
                                if (fItem.Filter.Apply(ref v, timestamp)
                                    && !skip)
                                {
                                    fItem.ChartItem.DataSeries.Append(timestamp, v);

                                    // Here the legend value uses
                                    // RoundToSignificantDigitsAfterComma with 3 digits, instead of
                                    // the one-decimal format used in relative mode.
                                    fItem.ChartItem.DataSeries.SeriesName = fItem.Filter.FilterName + " Sensor " + data.GetId() +
                                                                            ": " + RoundToSignificantDigitsAfterComma(v, 3);
                                    
                                    fItem.ChartItem.LastReceivedValue = v;
                                }
                            }
                        }

                        // The legend needs a strictly newer timestamp. A sample with an equal or
                        // older one is already appended above, but it leaves the legend and
                        // TimeStamp as they were and is logged.
                        if (si.TimeStamp < data.GetTimeStamp())
                        {
                            var sb = new System.Text.StringBuilder();
                            // Rate is 10000 divided by the raw timestamp gap, so a gap of 100
                            // gives "100.0 Hz". On the first sample TimeStamp is 0, so the gap is
                            // the whole timestamp and the rate comes out near zero.
                            sb.Append("Sensor ")
                                .Append(data.GetId()).Append(": ")
                                .Append(string.Format("{0:0.0}", Math.Round(10000.0 /
                                (data.GetTimeStamp() - si.TimeStamp), 1))).Append(" Hz")
                                .Append(" Max: " + RoundToSignificantDigitsAfterComma(si.LastRelativeMinMax.Max, 3))
                                .Append(" Min: " + RoundToSignificantDigitsAfterComma(si.LastRelativeMinMax.Min, 3));

                            si.ChartItem.DataSeries.SeriesName = sb.ToString();
                            // Stored raw, not divided, so the next gap is in the same units the
                            // rate formula expects.
                            si.TimeStamp = data.GetTimeStamp();
                        }
                        else
                        {
                            Logger.err("New timeStamp is earlier than last arraived. New='" +
                                       data.GetTimeStamp() + "' Previous='" + si.TimeStamp + "'.");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.err("Failed to plot received message. Issue: '" + e.Message + "'.");
                }
            }
        }

        /// <summary>
        /// Builds a named series that requires ascending x values, and a visible, selected line in
        /// the given colour. Both are wrapped in a ChartItem whose baseline starts at 0.
        /// </summary>
        protected ChartItem NewChartItem(string name, Color clr)
        {
            XyDataSeries<double, double> ds = new XyDataSeries<double, double>() { AcceptsUnsortedData = false, SeriesName = name };
            CustomFastLineRenderableSeries cs = new CustomFastLineRenderableSeries()
            {
                Stroke = clr,
                IsSelected = true,
                IsVisible = true
            };
            return new ChartItem()
            {
                DataSeries = ds,
                ChartSeries = new ChartSeriesViewModel(ds, cs),
            };
        }

        /// <summary>
        /// Filter lines are named after the filter and drawn in the colour passed in, which callers
        /// take from the sensor's line.
        /// </summary>
        private FilterItem NewFilterItem(Color clr, Type ftype, PluginFilterAdaptor f)
        {
            return new FilterItem()
            {
                ChartItem = NewChartItem(f.FilterName, clr),
                Filter = f,
                FilterType = ftype
            };
        }

        /// <summary>
        /// Rounds to the given digits after the point by scaling into [0.1, 1) and rounding with
        /// digits plus the length of the integer part. For 12.3456 with 3: integerDigits 2, scale
        /// 100, Math.Round(0.123456, 5) = 0.12346, result about 12.346. For |d| &lt; 1 the integer
        /// part counts as one digit, so 0.012346 gives 0.01235; a minus sign also counts as a
        /// digit.
        /// </summary>
        private static double RoundToSignificantDigitsAfterComma(double d, int digits)
        {
            // Zero is returned as it is, since Log10(0) would give negative infinity.
            if (d == 0)
                return 0;
            int integerDigits = ((int)d).ToString().Length;

            digits += integerDigits;

            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, digits);
        }

        /// <summary>
        /// Adds one filter line to an existing sensor, using the adaptor registered for this
        /// chart's data descriptor; unknown sensors and adaptors for other descriptors are ignored.
        /// The line reuses the sensor's colour, and the whole collection is rebuilt so the new line
        /// sits right after its sensor.
        /// </summary>
        private void AddFilter(string sensorId, Dictionary<string, PluginFilterAdaptor> pluginFilterAdaptors)
        {
            SensorItem si;
            if (!Id2SensorItem.TryGetValue(sensorId, out si))
                return;

            // With no matching key, FirstOrDefault yields a default pair whose Value is null.
            var f = pluginFilterAdaptors.FirstOrDefault(d => d.Key == _dataDescriptor.Id).Value;
            if (null == f)
                return; // the filter has no instance for this chart's data descriptor
            FilterItem item = NewFilterItem(si.ChartItem.ChartSeries.RenderSeries.Stroke, f.GetFilterType(), f);

            si.FilterItems.Add(item);

            RefreshChartSeries();

        }

        /// <summary>
        /// Dashes every filter line: filters whose name starts with "Average" get dash pattern {1,
        /// 5} and thickness 3, all others get {5, 5}. Sensor lines are left solid, and render
        /// series that are not CustomFastLineRenderableSeries are skipped.
        /// </summary>
        private void RefreshChartStyling()
        {
            double[] normals = { 5, 5 };
            double[] averages = { 1, 5 };
            foreach (var si in Id2SensorItem)
            {
                foreach (var fItem in si.Value.FilterItems)
                {
                    var r = fItem.ChartItem.ChartSeries.RenderSeries as CustomFastLineRenderableSeries;
                    if (null != r)
                    {
                        // IndexOf returning 0 under ordinal comparison means the name begins with
                        // "Average", case-sensitively.
                        if (fItem.Filter.FilterName.IndexOf("Average", StringComparison.Ordinal) == 0)
                        {
                            r.StrokeDashArray = averages;
                            r.StrokeThickness = 3;
                        }
                        else
                        {
                            r.StrokeDashArray = normals;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the bound collection in SensorItems order, each sensor line followed by its
        /// filter lines. Every render series is replaced by a new one that keeps the stroke,
        /// selection, visibility and point marker and takes the current thickness.
        /// </summary>
        protected void RefreshChartSeries()
        {
            _chartSeries.Clear();

            foreach (var si in SensorItems)
            {
                // Add sensor item
                CustomFastLineRenderableSeries r = new CustomFastLineRenderableSeries()
                {
                    Stroke = si.ChartItem.ChartSeries.RenderSeries.Stroke,
                    IsSelected = si.ChartItem.ChartSeries.RenderSeries.IsSelected,
                    IsVisible = si.ChartItem.ChartSeries.RenderSeries.IsVisible,
                    PointMarker = si.ChartItem.ChartSeries.RenderSeries.PointMarker,
                    StrokeThickness = _selectedStrokeThickness
                };
                si.ChartItem.ChartSeries.RenderSeries = r;
                _chartSeries.Add(si.ChartItem.ChartSeries);

                // Add sensor filter item
                foreach (var f in si.FilterItems)
                {
                    CustomFastLineRenderableSeries rf = new CustomFastLineRenderableSeries()
                    {
                        IsSelected = f.ChartItem.ChartSeries.RenderSeries.IsSelected,
                        IsVisible = f.ChartItem.ChartSeries.RenderSeries.IsVisible,
                        Stroke = f.ChartItem.ChartSeries.RenderSeries.Stroke,
                        PointMarker = f.ChartItem.ChartSeries.RenderSeries.PointMarker,
                        StrokeThickness = _selectedStrokeThickness
                    };
                    f.ChartItem.ChartSeries.RenderSeries = rf;
                    _chartSeries.Add(f.ChartItem.ChartSeries);
                }
            }

            // The new filter render series come without dash patterns, so styling is reapplied
            // after the rebuild.
            RefreshChartStyling();

        }

        /// <summary>
        /// In millisecond mode the title is fixed and labels are raw numbers. Otherwise
        /// DynamicTimeLabelProvider picks the unit and rewrites the title for each label it
        /// formats.
        /// </summary>
        public virtual bool IsTimeInMs
        {
            get
            {
                return _isTimeInMs;
            }
            set
            {
                _isTimeInMs = value;
                if (value)
                {
                    XAxis.AxisTitle = "Time (ms)";
                    XAxis.LabelProvider = new MillisecondsLabelProvider();
                }
                else
                {
                    XAxis.LabelProvider = new DynamicTimeLabelProvider();
                }
                OnPropertyChanged("IsTimeInMs");
            }
        }

        /// <summary>
        /// Setting this publishes a coex SensorSetMode with value "1" or "0" through the event
        /// aggregator, then notifies the binding.
        /// </summary>
        public bool IsCoexModeOn
        {
            get
            {
                return _isCoexModeOn;
            }
            set
            {
                _isCoexModeOn = value;
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorSetMode()
                {
                    PortId = -1,
                    Command = "coex",
                    SensorId = "6",
                    Value = value ? "1" : "0"
                });
                OnPropertyChanged("IsCoexModeOn");
             }
        }

        // Setter used by the event handler
        private string IsCoexModeOnSetter
        {
            set
            {
                // "1" means on, and any other string, including null, means off. Change
                // notification is raised only on a real change and nothing is published, so
                // reflecting the hub's state cannot trigger another SensorSetMode.
                var v = (value == "1");
                if (_isCoexModeOn != v)
                {
                    _isCoexModeOn = v;
                    OnPropertyChanged("IsCoexModeOn");
                }
            }
        }

        public bool IsCoexModeVisible
        {
            get { return _isCoexModeVisible; }
            set
            {
                _isCoexModeVisible = value;
                OnPropertyChanged("IsCoexModeVisible");
            }
        }

        // Initial triggered event
        public void OnEventHandler(SensorSetMode e)
        {
            // Only coex commands are mirrored. IsCoexModeOn publishes this same event type; if one
            // comes back here, the value already matches and the setter does nothing.
            if (e.Command == "coex")
            {
                IsCoexModeOnSetter = e.Value;
            }
        }

        // Subsequently triggered event
        public void OnEventHandler(CoexModeAvailability e)
        {
            // Shows or hides the coex toggle, then takes the hub's current value without
            // publishing anything.
            IsCoexModeVisible = e.Availability;
            OnPropertyChanged("IsCoexModeVisible");
            IsCoexModeOnSetter = e.CurrentValue;
        }

        public AnnotationCollection ChartAnnotations
        {
            get
            {
                return _chartAnnotations;
            }
            set
            {
                _chartAnnotations = value;
                OnPropertyChanged("ChartAnnotations");
            }
        }

        public ICommand AddAnnotationCommand
        {
            get
            {
                return new DelegateCommand<Point>(AddAnnotation);
            }
        }

        /// <summary>
        /// Turns a click into annotations. The pixel point is mapped to a data x through the first
        /// series's surface and truncated to an int; every line whose hit test falls within its
        /// data gets a value label. A vertical line at that x is added only if at least one line
        /// was hit. ChartSeries must be non-empty, attached to a surface, and hold
        /// ChartSeriesViewModel items.
        /// </summary>
        public void AddAnnotation(Point point)
        {
            ICoordinateCalculator<double> xCoordCalc = ChartSeries.First().DataSeries.ParentSurface.XAxis.GetCurrentCoordinateCalculator();
            ICoordinateCalculator<double> yCoordCalc = ChartSeries.First().DataSeries.ParentSurface.YAxis.GetCurrentCoordinateCalculator();

            int x_int = (int)xCoordCalc.GetDataValue(point.X);

            bool hasData = false;
            foreach (ChartSeriesViewModel chartSeriesViewModel in this.ChartSeries)
            {
                // The label's y is read back from the hit-test point, not from the click height.
                HitTestInfo hitTestInfo = chartSeriesViewModel.RenderSeries.HitTest(point, false);
                if (hitTestInfo.IsWithinDataBounds)
                {
                    hasData = true;
                    double y_val = yCoordCalc.GetDataValue(hitTestInfo.HitTestPoint.Y);
                    // The label takes the line's colour and is hidden when the line is hidden. It
                    // is tagged with the series name up to its first colon, which drops the live
                    // value that SensorDataReceived appends after ": ".
                    ChartAnnotations.Add(new CustomAnnotation()
                    {
                        Text = y_val.ToString(),
                        FontSize = 12,
                        Foreground = new SolidColorBrush(chartSeriesViewModel.RenderSeries.Stroke),
                        BorderBrush = new SolidColorBrush(Colors.Blue),
                        BorderThickness = new Thickness(1, 1, 1, 1),
                        X1 = x_int,
                        Y1 = y_val,
                        Visibility = (chartSeriesViewModel.RenderSeries.IsVisible)
                            ? System.Windows.Visibility.Visible
                            : System.Windows.Visibility.Hidden,
                        SeriesName = chartSeriesViewModel.DataSeries.SeriesName.Split(':').First()
                    });
                }
            }
            if (hasData)
            {
                ChartAnnotations.Add(new VerticalLineAnnotation()
                {
                    Foreground = new SolidColorBrush(Colors.LightGoldenrodYellow),
                    Stroke = new SolidColorBrush(Colors.DarkOrange),
                    StrokeThickness = 1,
                    ShowLabel = true,
                    LabelValue = x_int,
                    FontSize = 12,
                    X1 = x_int
                }
                );
            }
        }

        private static void zoomOut(object sender)
        {
            liveZoom(sender, false);
        }

        private static void zoomIn(object sender)
        {
            liveZoom(sender, true);
        }

        /// <summary>
        /// Zooming in sets AutoRange to Never on every axis of the surface, so a manual range stays
        /// put; zooming out returns all axes to Always. The command parameter must be the
        /// SciChartSurface, or the cast throws.
        /// </summary>
        private static void liveZoom(object sender, bool isZoomIn)
        {
            AutoRange auto = (isZoomIn) ? AutoRange.Never : AutoRange.Always;
            SciChartSurface surface = (SciChartSurface)sender;
            foreach (IAxis at in surface.YAxes)
            {
                at.AutoRange = auto;
            }

            foreach (IAxis at in surface.XAxes)
            {
                at.AutoRange = auto;
            }
        }

        /// <summary>
        /// Static, so these commands need no ChartViewModel instance; each read creates a new
        /// command.
        /// </summary>
        public static ICommand ZoomInCommand
        {
            get
            {
                return new DelegateCommand<object>((sender) => zoomIn(sender));
            }
        }

        public static ICommand ZoomOutCommand
        {
            get
            {
                return new DelegateCommand<object>((sender) => zoomOut(sender));
            }
        }

        #endregion

        #region private
        /// <summary>
        /// Shared setup of axes, labels, the annotation collection and the event subscription. It
        /// leaves _sensors and _parent null and adds no lines.
        /// </summary>
        protected ChartViewModel(DataDescriptor dd, ISensorHubManager sensorHubMngr)
        {
            SensorHubManager = sensorHubMngr;

            _dataDescriptor = dd;
            Title = dd.Name;

            // The x axis grows 10% above the data maximum and keeps auto-ranging, so the newest
            // samples stay in view with some margin.
            XAxis = new NumericAxis()
            {
                Name = "xAxis",
                GrowBy = new DoubleRange(0, 0.1),
                MajorDelta = 0.01,            
                AxisTitle = "Time (ms)",
                AutoRange = AutoRange.Always,
                VisibleRange = new DoubleRange(),
                LabelProvider = new DynamicTimeLabelProvider()               
            };

            // The y axis grows by half the data span on both sides; the title gets " - unit" only
            // when the unit is non-empty.
            YAxis = new NumericAxis()
            {
                GrowBy = new DoubleRange(0.5, 0.5),
                AxisTitle = dd.Name + ((dd.Unit == string.Empty) ? string.Empty : " - " + dd.Unit),
                AutoRange = AutoRange.Always,
                VisibleRange = new DoubleRange(),
                LabelProvider = new DoubleLabelProvider("0.000")
            };

            IsSeriesValueVisible = true;

            _controlContent = new TimeBaseChartControl();

            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
            _chartSeries = new ObservableCollection<IChartSeriesViewModel>();

            ChartAnnotations = new AnnotationCollection();
        }

        /// <summary>
        /// Full chart for one data descriptor. It picks every sensor that reports the descriptor,
        /// hooks the hub's sample event, and creates a line and its filter lines for each sensor
        /// before building the bound collection.
        /// </summary>
        public ChartViewModel(MainViewModel parent, DataDescriptor dd, ISensorHubManager sensorHubMngr, SensorFilterManager filterMngr)
            : this(dd, sensorHubMngr)
        {
            _parent = parent;
            _sensors = SensorHubManager.SensorHub.GetAllSensors().Where(sen => null != sen.DataDescriptors.FirstOrDefault(d => d.Id == dd.Id)).ToList();
            SensorHubManager.SensorDataReceived += SensorDataReceived;

            int clrIndex = 0;
            foreach (var sens in _sensors)
            {
                int inx;
                // A non-numeric id leaves inx at 0, so SensorInx becomes -1.
                int.TryParse(sens.Id, out inx);
                var dataSeries = new XyDataSeries<double, double> { AcceptsUnsortedData = false };
                dataSeries.SeriesName = sens.Name;

                // Audio board series keep at most 48000 * 60 = 2,880,000 points as a FIFO,
                // dropping the oldest once full; other sensors' series have no cap.
                if (sens.Type == "Audio Board")
                {
                    dataSeries.FifoCapacity = 48000 * 60;
                    dataSeries.SeriesName += " - Audio";
                }

                // Each sensor gets the next colour index in order. The white-edged dot markers set
                // here are carried over by RefreshChartSeries.
                var r = new CustomFastLineRenderableSeries()
                {
                    Stroke = CustomColor.GetInstance.GetColor(clrIndex++),
                    PointMarker = new EllipsePointMarker() { Width = 5, Height = 5, Stroke = Colors.White, StrokeThickness = 1 }
                };

                ChartSeriesViewModel s = new ChartSeriesViewModel(dataSeries, r);

                SensorItem si = new SensorItem()
                {
                    SensorInx = inx - 1,
                    ChartItem = new ChartItem()
                    {
                        DataSeries = dataSeries,
                        ChartSeries = s
                    }
                };

                // A filter configured for the sensor becomes a filter line only if it has an
                // adaptor for this descriptor; others are logged and skipped. A null manager
                // leaves all filter lists empty.
                if (null != filterMngr)
                {
                    // populate concurrent filters
                    foreach (var f in filterMngr.GetFilters(sens))
                    {
                        PluginFilterAdaptor outPluginFilterAdaptor;
                        if (!f.DescriptionId2Filter.TryGetValue(dd.Id, out outPluginFilterAdaptor))
                        {
                            Logger.err("Failed to find an expected IFilter for Sensor=" + sens.Name +
                                       " DataDescription=" + dd.Name + ".");
                            continue;
                        }

                        // Filter lines share the sensor's stroke colour, and RefreshChartStyling
                        // later makes them dashed.
                        var fItem = NewFilterItem(r.Stroke, f.FilterType, outPluginFilterAdaptor);

                        si.FilterItems.Add(fItem);
                    }
                }

                si.SensorId = sens.Id;
                // Assigned by indexer, so a repeated sensor id replaces the earlier item instead
                // of throwing.
                Id2SensorItem[sens.Id] = si;
            }

            // Builds the bound collection and its styling once all sensor items exist.
            RefreshChartSeries();
        }
        #endregion
    }
}
