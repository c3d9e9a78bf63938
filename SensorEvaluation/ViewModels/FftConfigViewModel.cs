/*
 * Holds the FFT settings a chart uses and computes a windowed, averaged magnitude spectrum in dB.
 * Window coefficients are precomputed for the current size and recomputed whenever the size or the
 * window changes. Those setters and Fft all lock on this instance, so a frame is never computed
 * with coefficients from another size. Fft keeps the previous averaged spectrum in _oldY and
 * blends each new one into it by AveragingFactor. The sensor and value-type selection drives
 * ValueTypes, the descriptor Id charts filter on, and the sample rate behind the frequency axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Models;
using System.Collections.Concurrent;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    ///     Represents the FFT configuration view.
    /// </summary>
    public class FftConfigViewModel : ViewModelBase
    {
        #region constants

        private const int DEFAULT_FFT_SIZE = 4096;

        /// <summary>
        /// Keys are the names offered through WindowFunctions; SelectedWindowFunction indexes this
        /// table, so a name not in it throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, WindowFunctionDelegate> WindowFunctionDictionary = new Dictionary<string, WindowFunctionDelegate>
        {
            ["Bartlett"] = Window.Bartlett,
            ["BartlettHann"] = Window.BartlettHann,
            ["Blackman"] = Window.Blackman,
            ["BlackmanHarris"] = Window.BlackmanHarris,
            ["BlackmanNuttall"] = Window.BlackmanNuttall,
            ["Cosine"] = Window.Cosine,
            ["CosinePeriodic"] = Window.CosinePeriodic,
            ["Dirichlet"] = Window.Dirichlet,
            ["FlatTop"] = Window.FlatTop,
            ["Hamming"] = Window.Hamming,
            ["HammingPeriodic"] = Window.HammingPeriodic,
            ["Hann"] = Window.Hann,
            ["HannPeriodic"] = Window.HannPeriodic,
            ["Lanczos"] = Window.Lanczos,
            ["LanczosPeriodic"] = Window.LanczosPeriodic,
            ["Nuttall"] = Window.Nuttall,
            ["Triangular"] = Window.Triangular
        };

        #endregion constants

        #region member variables

        private WindowFunctionDelegate _windowFunction;
        /// <summary>
        /// Window coefficients for _fftSize samples, multiplied into the input samples by Fft.
        /// </summary>
        private double[] _windowFunctionResult;
        private string _selectedWindowFunction = "Hann";

        private int _fftSize = DEFAULT_FFT_SIZE;

        private Sensor _selectedSensor;

        private int _averagingFactor;

        private int _sampleRate;

        /// <summary>
        /// Previous averaged spectrum of fftSize/2 dB values; a newly allocated array is all zeros,
        /// which Fft treats as having no history.
        /// </summary>
        private double[] _oldY;

        private ISensorHubManager _sensorHubManager;

        private string[] _valueTypes;
        private string _selectedValueType;

        #endregion member variables

        #region constructor

        /// <summary>
        ///     Initializes a new instance of the FftConfigViewModel class.
        /// </summary>
        /// <param name="sensorHubManager">An instance of the SensorHubManager.</param>
        public FftConfigViewModel(ISensorHubManager sensorHubManager)
        {
            _sensorHubManager = sensorHubManager;

            // The delegate must be set before its coefficients are computed; the field
            // initializers supply the "Hann" name and a size of 4096.
            _windowFunction = WindowFunctionDictionary[SelectedWindowFunction];
            _windowFunctionResult = _windowFunction(_fftSize);

            AveragingFactor = 5;
        }

        #endregion constructor

        #region properties

        /// <summary>
        ///     Gets or sets the FFT size.
        /// </summary>
        public int FftSize
        {
            get { return _fftSize; }
            set
            {
                lock (this)
                {
                    _fftSize = value;
                    _windowFunctionResult = _windowFunction(_fftSize);
                }

                OnPropertyChanged("FftSize");
            }
        }

        /// <summary>
        ///     Gets the available FFT sizes.
        /// </summary>
        public static IEnumerable<int> FftSizes { get; } = new[] { 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768 };

        /// <summary>
        ///     Gets the available window functions.
        /// </summary>
        public static IEnumerable<string> WindowFunctions => WindowFunctionDictionary.Keys;

        /// <summary>
        ///     Gets the available averaging factors.
        /// </summary>
        public static IEnumerable<int> AveragingFactors => new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        /// <summary>
        ///     Gets or sets the window function to use.
        /// </summary>
        public string SelectedWindowFunction
        {
            get { return _selectedWindowFunction; }
            set
            {
                lock (this)
                {
                    _selectedWindowFunction = value;
                    _windowFunction = WindowFunctionDictionary[_selectedWindowFunction];
                    _windowFunctionResult = _windowFunction(_fftSize);
                }

                OnPropertyChanged("SelectedWindowFunction");
            }
        }

        /// <summary>
        ///     Calculates a FFT.
        /// </summary>
        /// <param name="x">The x-axis, which will be set to the frequency range.</param>
        /// <param name="y">The y-axis, which will be set to the power level.</param>
        internal void Fft(ref double[] x, ref double[] y)
        {
            // Windows the first x.Length samples of y, so callers pass both arrays with FftSize
            // elements. FftSizes lists only powers of two, which Radix2Forward requires. With
            // AsymmetricScaling the forward transform is unscaled, so each magnitude is divided by
            // _fftSize before it is converted to dB.
            lock (this)
            {
                var fftValues = new Complex32[x.Length];

                for (int i = 0; i < fftValues.Length; i++)
                {
                    fftValues[i] = new Complex32(
                        (float)(y[i] * _windowFunctionResult[i]), 0);
                }
                MathNet.Numerics.IntegralTransforms.Fourier.Radix2Forward(fftValues, FourierOptions.AsymmetricScaling);

                // Bin frequencies for the lower half only: at 48000 Hz and size 4096 the spacing
                // is 48000/4096 ≈ 11.72 Hz, so x runs from 0 to about 23988 Hz over 2048 points.
                x = MathNet.Numerics.IntegralTransforms.Fourier.FrequencyScale(_fftSize, SampleRate).Take(_fftSize / 2).ToArray();

                // Resets the history when the spectrum length changes; at this point y.Length is
                // still the input length.
                if (_oldY == null || _oldY.Length != y.Length / 2)
                {
                    _oldY = new double[y.Length / 2];
                }

                // Computes 20·log10(magnitude / size): a magnitude equal to the size gives 0 dB, a
                // tenth of it gives -20 dB, and zero gives negative infinity. Take uses the input
                // length, so y is halved to match x.
                y = fftValues.Select((e, i) => 20 * Math.Log10(((double)e.Magnitude / _fftSize))).Take(y.Length / 2).ToArray();

                try
                {
                    // a silent frame's history (-infinity dB) is not averaged but replaced
                    if (!double.IsInfinity(_oldY[0]) && Convert.ToInt32(_oldY[0]) != 0)
                    {
                        // Exponential average: with factor 5, a stored -60 dB and a new -40 dB
                        // give (-60·4 + -40)/5 = -56 dB, while factor 1 keeps the new value alone.
                        // The condition above rounds _oldY[0] to an integer, so a first bin
                        // between -0.5 and 0.5 dB also skips averaging.
                        for (int i = 0; i < y.Length; i++)
                        {
                            y[i] = ((_oldY[i] * (_averagingFactor - 1)) + y[i]) / _averagingFactor;
                        }
                    }

                    // Stores the averaged result as history for the next frame; the BlockCopy
                    // count is in bytes.
                    Buffer.BlockCopy(y, 0, _oldY, 0, _oldY.Length * sizeof(double));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Sets SampleRate from the selected value type. Names starting with "Sound" use 48000.
        /// Pressure and Altitude read the sensor mode "prs_mr", Temperature reads "temp_mr", and
        /// any other name looks for a mode whose command is empty. The mode's CurrentValue is
        /// parsed with the invariant culture and truncated, so "12.5" gives 12. The SampleRate
        /// setter then throws NotSupportedException for any result outside 1 to 96000.
        /// </summary>
        public void UpdateSampleRate()
        {
            if (_selectedValueType.StartsWith("Sound"))
            {
                SampleRate = 48000;
            }
            else
            {
                string rateId = _selectedValueType == "Pressure" || _selectedValueType == "Altitude" ? "prs_mr"
                        : _selectedValueType == "Temperature" ? "temp_mr" : "";
                string rateString = _sensorHubManager.SensorHub.GetSensor(SelectedSensor.Id).Modes.FirstOrDefault(mode => mode.Command == rateId).CurrentValue;
                SampleRate = (int)double.Parse(rateString, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A new list is built from the hub on every read.
        /// </summary>
        public IEnumerable<Sensor> Sensors => _sensorHubManager.SensorHub.GetAllSensors().ToList();

        /// <summary>
        /// Setting a sensor rebuilds ValueTypes from its descriptor names, in descriptor order;
        /// SelectedValueType is left unchanged.
        /// </summary>
        public Sensor SelectedSensor
        {
            get { return _selectedSensor; }
            set
            {
                _selectedSensor = value;
                string[] sensorValueNames = new string[_selectedSensor.DataDescriptors.Count];
                int index = 0;
                foreach (DataDescriptor d in _selectedSensor.DataDescriptors)
                {
                    sensorValueNames[index++] = d.Name;
                }
                ValueTypes = sensorValueNames;
                
                OnPropertyChanged("SelectedSensor");
            }
        }

        public string[] ValueTypes
        {
            get { return _valueTypes; }
            set
            {
                _valueTypes = value;
                OnPropertyChanged("ValueTypes");
            }
        }

        public string SelectedValueType
        {
            get { return _selectedValueType; }
            set
            {
                // Null is ignored, which covers a FirstOrDefault that found no matching name. A
                // real value updates the sample rate before the change is announced, so for
                // non-sound values SelectedSensor must already be set.
                if (value == null) return;
                _selectedValueType = value;
                UpdateSampleRate();
                OnPropertyChanged("SelectedValueType");
            }
        }

        /// <summary>
        /// Maps the selected display name back to its descriptor Id, or null when no descriptor has
        /// that name. Reading it with no sensor selected throws, so callers check SelectedSensor
        /// first.
        /// </summary>
        public string FftValueIdentifer => SelectedSensor.DataDescriptors.Find(d => d.Name.Equals(SelectedValueType))?.Id;

        /// <summary>
        ///     Gets or sets the averaging factor.
        /// </summary>
        public int AveragingFactor
        {
            get { return _averagingFactor; }
            set
            {
                _averagingFactor = value;
                OnPropertyChanged("AveragingFactor");
            }
        }

        /// <summary>
        ///     Gets or sets the sample rate.
        /// </summary>
        int SampleRate
        {
            get { return _sampleRate; }
            set
            {
                if (value <= 0 || value > 96000)
                {
                    throw new NotSupportedException("Samplerate is out of supported range");
                }

                _sampleRate = value;
            }
        }
        #endregion properties
    }
}
