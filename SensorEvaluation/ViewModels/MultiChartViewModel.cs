#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using EventAggregator;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using SensorEvaluation.Business;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Themes;
using System.Text;
using SensorEvaluation.Common;
using SciChart.Charting.Model;
using SensorEvaluation.Models.SensorHubModels;

#endregion

namespace SensorEvaluation.ViewModels
{


    /// <summary>
    /// Comparison chart fed by ticks in the multi-chart settings: one line per ticked sensor and
    /// data type, and one y-axis shared by all lines of the same data type.
    /// </summary>
    public class MultiChartViewModel : ViewModelBase, ISubscriber<ToggleSensorPresenceInMultiChart>
    {
        private static bool _isFirstData = true;
        private readonly ISensorHubManager _shManager;
        private readonly ObservableCollection<IChartSeriesViewModel> _chartSeries;
        /// <summary>
        /// Keyed by (sensor id, data descriptor id); only samples whose pair is present here are
        /// plotted.
        /// </summary>
        private readonly Dictionary<Tuple<string, string>, ChartViewModel.SensorItem> _id2SensorItem = new Dictionary<Tuple<string, string>, ChartViewModel.SensorItem>();
        /// <summary>
        /// Timestamps are divided by this to get x values. The axis is titled in ms and the rate
        /// label is 10000/Δ Hz, so one timestamp unit is 0.1 ms; e.g. 12345 gives x 1234 after the
        /// ulong cast.
        /// </summary>
        private readonly double _xAxisDividor = 10;
        private readonly List<string> _dataDescriptors = new List<string>();
        private bool _isPaused;
        private DoubleRange _visibleRange;
        private string _xAxisTitle;
        private bool _yAxesAutoRangeBinding;
        private AxisCollection _chartYAxes = new AxisCollection();
        private ILabelProvider _labelFormatter;
        private string _chartTheme = "BrightSpark";
        private bool _isRelative;
        private readonly AudioDecoder _audioDecoder = new AudioDecoder(AudioBitDepth.DEPTH_24_BIT, 4, false);
        /// <summary>
        /// Colour slot per sensor id; a slot freed when a sensor's last series is unticked goes to
        /// the next new sensor.
        /// </summary>
        private readonly SortedDictionary<string, int> _sensorId2ColorInx = new SortedDictionary<string, int>();
        private bool _showLegend;

        // Constructor
        /// <summary>
        /// Class constructor
        /// Initializes all the sensor data series and chart series lists
        /// </summary>
        public MultiChartViewModel(ISensorHubManager sensorHubManager)
        {
            _shManager = sensorHubManager;
            _shManager.SensorDataReceived += SensorDataReceived;
            _shManager.SensorBinaryDataReceived += SensorBinaryDataReceived;

            _chartSeries = new ObservableCollection<IChartSeriesViewModel>();
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);

            XAxisTitle = "Time (ms)";
            XAxisAutoRange = AutoRange.Auto;
            YAxesAutoRangeBinding = true;
            XLabelFormatter = new ChartViewModel.DynamicTimeLabelProvider();
            _isFirstData = true;
            _visibleRange = new DoubleRange();
            RefreshChartSeries();
        }

        /// <summary>
        /// The list of chart series
        /// </summary>
        public ObservableCollection<IChartSeriesViewModel> ChartSeries => _chartSeries;

        /// <summary>
        /// Gets or sets the visible range showed in the charts
        /// </summary>
        public DoubleRange VisibleRange
        {
            get => _visibleRange;
            set
            {
                _visibleRange = value;
                OnPropertyChanged("VisibleRange");
            }
        }

        /// <summary>
        /// Gets or sets the x-axis title
        /// </summary>
        public string XAxisTitle
        {
            get => _xAxisTitle;
            set
            {
                _xAxisTitle = value;
                OnPropertyChanged("XAxisTitle");
            }
        }

        /// <summary>
        /// Gets or sets the auto range property of the x-axis
        /// </summary>
        public AutoRange XAxisAutoRange { get; set; }

        /// <summary>
        /// Gets or sets the y axes of the chart
        /// </summary>
        public AxisCollection ChartYAxes
        {
            get => _chartYAxes;
            set
            {
                _chartYAxes = value;
                OnPropertyChanged("ChartYAxes");
            }
        }

