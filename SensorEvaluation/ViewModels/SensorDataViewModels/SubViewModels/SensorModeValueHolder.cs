/*
 * Each instance drives one mode line of a sensor card. The hub's reported value enters through
 * CurrentModeValue, and the user's choice enters through SelectedModeItem. Only a user choice that
 * differs from the reported value and passes IsWithinLimits is published; limits apply only while
 * the text box is shown. The coex answer to IsCoexModeAvailable works only after
 * InitEventAggregator has subscribed the instance. AsyncApplyMode and AsyncGetAllModes call
 * SensorHubManager directly, so it must be set before either is used.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using EventAggregator;
using SensorEvaluation.Communications.ApplicationLayer;

namespace SensorEvaluation.ViewModels.SensorDataViewModels.SubViewModels
{
    /// <summary>
    /// A mode of a sensor card, shown as a choice of values or as a text box within the mask's limits.
    /// Choosing a value other than the current one publishes SensorSetMode.
    /// </summary>
    public class SensorModeValueHolder : ViewModelBase, ISubscriber<IsCoexModeAvailable>
    {
        /// <summary>
        /// The two fields differ only while a user choice is pending; CurrentModeValue writes both
        /// at once to bring the selection back in line with the hub.
        /// </summary>
        private string _selectedModeItem;
        private string _currentModeValue;
        private ObservableCollection<string> _modeOptions = new ObservableCollection<string>();
        private Visibility _soundOptionsVisibility;
        private Visibility _textBoxVisibility;
        private Visibility _modeOptionVisibility;
        /// <summary>
        /// Starts true, so the mode can be edited until something sets it otherwise.
        /// </summary>
        private bool _isEnable = true;
        private string _textBoxToolTip;
        /// <summary>
        /// The limits are stored as invariant-culture strings; null means no limit on that side.
        /// </summary>
        private string _minValue;
        private string _maxValue;
        private string _resMessage;

        public ISensorHubManager SensorHubManager { get; set; }

        public string Command { get; set; }

        public string ModeName { get; set; }

        public string SensorId { get; set; }

        public int PortId { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// The value chosen in the view; a new value within the limits is published as SensorSetMode.
        /// </summary>
        public string SelectedModeItem
        {
            get => _selectedModeItem;
            set
            {
                _selectedModeItem = value;
                OnPropertyChanged(nameof(SelectedModeItem));
                // Until the hub has reported a value (CurrentModeValue is null), a choice is
                // stored and shown but never published. Re-choosing the current value also sends
                // nothing and leaves ResMessage as it was.
                if (value == null || CurrentModeValue == null || value == CurrentModeValue)
                {
                    return;
                }

                // A refused choice stays selected in the view. For example, "150" with limits 0
                // and 100 gives "150 is out of [0:100]", and no event is sent.
                if (!IsWithinLimits(value))
                {
                    ResMessage = $"{value} is out of [{MinValue}:{MaxValue}]";
                    return;
                }

                // Clears any earlier refusal or failure before publishing, so a failure reported
                // later is not mixed with a stale one.
                ResMessage = string.Empty;
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorSetMode
                {
                    PortId = PortId,
                    SensorId = SensorId,
                    Command = Command,
                    Value = value
                });
            }
        }

        /// <summary>
        /// The value the hub reports; the view's choice follows it.
        /// </summary>
        public string CurrentModeValue
        {
            get => _currentModeValue;
            set
            {
                _currentModeValue = value;
                // Writes the field rather than the property, so a value reported by the hub is not
                // published back as a SensorSetMode. Both properties are raised so the view
                // refreshes.
                _selectedModeItem = value;
                OnPropertyChanged(nameof(CurrentModeValue));
                OnPropertyChanged(nameof(SelectedModeItem));
            }
        }

        public ObservableCollection<string> ModeOptions
        {
            get => _modeOptions;
            set
            {
                _modeOptions = value;
                OnPropertyChanged(nameof(ModeOptions));
            }
        }

        public Visibility SoundOptionsVisibility
        {
            get => _soundOptionsVisibility;
            set
            {
                _soundOptionsVisibility = value;
                OnPropertyChanged(nameof(SoundOptionsVisibility));
            }
        }

        public Visibility TextBoxVisibility
        {
            get => _textBoxVisibility;
            set
            {
                _textBoxVisibility = value;
                OnPropertyChanged(nameof(TextBoxVisibility));
            }
        }

        public Visibility ModeOptionVisibility
        {
            get => _modeOptionVisibility;
            set
            {
                _modeOptionVisibility = value;
                OnPropertyChanged(nameof(ModeOptionVisibility));
            }
        }

        public bool IsEnable
        {
            get => _isEnable;
            set
            {
                _isEnable = value;
                OnPropertyChanged(nameof(IsEnable));
            }
        }

        public string TextBoxToolTip
        {
            get => _textBoxToolTip;
            set
            {
                _textBoxToolTip = value;
                OnPropertyChanged(nameof(TextBoxToolTip));
            }
        }

        public string MinValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                OnPropertyChanged(nameof(MinValue));
            }
        }

        public string MaxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                OnPropertyChanged(nameof(MaxValue));
            }
        }

        /// <summary>
        /// The answer to the last choice (refused or failed), empty when it went through.
        /// </summary>
        public string ResMessage
        {
            get => _resMessage;
            set
            {
                _resMessage = value;
                OnPropertyChanged(nameof(ResMessage));
            }
        }

        public void SetMinMax(double min, double max)
        {
            // Formats with the invariant culture (for example "0.5", not "0,5") so the strings
            // parse back the same way in IsWithinLimits.
            MinValue = min.ToString(CultureInfo.InvariantCulture);
            MaxValue = max.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lets the coex mode answer IsCoexModeAvailable.
        /// </summary>
        public void InitEventAggregator()
        {
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        public void OnEventHandler(IsCoexModeAvailable e)
        {
            // Always answers with Availability true and the current value, whatever the request
            // holds.
            EventAggregator.EventAggregator.Instance.PublishEvent(new CoexModeAvailability
            {
                Availability = true,
                CurrentValue = CurrentModeValue
            });
        }

        /// <summary>
        /// Sets the mode on the hub; on failure the answer goes to ResMessage.
        /// </summary>
        public async Task<bool> AsyncApplyMode(string command, string value)
        {
            // Uses the command passed in, not the Command property.
            var ok = await SensorHubManager.SetMode(SensorId, command, value);
            if (!ok)
            {
                // A success leaves ResMessage as it was.
                ResMessage = $"Failed to set {ModeName} to {value}";
            }
            return ok;
        }

        /// <summary>
        /// Re-reads all modes from the hub; the answer arrives as SensorModeValuesUpdated.
        /// </summary>
        public async Task AsyncGetAllModes()
        {
            await SensorHubManager.GetAllModes();
        }

        private bool IsWithinLimits(string value)
        {
            // Modes without mask limits (e.g. the audio board's "value,microphone" gains) take any text.
            if (TextBoxVisibility != Visibility.Visible || MinValue == null && MaxValue == null)
            {
                return true;
            }

            double v, min, max;
            // Once limits apply, text that is not a number, such as "abc", is refused.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                return false;
            }

            // Both bounds are inclusive, and a bound that fails to parse counts as absent. For
            // example, with MinValue "0" and MaxValue "100": "100" passes, and "150" fails on the
            // upper bound.
            return (!double.TryParse(MinValue, NumberStyles.Float, CultureInfo.InvariantCulture, out min) || v >= min)
                && (!double.TryParse(MaxValue, NumberStyles.Float, CultureInfo.InvariantCulture, out max) || v <= max);
        }
    }
}
