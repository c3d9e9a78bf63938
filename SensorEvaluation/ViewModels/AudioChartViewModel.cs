/*
 * Displays a two-channel audio stream as two live line charts and records the raw stream to a WAV
 * file on demand. The constructor builds one FIFO data series per channel, registers them under
 * keys "0" and "1", sets up a pair of axes per chart and subscribes to binary sensor data.
 * SensorBinaryDataReceived passes raw bytes to WaveManager while recording, decodes them, and
 * batches the decoded samples in fixed buffers before appending them to the charts. RecSaveCommand
 * and PauseResumeCommand drive recording, while a one-second DispatcherTimer counts down the
 * remaining time, and a hub disconnect stops it.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using EventAggregator;
using Microsoft.Win32;
using SensorEvaluation.Business;
using SensorEvaluation.Commands;
using SensorEvaluation.Common;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Themes;
using SensorEvaluation.Views;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace SensorEvaluation.ViewModels {
  /// <summary>
  /// Implements ISubscriber so that a SensorHubDisconnectedEvent can halt recording and disable the
  /// record and resume commands.
  /// </summary>
  public class AudioChartViewModel : ChartViewModel, ISubscriber<SensorHubDisconnectedEvent> {
    /// <summary>
    /// Range applied to both Y axes whenever fixed range is switched on.
    /// </summary>
    private readonly DoubleRange _defaultYVisibleRange = new DoubleRange(-1, 1);
    private MainViewModel _parent;

    private bool _isYAxesFixedRange;
    private IAxis _xAxis2;
    private IAxis _yAxis2;

    private readonly ObservableCollection<IChartSeriesViewModel> _chartSeries1 = new ObservableCollection<IChartSeriesViewModel>();
    private readonly ObservableCollection<IChartSeriesViewModel> _chartSeries2 = new ObservableCollection<IChartSeriesViewModel>();
    /// <summary>
    /// Staging buffers for decoded samples. _bufferTop is the count of valid entries in all three,
    /// and they are flushed to the charts once it exceeds 1280.
    /// </summary>
    private readonly double[] _samplesLeftBuffer = new double[48000];
    private readonly double[] _samplesRightBuffer = new double[48000];
    private readonly double[] _timestampsBuffer = new double[48000];
    private int _bufferTop;

    private bool _isHubConnected = true;
    private bool _recordingStarted;
    private int _recordingRemainingTime;
    private int _maximumRecordingTime;
    private DispatcherTimer _audioRecordingTimer;
    private readonly AudioDecoder _decoder = new AudioDecoder(AudioBitDepth.DEPTH_24_BIT, 4, isNormalizing: false);
    private readonly WaveManager _wave = new WaveManager(AudioBitDepth.DEPTH_24_BIT, 48000, 2);

    public AudioChartViewModel(MainViewModel parent, DataDescriptor dd, ISensorHubManager sensorHubManager) : base(dd, sensorHubManager) {
      _parent = parent;
      /* find parent sensor */
      var sensor = SensorHubManager.SensorHub.GetAllSensors().First(sen => sen.DataDescriptors.FirstOrDefault(d => d.Id == dd.Id) != null);
      /* left channel */
      int colorInx = 0;
      // FifoCapacity makes each series a ring buffer that drops its oldest points once full.
      // AcceptsUnsortedData false requires appended timestamps to be ascending.
      var dataSeries1 = new XyDataSeries<double, double>() {
        FifoCapacity = 1440000,
        AcceptsUnsortedData = false,
        SeriesName = sensor.Name + " - left channel",
      };
      /* right channel */
      var dataSeries2 = new XyDataSeries<double, double>() {
        FifoCapacity = 1440000,
        AcceptsUnsortedData = false,
        SeriesName = sensor.Name + " - right channel",
      };
      /* styles */
      var renderableSeries1 = new FastLineRenderableSeries {
        Stroke = CustomColor.GetInstance.GetColor(colorInx++),
      };
      // The post-increment above gives the left channel color 0 and the right channel color 1.
      var renderableSeries2 = new FastLineRenderableSeries {
        Stroke = CustomColor.GetInstance.GetColor(colorInx),
      };

      var chartSeries1 = new ChartSeriesViewModel(dataSeries1, renderableSeries1);
      var chartSeries2 = new ChartSeriesViewModel(dataSeries2, renderableSeries2);

      // If sensor.Id is not numeric, si stays 0 and the channels get indexes -1 and 0. For Id "3"
      // they get 2 and 3.
      Int32.TryParse(sensor.Id, out int si);
      var sensorItem1 = new SensorItem {
        SensorInx = si - 1,
        ChartItem = new ChartItem {
          DataSeries = dataSeries1,
          ChartSeries = chartSeries1,
        },
      };
      var sensorItem2 = new SensorItem {
        SensorInx = si,
        ChartItem = new ChartItem {
          DataSeries = dataSeries2,
          ChartSeries = chartSeries2,
        },
      };
      sensorItem1.SensorId = "left";
      // SensorBinaryDataReceived looks up keys "0" and "1", and it drops every packet if either is
      // missing.
      Id2SensorItem["0"] = sensorItem1;
      sensorItem2.SensorId = "right";
      Id2SensorItem["1"] = sensorItem2;

      /* configure x-axis */
      XAxis = new NumericAxis {
        Name = "xAxis",
        AxisTitle = "Time (ms)",
        AutoRange = AutoRange.Once,
        GrowBy = new DoubleRange(0, 0.1),
        MajorDelta = 0.01,
        LabelProvider = new DynamicTimeLabelProvider()
      };
      /* configure y-axis */
      YAxis = new NumericAxis {
        GrowBy = new DoubleRange(0.1, 0.1),
        AxisTitle = "Amplitude",
        VisibleRange = new DoubleRange(-1, 1),
        LabelProvider = new DoubleLabelProvider("0.000")
      };

      /* configure x-axis */
      XAxis2 = new NumericAxis {
        Name = "xAxis",
        GrowBy = new DoubleRange(0, 0.1),
        MajorDelta = 0.01,
        LabelProvider = new DynamicTimeLabelProvider()
      };
      /* configure y-axis */
      YAxis2 = new NumericAxis {
        GrowBy = new DoubleRange(0.1, 0.1),
        AxisTitle = "Amplitude",
        VisibleRange = new DoubleRange(-1, 1),
        LabelProvider = new DoubleLabelProvider("0.000")
      };

      // These setters write to YAxis and YAxis2, so they run only after both axes exist.
      IsMaxPrecision = false;
      IsYAxesFixedRange = false;
      IsSeriesValueVisible = false;

      RefreshChartSeries();

      // Splits the series list so each channel plots in its own chart: the first entry goes to
      // ChartSeries and the second, or null if absent, goes to ChartSeries2.
      _chartSeries1.Add(_chartSeries.First());
      _chartSeries2.Add(_chartSeries.Skip(1).FirstOrDefault());

      try {
        // int.Parse throws when the setting is absent or not an integer, and the limit then falls
        // back to 300 seconds, which the one-second timer counts down.
        MaximumRecordingTime = int.Parse(ConfigurationManager.AppSettings["MaximumRecordingTime"]);
      } catch (Exception e) {
        Logger.warn("Error retrieving MaximumRecordingTime from configuration. Using standard value, 5 minutes." + e.Message);
        MaximumRecordingTime = 300;
      }
      SensorHubManager.SensorBinaryDataReceived += SensorBinaryDataReceived;
      ControlContent = new AudioChartControl();
      IsCoexModeVisible = false;
      EventAggregator.EventAggregator.Instance.PublishEvent(new IsCoexModeAvailable());
    }

    private void SensorBinaryDataReceived(object sender, ISensorData<byte[]> sensorData) {
      if (IsPaused)
        return;

      _decoder.IsNormalizing = true;
      var raw = sensorData.GetData();
      // Raw bytes reach the WAV buffer before decoding and only while recording. A paused chart
      // returns above, so nothing is recorded then either.
      if (_wave.IsRecording)
        _wave.AddSamples(raw, 8, raw.Length);
      AudioSamples data = _decoder.Decode(raw);
      SensorItem item1;
      Id2SensorItem.TryGetValue("0", out item1);
      SensorItem item2;
      Id2SensorItem.TryGetValue("1", out item2);
      if (item1 == null || item2 == null)
        return;
      int count = data.Timestamps.Count();
      // BlockCopy counts bytes, hence the factor 8 per double. With _bufferTop 100 and 64 new
      // samples, copying starts at byte 800 and moves 512 bytes, which leaves _bufferTop at 164.
      Buffer.BlockCopy(data.Timestamps.ToArray(), 0, _timestampsBuffer, _bufferTop * 8, count * 8);
      Buffer.BlockCopy(data.SamplesLeft.ToArray(), 0, _samplesLeftBuffer, _bufferTop * 8, count * 8);
      Buffer.BlockCopy(data.SamplesRight.ToArray(), 0, _samplesRightBuffer, _bufferTop * 8, count * 8);
      _bufferTop += count;
      // Samples accumulate until more than 1280 are staged, so the charts receive fewer, larger
      // appends. Take(_bufferTop) passes only the filled prefix.
      if (_bufferTop > 1280) {
        try
        {
          /* append data */
          item1.ChartItem.DataSeries.Append(_timestampsBuffer.Take(_bufferTop), _samplesLeftBuffer.Take(_bufferTop));
          /* append data */
          item2.ChartItem.DataSeries.Append(_timestampsBuffer.Take(_bufferTop), _samplesRightBuffer.Take(_bufferTop));
        }
        catch (Exception e)
        {
          Logger.debg("Error rendering new audio data. " + e.Message);
          // A failed append clears the charts, and the buffers are still reset below so the next
          // batch starts empty.
          Clear();
        }

        /* clear buffer */
        Array.Clear(_samplesLeftBuffer, 0, _samplesLeftBuffer.Length);
        Array.Clear(_samplesRightBuffer, 0, _samplesRightBuffer.Length);
        Array.Clear(_timestampsBuffer, 0, _timestampsBuffer.Length);
        /* reset index to the top of the buffer */
        _bufferTop = 0;
      }
    }

    /// <summary>
    /// The base chart binding sees only the left channel, and the right channel is exposed through
    /// ChartSeries2.
    /// </summary>
    public override ObservableCollection<IChartSeriesViewModel> ChartSeries => _chartSeries1;
    public ObservableCollection<IChartSeriesViewModel> ChartSeries2 => _chartSeries2;

    public IAxis XAxis2 {
      get => _xAxis2;
      set {
        _xAxis2 = value;
        OnPropertyChanged("XAxis2");
      }
    }

    public IAxis YAxis2 {
      get => _yAxis2;
      set {
        _yAxis2 = value;
        OnPropertyChanged("YAxis2");
      }
    }

    public override bool IsTimeInMs {
      get => _isTimeInMs;
      set {
        _isTimeInMs = value;
        if (value) {
          XAxis.AxisTitle = "Time (ms)";
          XAxis.LabelProvider = new MillisecondsLabelProvider();
          XAxis2.AxisTitle = "Time (ms)";
          XAxis2.LabelProvider = new MillisecondsLabelProvider();
        }
        else {
          XAxis.LabelProvider = new DynamicTimeLabelProvider();
          XAxis2.LabelProvider = new DynamicTimeLabelProvider();
        }
        OnPropertyChanged("IsTimeInMs");
      }
    }

    public override sealed bool IsMaxPrecision {
      get => _isMaxPrecision;
      set {
        _isMaxPrecision = value;
        if (!value) {
          var labelProvider = new DoubleLabelProvider("0.000");
          YAxis.LabelProvider = labelProvider;
          YAxis2.LabelProvider = labelProvider;
        }
        else {
          var labelProvider = new DoubleLabelProvider("0.00000000000000000");
          YAxis.LabelProvider = labelProvider;
          YAxis2.LabelProvider = labelProvider;
        }
        OnPropertyChanged("IsMaxPrecision");
      }
    }

    public bool IsYAxesAutoRange => !IsYAxesFixedRange;

    /// <summary>
    /// Fixed mode pins both Y axes to -1..1 and stops autoranging, while auto mode ranges each axis
    /// once to its data. Both this property and the inverse IsYAxesAutoRange raise change notices.
    /// </summary>
    public bool IsYAxesFixedRange {
      get => _isYAxesFixedRange;
      set {
        _isYAxesFixedRange = value;
        if (value) {
          YAxis.AutoRange = AutoRange.Never;
          YAxis2.AutoRange = AutoRange.Never;
          YAxis.VisibleRange = _defaultYVisibleRange;
          YAxis2.VisibleRange = _defaultYVisibleRange;
        }
        else {
          YAxis.AutoRange = AutoRange.Once;
          YAxis2.AutoRange = AutoRange.Once;
        }
        OnPropertyChanged("IsYAxesFixedRange");
        OnPropertyChanged("IsYAxesAutoRange");
      }
    }

    /// <summary>
    /// Stops the countdown and WAV capture if one is running. Clearing _isHubConnected disables
    /// Resume, and it disables Rec unless a recording is already started.
    /// </summary>
    public void OnEventHandler(SensorHubDisconnectedEvent e) {
      if (IsRecording) {
        _audioRecordingTimer.Stop();
        IsRecording = false;
      }
      _isHubConnected = false;
    }

    #region Commands
    private void AudioRecordingTimer_Tick(object sender, EventArgs e) {
      // The prefix decrement lowers the remaining time once per tick. Reaching 0 ends capture but
      // leaves RecordingStarted true, so Save stays available.
      if (--RecordingRemainingTimeSetter == 0) {
        Logger.info("Recording stopped due to time limit.");
        _audioRecordingTimer.Stop();
        IsRecording = false;
      }
    }

    public ICommand RecSaveCommand => new DelegateCommand(() => {
      if (_recordingStarted) {
        foreach (var chart in _parent.Documents.Where(c => !c.GetType().IsSubclassOf(typeof(ChartViewModel)))) {
          chart.Pause();
        }
        Logger.info("Recording stopped");
        IsRecording = false;
        RecordingStarted = false;
        _audioRecordingTimer.Stop();
        var dialog = new SaveFileDialog {
          Filter = "Wav file (*.wav)|*.wav"
        };
        // Save is called only when the dialog returns true.
        if (dialog.ShowDialog() == true) {
          _wave.Save(dialog.FileName);
        }
      }
      else {
        foreach (var chart in _parent.Documents.Where(c => !c.GetType().IsSubclassOf(typeof(ChartViewModel)))) {
          chart.Clear();
          chart.UnPause();
        }
        Logger.info("Recording started");
        // RecordingStarted first resets the countdown to the maximum and starts a new timer, and
        // then IsRecording turns on WAV capture.
        RecordingStarted = true;
        IsRecording = true;
      }
    }, () => CanRecord);

    public ICommand PauseResumeCommand => new DelegateCommand(() => {
      if (IsRecording) {
        Logger.info("Recording paused");
        IsRecording = false;
        _audioRecordingTimer.Stop();
      }
      else {
        // Resume is ignored once the countdown reaches zero, so a finished recording can only be
        // saved.
        if (RecordingRemainingTimeSetter != 0) {
          Logger.info("Recording resumed");
          _audioRecordingTimer.Start();
          IsRecording = true;
        }
      }
    }, () => CanResume);

    public bool RecordingStarted {
      get => _recordingStarted;
      set {
        if (value) {
          RecordingRemainingTimeSetter = _maximumRecordingTime;
          // Each started recording gets a new one-second timer on the application dispatcher, so
          // ticks run on the UI thread.
          _audioRecordingTimer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal,
            AudioRecordingTimer_Tick, System.Windows.Application.Current.Dispatcher);
          _audioRecordingTimer.Start();
        }
        else {
          _audioRecordingTimer.Stop();
        }
        _recordingStarted = value;
        OnPropertyChanged("RecordingStarted");
        OnPropertyChanged("MaximumRecordingTimeTextVisibility");
        OnPropertyChanged("RecSaveText");
        OnPropertyChanged("RecordingInfoText");
      }
    }

    /// <summary>
    /// Rec stays enabled after a disconnect when a recording is already started, so Save remains
    /// reachable.
    /// </summary>
    private bool CanRecord => _recordingStarted || _isHubConnected;

    private bool CanResume => _isHubConnected;

    public bool IsRecording {
      // Backed by _wave.IsRecording, which also gates AddSamples in SensorBinaryDataReceived.
      get => _wave.IsRecording;
      set {
        _wave.IsRecording = value;
        OnPropertyChanged("IsRecording");
        OnPropertyChanged("PauseResumeText");
        OnPropertyChanged("RecordingInfoText");
      }
    }

    public int MaximumRecordingTime {
      get => _maximumRecordingTime;
      set {
        _maximumRecordingTime = value;
        OnPropertyChanged("MaximumRecordingTime");
        OnPropertyChanged("MaximumRecordingTime");
      }
    }

    public string RecSaveText => !RecordingStarted ? "Rec" : "Save";

    public string PauseResumeText => !IsRecording ? "Resume" : "Pause";

    public string RecordingInfoText {
      get {
        if (!RecordingStarted)
          return string.Empty;
        if (RecordingRemainingTimeSetter == 0)
          return "Recording finished. Please save.";
        return IsRecording ? "Recording in progress" : "Recording paused";
      }
    }

    /// <summary>
    /// Raises change notices for RecordingElapsedTime and RemainingTimeText, since both derive from
    /// the remaining seconds.
    /// </summary>
    private int RecordingRemainingTimeSetter {
      get => _recordingRemainingTime;
      set {
        _recordingRemainingTime = value;
        OnPropertyChanged("RecordingElapsedTime");
        OnPropertyChanged("RemainingTimeText");
      }
    }

    /// <summary>
    /// With a 300-second limit and 295 remaining, elapsed is 5.
    /// </summary>
    public int RecordingElapsedTime => _maximumRecordingTime-_recordingRemainingTime;

    /// <summary>
    /// Formats seconds as minutes and two-digit seconds, so 125 gives 2:05.
    /// </summary>
    public string RemainingTimeText => TimeSpan.FromSeconds(_recordingRemainingTime).ToString("m\\:ss");

    /// <summary>
    /// Builds a phrase from the limit in seconds. 300 gives "is 5 minutes.", 90 gives "is 1 minute
    /// and 30 seconds.", 61 gives "is 1 minute and 1 second." and 45 gives "is 45 seconds."
    /// </summary>
    public string MaximumRecordingTimeText {
      get {
        string result = "is";
        if (_maximumRecordingTime >= 60) {
          if (_maximumRecordingTime < 120)
            result += " 1 minute";
          else
            result += " " + (_maximumRecordingTime / 60) + " minutes";
          if (_maximumRecordingTime % 60 != 0)
            result += " and";
        }
        if (_maximumRecordingTime % 60 != 0) {
          result += " " + (_maximumRecordingTime % 60) + " second";
          if (_maximumRecordingTime % 60 > 1) {
            result += "s";
          }
        }
        result += ".";
        return result;
      }
    }

    /// <summary>
    /// Hidden while a recording is started, and the RecordingStarted setter raises this property's
    /// change notice.
    /// </summary>
    public bool MaximumRecordingTimeTextVisibility => !RecordingStarted;

    #endregion Commands
  }
}