        /// <summary>
        /// Gets or sets the legend visibility
        /// </summary>
        public bool ShowLegend
        {
            get => _showLegend;
            set
            {
                _showLegend = value;
                OnPropertyChanged("ShowLegend");
            }
        }

        /// <summary>
        /// Gets or sets the label provider type of the x-axis
        /// </summary>
        public ILabelProvider XLabelFormatter
        {
            get => _labelFormatter;
            set
            {
                _labelFormatter = value;
                OnPropertyChanged("XLabelFormatter");
            }
        }

        /// <summary>
        /// Returns the auto range property of the y axes
        /// </summary>
        private AutoRange YAxesAutoRange => YAxesAutoRangeBinding ? AutoRange.Auto : AutoRange.Never;

        /// <summary>
        /// Gets or sets the auto range property of the y axes bound to the chart
        /// </summary>
        public bool YAxesAutoRangeBinding
        {
            get => _yAxesAutoRangeBinding;
            set
            {
                _yAxesAutoRangeBinding = value;

                // Existing axes switch here; axes made later take the mode from YAxesAutoRange in
                // _newYAxis.
                foreach (IAxis yAxis in ChartYAxes)
                {
                    yAxis.AutoRange = YAxesAutoRange;
                }

                OnPropertyChanged("YAxesAutoRange");
                OnPropertyChanged("YAxesAutoRangeBinding");
            }
        }

        /// <summary>
        /// The theme of the chart currently selected visible
        /// </summary>
        public string ChartTheme
        {
            get => _chartTheme;
            set
            {
                _chartTheme = value;
                OnPropertyChanged("ChartTheme");
            }
        }

        /// <summary>
        /// Gets or sets whether charts are in relative mode
        /// </summary>
        public bool IsRelative
        {
            get => _isRelative;
            set
            {
                // Setting the current mode again is ignored, so it does not wipe the plotted data.
                if (_shManager == null || _isRelative == value)
                    return;

                if (value)
                {
                    // If new setting is relative
                    foreach (var sensorItem in _id2SensorItem.Values)
                    {
                        // The latest raw value becomes the zero point, so each line starts near 0
                        // after the switch; e.g. last value 20.5 and next sample 21.0 plots 0.5.
                        sensorItem.ChartItem.LastRelativeValue = sensorItem.ChartItem.LastReceivedValue;
                        // Null while no sample has arrived for this item.
                        sensorItem.LastRelativeMinMax?.Reset();
                    }
                }
                else
                {
                    // If new setting is absolute
                    foreach (var sensorItem in _id2SensorItem.Values)
                    {
                        sensorItem.ChartItem.LastRelativeValue = 0;
                    }
                }

                // Points already plotted use the other scale, so they are dropped before the mode
                // changes.
                Clear();
                _isRelative = value;
                OnPropertyChanged("IsRelative");
            }
        }

        /// <summary>
        /// True if the MultiChart is connected to SensorHub
        /// </summary>
        public bool IsConnected => _shManager != null && _shManager.IsConnected;

        /// <summary>
        /// Command to start charts
        /// </summary>
        public ICommand StartCommand
        {
            get
            {
                return new DelegateCommand(
                    delegate
                    {
                        _isPaused = false;
                    });
            }
        }

        /// <summary>
        /// Command to pause charts
        /// </summary>
        public ICommand PauseCommand
        {
            get
            {
                return new DelegateCommand(
                    delegate
                    {
                        // While paused, incoming samples are dropped, not buffered for when the
                        // chart starts again.
                        _isPaused = true;
                    });
            }
        }

        /// <summary>
        /// Command to clear the charts
        /// </summary>
        public ICommand ClearCommand
        {
            get
            {
                return new DelegateCommand(Clear);
            }
        }

        /// <summary>
        /// Command to show the multi chart settings
        /// </summary>
        public ICommand ShowMultiChartSettingsCommand
        {
            get
            {
                return new DelegateCommand(delegate
                {
                    EventAggregator.EventAggregator.Instance.PublishEvent(new ShowMultiChartSettingsEvent());
                });
            }
        }

