/*
 * Holds one audio channel's slider state: a committed value (FinalValue) and a live drag value,
 * both bounded by Minimum and Maximum. A value committed through the FinalValue setter, the Enter
 * command or ValueString invokes the callback unless NotUpdate was set, and asks the parent to
 * re-evaluate IsAllSet. Dragging clears the parent's matching preset flag and stores the value
 * after conversion by AudioManagerExtension.ConvertDbToRealdbValue.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.ApplicationLayer.Audio;

namespace SensorEvaluation.ViewModels
{
    public class AudioSettingsSliderViewModel : ViewModelBase
    {
        private readonly string _unit;
        private double _finalValue;
        private readonly AudioSettingsViewModel _parent;
        private readonly Action<AudioSettingsSliderViewModel> _onValueChanged;
        private double _dragValue;
        private ISensorHubManager _sensorHubManager;


        public AudioSettingsSliderViewModel(AudioSettingsViewModel parent, ISensorHubManager shm, string channelName, int pos, int port, double min, double max, double step, string unit, Action<AudioSettingsSliderViewModel> onValueChanged)
        {
            _unit = unit;
            ChannelName = channelName;
            Port = port;
            Position = pos;
            // For example, port 1 and pos 2 give "XA1" and "MIC2".
            PortName = "XA" + port;
            MicName = "MIC" + pos;
            Minimum = min;
            Maximum = max;
            Step = step;
            _onValueChanged = onValueChanged;
            _parent = parent;
            _sensorHubManager = shm;
            EnterCommand = new DelegateCommand<object>(OnEnter);
        }

        public string ChannelName { get; }

        public string PortName { get; set; }

        public int Port { get; }

        public int Position { get; }

        private void OnEnter(object param)
        {
            // Text that does not parse with the current culture leaves FinalValue unchanged.
            if (double.TryParse(param.ToString(), out double value))
            {
                FinalValue = value;
            }
        }

        /// <summary>
        /// Suppresses the callback for only the next FinalValue assignment, and that assignment
        /// resets it even when the value is rejected as out of range.
        /// </summary>
        public bool NotUpdate { get; set; }

        public bool ValueKnown { get; set; }

     
        public ICommand EnterCommand { get; }

        public double Minimum { get; }

        public double Maximum { get; }

        public double Step { get; }

        public string MicName { get; }

        public double FinalValue
        {
            get => _finalValue;
            set
            {
                // The flag is captured before it is cleared, so this assignment still honours it.
                var notUpdate = NotUpdate;
                if (NotUpdate)
                {
                    NotUpdate = false;
                }

                // ValueKnown turns true on any assignment, including one rejected just below.
                if (!ValueKnown)
                {
                    ValueKnown = true;
                    OnPropertyChanged(nameof(ValueKnown));
                }

                // An out-of-range value is dropped with no callback, parent refresh or
                // notifications.
                if (value < Minimum || value > Maximum)
                {
                    return;
                }

                _finalValue = value;
                // Writing the field directly syncs the drag position without the preset clearing
                // and conversion that the DragValue setter performs.
                _dragValue = value;
                if (!notUpdate)
                {
                    _onValueChanged?.Invoke(this);
                }

                _parent.OnPropertyChanged(nameof(_parent.IsAllSet));

                OnPropertyChanged(nameof(FinalValue));
                OnPropertyChanged(nameof(ValueString));
                OnPropertyChanged(nameof(DragValue));
                OnPropertyChanged(nameof(DragValueUnit));
            }
        }

        public double RealValue
        {
            get
            {
                // Rounds to as many decimals as Step has: Step 0.5 splits into "0" and "5", giving
                // one decimal, so FinalValue 3.27 returns 3.3; Step 1 has no '.' and gives zero
                // decimals.
                var stepParts = Step.ToString(CultureInfo.InvariantCulture).Split('.');
                return Math.Round(FinalValue, stepParts.Length > 1 ? stepParts[1].Length : 0);
            }
        }

        public double DragValue
        {
            get => _dragValue;
            set
            {
                // The range is checked on the raw value; the converted result is stored without a
                // further check.
                if (value < Minimum || value > Maximum)
                {
                    return;
                }

                // Moving a slider by hand cancels its preset: digital gain, analog gain, or
                // otherwise both stereo presets.
                if (ChannelName == "GainDigital")
                {
                    if(_parent.PresetDigitalGain) _parent.PresetDigitalGain = false;
                }else if (ChannelName == "GainAnalog")
                {
                    if (_parent.PresetAnalogGain) _parent.PresetAnalogGain = false;
                }
                else
                {
                    if(_parent.PresetStereoXa1) _parent.PresetStereoXa1 = false;
                    if(_parent.PresetStereoXa2) _parent.PresetStereoXa2 = false;
                }
                    
                _dragValue = AudioManagerExtension.ConvertDbToRealdbValue(_sensorHubManager, ChannelName, value);
                OnPropertyChanged(nameof(DragValue));
                OnPropertyChanged(nameof(DragValueUnit));
            }
        }

        /// <summary>
        /// The unit is appended with no separator: 12.34 with unit "dB" shows "12.3dB".
        /// </summary>
        public string DragValueUnit => DragValue.ToString("0.0") + _unit;

        

        public string ValueString
        {
            // Shows one decimal, while FinalValue keeps full precision.
            get => FinalValue.ToString("0.0");
            set
            {
                if (double.TryParse(value, out var doubleValue))
                {
                    FinalValue = doubleValue;
                }
            }
        }
    }
}
