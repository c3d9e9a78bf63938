/*
 * Shows a live frequency spectrum of one sensor value on a log-frequency chart, with a red
 * max-hold trace and a yellow snapshot trace. The constructor builds the axes and three series,
 * then subscribes to the hub's binary and numeric data events. Both handlers append samples to one
 * shared buffer. Once the buffer holds FftConfig.FftSize samples, ProcessFft hands a frame to
 * FftConfig.Fft and redraws the series. FftConfig holds the selected sensor, value, window, size
 * and averaging, so this chart only collects samples and keeps the max and snapshot state. The
 * handlers stay attached until a RemoveChartInDock event for this instance detaches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using EventAggregator;
using SciChart.Charting;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Data.Model;
using SensorEvaluation.Business;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Views;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    ///     Represents a FFT graph for a sensor.
    /// </summary>
    public sealed class FftChartViewModel : ChartViewModel, ISubscriber<RemoveChartInDock>
    {
        #region member variables

        /// <summary>
        /// Decodes the hub's binary packets as 24-bit audio into separate left and right sample
        /// arrays.
        /// </summary>
        private readonly AudioDecoder _audioDecoder = new AudioDecoder(bitDepth: AudioBitDepth.DEPTH_24_BIT);

        private readonly SensorItem _sensorItem;
        private readonly SensorItem _maxItem;
        private readonly SensorItem _snapshotItem;

        /// <summary>
        /// Per-bin running maximum of the dB spectrum; reallocated whenever the spectrum length
        /// changes, for example after a new FFT size is chosen.
        /// </summary>
        private double[] _maxValues;
        /// <summary>
        /// Set by SnapshotCommand and cleared once the next processed frame has been copied into
        /// the snapshot series.
        /// </summary>
        private bool _doSnapShot;

        /// <summary>
        /// Samples collected since the last FFT; filled by both data handlers and replaced with an
        /// empty list after each frame.
        /// </summary>
        private List<double> _fftInput = new List<double>();

        #endregion member variables

        #region constructor

        /// <summary>
        ///     Initializes a new instance of the FftChartViewModel class.
        /// </summary>
        public FftChartViewModel(DataDescriptor dd, ISensorHubManager sensorHubManager) : base(dd, sensorHubManager)
        {
            // If the sensor with Id "5" still has fewer than two data descriptors, its "s"
            // descriptor is replaced by "sl" and "sr" copies named with " left ch" and " right
            // ch", so each channel can be picked on its own. Since the sensor had at most one
            // descriptor before, it holds exactly two afterwards, and the condition no longer
            // holds for it.
            Sensor s = sensorHubManager.SensorHub.GetAllSensors().ToList().FirstOrDefault(s1 => s1.Id == "5");
            if (s != null && s.DataDescriptors.Count < 2)
            {
                DataDescriptor soundSource = s.DataDescriptors.FirstOrDefault(d => d.Id == "s");

                if (soundSource == null)
                {
                    // Reached when the sensor has no descriptor with Id "s", including when it has
                    // no descriptors at all.
                    throw new Exception("Could not find sound data descriptor");
                }

                s.DataDescriptors.Add(new DataDescriptor(soundSource.Id + "l", soundSource.Name + " left ch", soundSource.Type, soundSource.Unit));
                s.DataDescriptors.Add(new DataDescriptor(soundSource.Id + "r", soundSource.Name + " right ch", soundSource.Type, soundSource.Unit));
                s.DataDescriptors.Remove(soundSource);
            }

            FftConfig = new FftConfigViewModel(sensorHubManager);

            XAxis.AxisTitle = "Frequency (Hz)";

            ControlContent = new FrequencyBaseChartControl();

            // Log axis starting at 10 Hz to 24 kHz; the upper limit equals half the 48000 Hz rate
            // UpdateSampleRate sets for sound values, while AutoRange.Always lets the range follow
            // the data.
            XAxis = new LogarithmicNumericAxis
            {
                LabelProvider = new FrequencyLabelProvider(),
                ScientificNotation = ScientificNotation.LogarithmicBase,
                LogarithmicBase = 10,
                VisibleRange = new DoubleRange(10, 24000),
                GrowBy = new DoubleRange(0.1, 0.1),
                AutoRange = AutoRange.Always,
                DrawMajorBands = true
            };

            // Fixed range of -140 to 0 dB: FftConfig.Fft divides magnitudes by the FFT size, so a
            // bin whose magnitude equals the size lands at 0 dB.
            YAxis = new NumericAxis
            {
                DrawMajorTicks = false,
                DrawMinorGridLines = false,
                DrawMinorTicks = false,
                AutoRange = AutoRange.Never,
                VisibleRange = new DoubleRange(-140, 0),
                GrowBy = new DoubleRange(0.1, 0.1)
            };

            _sensorItem = new SensorItem()
            {
                ChartItem = NewChartItem("FFT", Colors.DeepSkyBlue)
            };
            _maxItem = new SensorItem()
            {
                ChartItem = NewChartItem("FFT Max", Colors.Red)
            };
            _snapshotItem = new SensorItem()
            {
                ChartItem = NewChartItem("Snapshot", Colors.Yellow)
            };

            ChartSeries.Add(_sensorItem.ChartItem.ChartSeries);
            ChartSeries.Add(_maxItem.ChartItem.ChartSeries);
            ChartSeries.Add(_snapshotItem.ChartItem.ChartSeries);

            sensorHubManager.SensorBinaryDataReceived += SensorBinaryDataReceived;
            sensorHubManager.SensorDataReceived += SensorDataReceived;

            CanClose = true;

            IsCoexModeVisible = false;

            EventAggregator.EventAggregator.Instance.PublishEvent(new IsCoexModeAvailable());
        }

        /// <summary>
        /// Handles binary audio packets. With no sensor chosen, a packet only selects sensor "5"
        /// and is dropped. With no value chosen, the next packet only selects the first value type
        /// whose name starts with "Sound" and is also dropped. Samples are collected from the
        /// packet after that. Packets are also ignored while paused, or when the chosen value's Id
        /// does not start with "s".
        /// </summary>
        private void SensorBinaryDataReceived(object sender, ISensorData<byte[]> sensorData)
        {
            if (_sensorItem == null || IsPaused)
            {
                return;
            }

            if (FftConfig.SelectedSensor == null)
            {
                FftConfig.SelectedSensor = FftConfig.Sensors.FirstOrDefault(s => s.Id.Equals("5"));
                return;
            }

            if (FftConfig.FftValueIdentifer == null)
            {
                FftConfig.SelectedValueType = FftConfig.ValueTypes.FirstOrDefault(s => s.StartsWith("Sound"));
                return;
            }

            if (!FftConfig.SelectedSensor.Id.Equals("5") || !FftConfig.FftValueIdentifer.StartsWith("s")) // the sound source, or its left or right channel
            {
                return;
            }

            // The whole packet is decoded, but only the channels named in the selected value type
            // are kept below.
            AudioSamples samples = _audioDecoder.Decode(sensorData.GetData());

            // The channel is chosen by the value type's display name: with the split descriptors,
            // " left ch" takes SamplesLeft and " right ch" takes SamplesRight. A name containing
            // neither adds nothing, so no frame is ever produced.
            if (FftConfig.SelectedValueType.Contains("left"))
            {
                _fftInput.AddRange(samples.SamplesLeft);
            }

            if (FftConfig.SelectedValueType.Contains("right"))
            {
                _fftInput.AddRange(samples.SamplesRight);
            }

            // One packet can push the buffer past FftSize; ProcessFft keeps only the first FftSize
            // samples and discards the rest.
            if (_fftInput.Count >= FftConfig.FftSize)
            {
                ProcessFft(FftConfig.FftSize);
            }
        }

        /// <summary>
        /// Runs one frame. x starts as fftSize zeros, and y is the buffer truncated to fftSize, so
        /// 4100 buffered samples with size 4096 keep the first 4096. FftConfig.Fft replaces both
        /// arrays with fftSize/2 frequencies and dB values, which then become the live series.
        /// </summary>
        private void ProcessFft(int fftSize)
        {
            double[] x = new double[fftSize];
            double[] y = _fftInput.ToArray();
            Array.Resize(ref y, fftSize);

            FftConfig.Fft(ref x, ref y);

            //recreate the series
            _sensorItem.ChartItem.DataSeries.Clear();
            _sensorItem.ChartItem.DataSeries.Append(x, y);

            if (_doSnapShot)
            {
                _snapshotItem.ChartItem.DataSeries.Clear();
                _snapshotItem.ChartItem.DataSeries.Append(x, y);
                _doSnapShot = false;
            }

            // Max hold restarts from the current frame when there is no history, the length
            // changed or the max series was emptied. Otherwise each bin keeps the larger value: a
            // stored -60 dB and a new -45 dB give -45 dB. The series is redrawn only if some bin
            // rose.
            bool doUpdateMaxValues = false;
            if (_maxValues == null || _maxValues.Length == 0 || _maxValues.Length != y.Length || _maxItem.ChartItem.DataSeries.Count == 0)
            {
                _maxItem.ChartItem.DataSeries.Clear();
                _maxValues = new double[y.Length];
                // BlockCopy counts bytes, hence the sizeof(double) factor; copying keeps
                // _maxValues independent of the y array.
                Buffer.BlockCopy(y, 0, _maxValues, 0, y.Length * sizeof(double));
                _maxItem.ChartItem.DataSeries.Append(x, y);
            }
            else
            {
                for (int i = 0; i < _maxValues.Length; i++)
                {
                    if (_maxValues[i] < y[i])
                    {
                        _maxValues[i] = y[i];
                        doUpdateMaxValues = true;
                    }
                }
            }

            if (doUpdateMaxValues)
            {
                _maxItem.ChartItem.DataSeries.Clear();
                _maxItem.ChartItem.DataSeries.Append(x, _maxValues);
            }

            // A fresh list starts the next frame, so consecutive frames never share samples.
            _fftInput = new List<double>();

        }

        /// <summary>
        /// Handles numeric samples and buffers only values whose sensor Id and data Id match the
        /// current selection. Before each frame the sample rate is read again, since for these
        /// values it comes from the sensor's current mode setting.
        /// </summary>
        private void SensorDataReceived(object sender, ISensorData<double> sensorData)
        {
            if (_sensorItem == null || IsPaused)
            {
                return;
            }

            if (FftConfig.SelectedSensor == null || !FftConfig.SelectedSensor.Id.Equals(sensorData.GetId()))
            {
                return;
            }

            if (FftConfig.FftValueIdentifer == null || !FftConfig.FftValueIdentifer.Equals(sensorData.GetDataId()))
            {
                return;
            }

            _fftInput.Add(sensorData.GetData());

            if (_fftInput.Count >= FftConfig.FftSize)
            {
                FftConfig.UpdateSampleRate();
                ProcessFft(FftConfig.FftSize);
            }
        }

        /// <summary>
        ///     Stops taking the hub's data once this chart's document is closed.
        /// </summary>
        public void OnEventHandler(RemoveChartInDock e)
        {
            // Only the instance being closed detaches; other FFT charts receiving the same event
            // keep their handlers.
            if (e.ChartViewModel == this)
            {
                SensorHubManager.SensorBinaryDataReceived -= SensorBinaryDataReceived;
                SensorHubManager.SensorDataReceived -= SensorDataReceived;
            }
        }

        #endregion constructor

        #region commands

        /// <summary>
        ///     Gets the SnapshotCommand.
        /// </summary>
        public ICommand SnapshotCommand => new DelegateCommand(() => { _doSnapShot = true; });

        #endregion commands

        #region properties

        /// <summary>
        ///     Gets or sets the FftConfigViewModel.
        /// </summary>
        public FftConfigViewModel FftConfig { get; set; }

        #endregion properties

        /// <summary>
        ///     Class for formatting the x-axis (frequency range) labels.
        /// </summary>
        private class FrequencyLabelProvider : NumericLabelProvider
        {
            /// <summary>
            ///     Formats the label of the visible range.
            /// </summary>
            /// <param name="dataValue">The value to show.</param>
            /// <returns>A formatted string with the given value.</returns>
            public override string FormatLabel(IComparable dataValue) => doubleToHz(Convert.ToDouble(dataValue), "0.###");

            /// <summary>
            ///     Formats the label of the displayed cursor.
            /// </summary>
            /// <param name="dataValue">The value to show.</param>
            /// <returns>A formatted string with the given value.</returns>
            public override string FormatCursorLabel(IComparable dataValue) => doubleToHz(Convert.ToDouble(dataValue), "0.000");

            /// <summary>
            ///     Converts the given value from Hz to corresponding value and unit.
            /// </summary>
            /// <param name="value">The value to convert.</param>
            /// <param name="format">Number formatting.</param>
            /// <returns>A formatted string with the given value and unit.</returns>
            private string doubleToHz(double value, string format = "0.000")
            {
                // Picks the unit by magnitude. With "0.###", 999 gives "999 Hz" and 1500 gives
                // "1.5 kHz"; cursor labels use "0.000", so 1500 there gives "1.500 kHz".
                if (value < 1000)
                {
                    return value.ToString(format) + " Hz";
                }
                else if (value < 1000000)
                {
                    return (value / 1000).ToString(format) + " kHz";
                }
                else
                {
                    return (value / 1000000).ToString(format) + " MHz";
                }
            }
        }
    }
}
