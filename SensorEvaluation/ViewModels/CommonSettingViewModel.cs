namespace SensorEvaluation.ViewModels
{
    using System.Globalization;
    using Commands;
    using Communications.ApplicationLayer;

    /// <summary>
    /// The Common setting view model.
    /// </summary>
    public class CommonSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Information Text: "Value exceeds Limit."
        /// </summary>
        private const string INFORMATION_TEXT_VALUE_EXCEEDS_LIMIT = "Value exceeds Limit.";

        /// <summary>
        /// The sensor hub manager.
        /// </summary>
        private readonly ISensorHubManager _sensorHubManager;

        /// <summary>
        /// The name.
        /// </summary>
        private string _name;

        /// <summary>
        /// The command.
        /// </summary>
        private readonly string _command;

        /// <summary>
        /// The unit.
        /// </summary>
        private string _unit;

        /// <summary>
        /// The value.
        /// </summary>
        private double _value;

        /// <summary>
        /// The min.
        /// </summary>
        private double _min;

        /// <summary>
        /// The max.
        /// </summary>
        private double _max;

        /// <summary>
        /// The tool tip.
        /// </summary>
        private string _toolTip;

        /// <summary>
        /// The information text.
        /// </summary>
        private string _information;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonSettingViewModel"/> class.
        /// </summary>
        /// <param name="sensorHubManager">The sensor hub manager.</param>
        /// <param name="name">The common setting Name.</param>
        /// <param name="command">The command.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="value">The value.</param>
        /// <param name="min">The min.</param>
        /// <param name="max">The max.</param>
        public CommonSettingViewModel(ISensorHubManager sensorHubManager, string name, string command, string unit, double value, double min, double max)
        {
            this._sensorHubManager = sensorHubManager;
            this._name = name;
            this._command = command;
            this._unit = unit;
            // Assigned to the field directly, so no limit check runs here. Information starts
            // empty even if the initial value lies on or outside the bounds.
            this._value = value;
            // Min is set before Max, so its setter writes the tool tip while Max is still 0. The
            // Max setter then rewrites it with both bounds, e.g. "Min = 1; Max = 10".
            this.Min = min;
            this.Max = max;
            this._information = string.Empty;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
                this.OnPropertyChanged(nameof(this.Name));
            }
        }

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        public string Unit
        {
            get
            {
                return this._unit;
            }

            set
            {
                this._unit = value;
                this.OnPropertyChanged(nameof(this.Unit));
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public double Value
        {
            get
            {
                return this._value;
            }

            set
            {
                // Bounds are exclusive. With Min 0 and Max 100, both 0 and 100 show the warning,
                // while 50 clears it. The value is stored and announced either way, so
                // out-of-range input stays editable.
                if (value >= this.Max || value <= this.Min)
                {
                    this.Information = INFORMATION_TEXT_VALUE_EXCEEDS_LIMIT;
                }
                else
                {
                    this.Information = string.Empty;
                }

                this._value = value;
                this.OnPropertyChanged(nameof(this.Value));
            }
        }

        /// <summary>
        /// Gets or sets the min.
        /// </summary>
        private double Min
        {
            get
            {
                return this._min;
            }

            set
            {
                this._min = value;
                this.ToolTipText = $"Min = {this.Min}; Max = {this.Max}";
            }
        }

        /// <summary>
        /// Gets or sets the max.
        /// </summary>
        private double Max
        {
            get
            {
                return this._max;
            }

            set
            {
                this._max = value;
                this.ToolTipText = $"Min = {this.Min}; Max = {this.Max}";
            }
        }

        /// <summary>
        /// Gets or sets the tool tip text.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                return this._toolTip;
            }

            set
            {
                this._toolTip = value;
                this.OnPropertyChanged(nameof(this.ToolTipText));
            }
        }

        /// <summary>
        /// Gets or sets the information text.
        /// </summary>
        public string Information
        {
            get
            {
                return this._information;
            }

            set
            {
                this._information = value;
                this.OnPropertyChanged(nameof(this.Information));
            }
        }

        /// <summary>
        /// Gets the set command.
        /// </summary>
        public System.Windows.Input.ICommand SetCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // This uses the same exclusive range as the Value setter. A value that shows
                    // the warning is never sent, and the click then does nothing.
                    if (this.Value > this.Min && this.Value < this.Max)
                    {
                        // Invariant culture keeps the decimal separator a '.', so 2.5 goes out as
                        // "2.5" rather than "2,5" on comma-decimal systems.
                        this._sensorHubManager.SetSetting(this._command, this.Value.ToString(CultureInfo.InvariantCulture));
                    }
                });
            }
        }
    }
}