        /// <summary>
        /// Empties the underlying data series
        /// </summary>
        private void Clear()
        {
            // Only data points are removed; series, axes, colours and selections stay.
            foreach (var cs in _chartSeries)
            {
                cs.DataSeries.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the bound list from the map, ordered by SensorInx. Each series gets a new
        /// render series carrying over stroke, selection, visibility and y-axis id; the data series
        /// is kept, so plotted points survive.
        /// </summary>
        private void RefreshChartSeries()
        {
            _chartSeries.Clear();
            foreach (var sensorItem in _id2SensorItem.OrderBy(t => t.Value.SensorInx).ToDictionary(pair => pair.Key, pair => pair.Value).Values)
            {
                var tmpRenderSeries = new FastLineRenderableSeries
                {
                    Stroke = sensorItem.ChartItem.ChartSeries.RenderSeries.Stroke,
                    IsSelected = sensorItem.ChartItem.ChartSeries.RenderSeries.IsSelected,
                    IsVisible = sensorItem.ChartItem.ChartSeries.RenderSeries.IsVisible,
                    YAxisId = sensorItem.ChartItem.ChartSeries.RenderSeries.YAxisId, // To give proper scale
                };
                sensorItem.ChartItem.ChartSeries.RenderSeries = tmpRenderSeries;
                _chartSeries.Add(sensorItem.ChartItem.ChartSeries);
            }
            // The legend shows only while at least one series is selected.
            ShowLegend = _chartSeries.Count != 0;
        }

        /// <summary>
        /// Method that gets invoked every time that sensor data is received
        /// </summary>
        /// <param name="sender">The handler of this event</param>
        /// <param name="data">The received data</param>
        private void SensorDataReceived(object sender, ISensorData<double> data)
        {
            if (_isPaused)
                return;

            var dataId = data.GetDataId();
            var sensorId = data.GetId();
            // Samples of sensors or data types not ticked in the settings are dropped.
            if (!_id2SensorItem.ContainsKey(Tuple.Create(sensorId, dataId)))
                return;
            // get the corresponding (so, matching DID)
            var sensorItem = _id2SensorItem[Tuple.Create(sensorId, dataId)];
            try
            {
                if (sensorItem != null)
                {
                    var xvalue = (ulong)(data.GetTimeStamp() / _xAxisDividor);
                    var yvalue = data.GetData();

                    // Stored in both modes so a switch to relative can use it as the zero point.
                    sensorItem.ChartItem.LastReceivedValue = yvalue;

                    Sensor sensor = _shManager.SensorHub.GetSensor(data.GetId());
                    if (IsRelative)
                    {
                        var yplot = yvalue - sensorItem.ChartItem.LastRelativeValue;
                        sensorItem.ChartItem.DataSeries.Append(xvalue, yplot);

                        if (sensorItem.LastRelativeMinMax == null)
                        {
                            sensorItem.LastRelativeMinMax = new ChartViewModel.MinMax
                            {
                                Min = yplot,
                                Max = yplot,
                            };
                        }
                        else
                        {
                            sensorItem.LastRelativeMinMax.Update(yplot);
                        }
                    }
                    else
                    {
                        // In absolute mode Max/Min show the range the sensor reports for this data
                        // type, refreshed on every sample.
                        if (sensorItem.LastRelativeMinMax == null)
                        {
                            sensorItem.LastRelativeMinMax = new ChartViewModel.MinMax
                            {
                                Min = sensor.GetMin(data.GetDataId()),
                                Max = sensor.GetMax(data.GetDataId()),
                            };
                        }
                        else
                        {
                            sensorItem.LastRelativeMinMax.Min = sensor.GetMin(data.GetDataId());
                            sensorItem.LastRelativeMinMax.Max = sensor.GetMax(data.GetDataId());
                        }
                        sensorItem.ChartItem.DataSeries.Append(xvalue, yvalue);
                    }

                    if (_isFirstData == true)
                    {
                        _isFirstData = false;
                    }

                    // The name is rebuilt only when the timestamp moves forward; an equal or
                    // earlier one is still plotted above, but is logged and leaves the name and
                    // stored timestamp unchanged.
                    if (sensorItem.TimeStamp < data.GetTimeStamp())
                    {
                        var ssb = new StringBuilder();
                        var dataDescriptorName = sensor.DataDescriptors.FirstOrDefault(dd => dd.Id == data.GetDataId())
                            ?.Name;
                        // Rate from the gap to the previous sample; e.g. a gap of 100 units gives
                        // 10000 / 100 = 100.0 Hz. This text becomes the legend entry, replacing
                        // the name set when the series was made.
                        ssb.Append("Sensor ").Append(data.GetId())
                            .Append(" - ").Append(dataDescriptorName)
                            .Append(": ").Append($"{Math.Round(10000d / (data.GetTimeStamp() - sensorItem.TimeStamp), 1):0.0}")
                            .Append(" Hz")
                            .Append(" Max: ").Append($"{sensorItem.LastRelativeMinMax.Max:0.0}")
                            .Append(" Min: ").Append($"{sensorItem.LastRelativeMinMax.Min:0.0}");
                        sensorItem.ChartItem.DataSeries.SeriesName = ssb.ToString();
                        sensorItem.TimeStamp = data.GetTimeStamp();
                    }
                    else
                    {
                        Logger.err("New timeStamp is earlier than last arraived. New='" + data.GetTimeStamp() + "' Previous='" + sensorItem.TimeStamp + "'.");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions while plotting are logged here and not passed to the caller.
                Logger.err("Failed to plot received message. Issue: '" + e.Message + "'.");
            }
        }

        /// <summary>
        /// Method that gets invoked every time that sensor binary data is received
        /// </summary>
        /// <param name="sender">The handler of this event</param>
        /// <param name="data">The new values</param>
        private void SensorBinaryDataReceived(object sender, ISensorData<byte[]> data)
        {
            if (_isPaused)
                return;

            _audioDecoder.IsNormalizing = true;
            AudioSamples newDataSamples = _audioDecoder.Decode(data.GetData());

            // Binary samples go only to the series under this fixed key; if that pair is not
            // ticked the decoded samples are discarded.
            _id2SensorItem.TryGetValue(
                Tuple.Create("5", "s"),
                out ChartViewModel.SensorItem correspondingSensorItem);
            if (correspondingSensorItem == null)
            {
                return;
            }

            try
            {
                correspondingSensorItem.ChartItem.DataSeries.Append(newDataSamples.Timestamps, newDataSamples.SamplesLeft);
            }
            catch (Exception e)
            {
                Logger.debg("Error rendering new audio data. " + e.Message);
                // On failure every series is emptied, not only this one.
                Clear();
            }
        }

        /// <summary>
        /// A method overload that accepts the <see cref="ToggleSensorPresenceInMultiChart"/> event raised by <see cref="MultiChartSettingsViewModels.MultiChartSettingsCheckboxViewModel"/>.
        /// </summary>
        /// <param name="e">An event containing the information about the <see cref="Sensor"/> which has been checked or unchecked.</param>
        public void OnEventHandler(ToggleSensorPresenceInMultiChart e)
        {
            // If the sensor checkbox is ticked "on" meaning we are selecting the sensor to be shown on the chart, 
            // then all necessary information about the data need to be added (or updated) in the "command" which is called "sensorItems"
            if (e.Add)
            {
                // A pair already shown is not added twice.
                if (_id2SensorItem.ContainsKey(Tuple.Create(e.Sensor.Id, e.DataDescriptor.Id)))
                    return;
                // Sensor ids are read as 1-based numbers for ordering; e.g. "3" gives SensorInx 2,
                // and a non-numeric id gives 0, so -1, which sorts first.
                int.TryParse(e.Sensor.Id, out int sensorInx);
                sensorInx--;

                // No Data series was found, so a new must be added
                var dataSeries = new XyDataSeries<double, double>
                {
                    AcceptsUnsortedData = false,
                    SeriesName = e.Sensor.Name
                };
                if (e.Sensor.Type == "Audio Board")
                {
                    // 1,440,000 points over 30 s is 48,000 points per second. Series of other
                    // sensor types get no FIFO capacity and keep all points until cleared.
                    dataSeries.FifoCapacity = 1440000;  // Give me enought space for 30s
                    dataSeries.SeriesName += " - Audio";
                }

                // Check if the yAxis that corresponds to this data already exists. In that case, do not duplicate it
                var yAxis =
                    (NumericAxis)ChartYAxes.FirstOrDefault(ya => ya.Id == e.DataDescriptor.Id);
                // One y-axis per data type, shared by every sensor showing it and keyed by the
                // data descriptor id.
                if (yAxis == null)
                {
                    yAxis = _newYAxis(e.DataDescriptor);
                    // Sides alternate as axes are added: the first goes right, the second left,
                    // the third right.
                    yAxis.AxisAlignment = ChartYAxes.Count % 2 == 1 ? AxisAlignment.Left : AxisAlignment.Right;
                    ChartYAxes.Add(yAxis);
                    // A data type's position in this list is its colour index below.
                    _dataDescriptors.Add(e.DataDescriptor.Id);
                }

                // Configure renderseries
                var renderSeries = new FastLineRenderableSeries();
                if (!_sensorId2ColorInx.ContainsKey(e.Sensor.Id))
                {
                    // Lowest free slot: walk used slots in ascending order and stop at the first
                    // gap; e.g. used {0, 1, 3} gives 2, none used gives 0, {0, 1} gives 2.
                    int freeInx = 0;
                    foreach (KeyValuePair<string, int> el in _sensorId2ColorInx.OrderBy(el => el.Value))
                    {
                        if (el.Value > freeInx)
                            break;
                        freeInx++;
                    }
                    _sensorId2ColorInx.Add(e.Sensor.Id, freeInx);
                }
                // Colour depends on the sensor's slot and the data type's index; strokes already
                // given keep their colour when these indices later shift.
                renderSeries.Stroke = CustomColor.GetInstance.GetGradientColor(
                    _sensorId2ColorInx[e.Sensor.Id],
                    _dataDescriptors.FindIndex(d => d == yAxis.Id));

                // Configure chartseries
                var chartSeries = new ChartSeriesViewModel(dataSeries, renderSeries)
                {
                    RenderSeries =
                    {
                        YAxisId = yAxis.Id // To give proper scale
                    }
                };

                // Store the new items in the collections
                var sensorItem = new ChartViewModel.SensorItem
                {
                    SensorInx = sensorInx,
                    ChartItem = new ChartViewModel.ChartItem
                    {
                        DataSeries = dataSeries,
                        ChartSeries = chartSeries,
                    },
                };
                _id2SensorItem.Add(Tuple.Create(e.Sensor.Id, e.DataDescriptor.Id), sensorItem);
            }
            // When unchecked we need to remove all saved data so that it can be plottet again, when the sensor is checked again
            else
            {
                // Remove info about this sensor from the dictionary that contains it
                _id2SensorItem.Remove(Tuple.Create(e.Sensor.Id, e.DataDescriptor.Id));
                // The sensor's colour slot is freed once none of its data types is still shown.
                if (_id2SensorItem.Keys.FirstOrDefault(tup => tup.Item1 == e.Sensor.Id) == null)
                {
                    _sensorId2ColorInx.Remove(e.Sensor.Id);
                }

                // If no other sensor uses this dataDescriptor
                if (_id2SensorItem.Keys.FirstOrDefault(tup => tup.Item2.ToString() == e.DataDescriptor.Id) == null)
                {
                    ChartYAxes.Remove(
                        ChartYAxes.FirstOrDefault(ya => ya.Id == e.DataDescriptor.Id) as NumericAxis);
                    _dataDescriptors.Remove(e.DataDescriptor.Id);
                }
            }

            RefreshChartSeries();
        }

        /// <summary>
        /// Returns a new Y-axis for the provided data descriptor
        /// </summary>
        /// <param name="dd">The data descriptor the new Y-axis is built for</param>
        /// <returns></returns>
        private NumericAxis _newYAxis(DataDescriptor dd)
        {
            // Title is "Name - Unit", or just the name when the unit is empty; auto-range follows
            // the current y-axes setting.
            return new NumericAxis
            {
                Id = dd.Id,
                AxisTitle = dd.Name + (dd.Unit == "" ? "" : " - " + dd.Unit),
                AutoRange = YAxesAutoRange,
            };
        }

        public static ICommand ZoomInCommand => ChartViewModel.ZoomInCommand;

        public static ICommand ZoomOutCommand => ChartViewModel.ZoomOutCommand;
    }
}
