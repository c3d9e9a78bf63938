/*
 * Keeps sixteen audio sliders in step with a sensor hub's audio board: four left-mixer, four
 * right-mixer, four analog-gain and four digital-gain sliders. The constructor reads slider ranges
 * from a JSON datasheet, falling back to built-in defaults. It then builds the sliders, giving
 * each one a write callback, and subscribes to SensorModeValuesUpdated. Each callback maps a
 * slider's port and position to a MicPosition and sends its value through ISensorHubManager. The
 * preset properties push fixed value patterns onto the sliders. Incoming "mixval" events overwrite
 * all sixteen sliders by index and then re-derive the preset flags.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using EventAggregator;
using Newtonsoft.Json.Linq;
using SensorEvaluation.Common;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.ApplicationLayer.Audio;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// Implements ISubscriber so the event aggregator can deliver SensorModeValuesUpdated to
    /// OnEventHandler.
    /// </summary>
    public class AudioSettingsViewModel : ViewModelBase, ISubscriber<SensorModeValuesUpdated>
    {
        /// <summary>
        /// Set once in the constructor; it receives every slider write and converts the raw values
        /// carried by incoming events.
        /// </summary>
        private readonly ISensorHubManager _sensorHubManager;

        /// <summary>
        /// InitSliders fills this in a fixed order, and OnEventHandler relies on that order because
        /// it addresses sliders by index.
        /// </summary>
        public ObservableCollection<AudioSettingsSliderViewModel> SlidersLeft { get; } =
            new ObservableCollection<AudioSettingsSliderViewModel>();

        public ObservableCollection<AudioSettingsSliderViewModel> SlidersRight { get; } =
            new ObservableCollection<AudioSettingsSliderViewModel>();

        public ObservableCollection<AudioSettingsSliderViewModel> SlidersAnalogGain { get; } =
            new ObservableCollection<AudioSettingsSliderViewModel>();

        public ObservableCollection<AudioSettingsSliderViewModel> SlidersDigitalGain { get; } =
            new ObservableCollection<AudioSettingsSliderViewModel>();

        /// <summary>
        /// These are the defaults handed to the sliders. LoadDatasheet replaces them from the
        /// datasheet and restores exactly these values if reading fails.
        /// </summary>
        private string _unit = "db";
        private double _mixerMin = -130;
        private double _mixerMax = 18;
        private double _mixerStep = 0.1;
        private double _aGainMin = -12;
        private double _aGainMax = 40;
        private double _aGainStep = 0.5;
        private double _dGainMin = 0;
        private double _dGainMax = 11.5;
        private double _dGainStep = 0.5;
        
        /// <summary>
        /// CheckPreset writes these backing fields directly, so a preset recognised in hardware
        /// values is shown without being applied again.
        /// </summary>
        private bool _presetStereoXa1;
        private bool _presetStereoXa2;
        private bool _presetAnalogGain;
        private bool _presetDigitalGain;
        
        // Functions to write settings to sensor hub
        private void SetAnalogGain(AudioSettingsSliderViewModel slider)
        {
            // The slider's Port and Position pick the target microphone, and FinalValue is sent as
            // the analog gain.
            var micPosition = GetMicPosition(slider.Port, slider.Position);
            _sensorHubManager.SetAnalogGain(micPosition, slider.FinalValue);
        }        
        private void SetDigitalgGain(AudioSettingsSliderViewModel slider)
        {
            var micPosition = GetMicPosition(slider.Port, slider.Position);
            _sensorHubManager.SetDigitalGain(micPosition, slider.FinalValue);
        }        
        /// <summary>
        /// Unlike the two gain writers, which send FinalValue, the mixer write sends RealValue on a
        /// channel chosen from the slider's ChannelName.
        /// </summary>
        private void SetMixer(AudioSettingsSliderViewModel slider)
        {
            var micPosition = GetMicPosition(slider.Port, slider.Position);
            MicChannel micChannel = MicChannel.ChannelLeft;
            // The EndsWith check is case-sensitive, and any ChannelName that does not end in
            // "Right" selects the left channel.
            if (slider.ChannelName.EndsWith("Right"))
            {
                micChannel = MicChannel.ChannelRight;
            }
            _sensorHubManager.SetMixer(micChannel, micPosition, slider.RealValue);
        }

        /// <summary>
        /// Setting true applies the port 1 stereo pattern before the flag is stored and announced.
        /// Setting false only clears the flag and leaves the sliders as they are.
        /// </summary>
        public bool PresetStereoXa1
        {
            get
            {
                return _presetStereoXa1;
            }
            set
            {
                if (value==true)
                {
                    SetPresetStereoXa1();
                }
                _presetStereoXa1 = value;
                OnPropertyChanged("PresetStereoXa1");
            }
        }
        
        /// <summary>
        /// Follows the same rule for port 2. Turning one stereo preset on turns the other off
        /// through its setter.
        /// </summary>
        public bool PresetStereoXa2
        {
            get
            {
                return _presetStereoXa2;
            }
            set
            {
                if (value==true)
                {
                    SetPresetStereoXa2();
                }
                _presetStereoXa2 = value;
                OnPropertyChanged("PresetStereoXa2");
            }
        }
        
        /// <summary>
        /// Setting true drives every analog gain slider to 0, while false changes no slider.
        /// </summary>
        public bool PresetAnalogGain
        {
            get
            {
                return _presetAnalogGain;
            }
            set
            {
                if (value==true)
                {
                    SetSlidersValue(SlidersAnalogGain, 0);
                }
                _presetAnalogGain = value;
                OnPropertyChanged("PresetAnalogGain");
            }
        }
        
        /// <summary>
        /// Setting true drives every digital gain slider to 0, while false changes no slider.
        /// </summary>
        public bool PresetDigitalGain
        {
            get
            {
                return _presetDigitalGain;
            }
            set
            {
                if (value==true)
                {
                    SetSlidersValue(SlidersDigitalGain, 0);
                }
                _presetDigitalGain = value;
                OnPropertyChanged("PresetDigitalGain");
            }
        }

        /// <summary>
        /// Returns true when at least one of the sixteen sliders has ValueKnown false.
        /// SetSlidersValue clears ValueKnown for preset writes and sets it for event writes, so a
        /// full "mixval" event makes this false. If every collection is empty, All returns true and
        /// this returns false.
        /// </summary>
        public bool IsAllSet
        {
            get
            {
                return !SlidersLeft.Union(
                        SlidersRight.Union(
                            SlidersAnalogGain.Union(
                                SlidersDigitalGain
                            )
                        )
                    ).All(
                    s=>s.ValueKnown
                );
            }
        }

        private void SetPresetStereoXa1()
        {
            // The other preset is turned off through its property so the view is notified. Because
            // the value is false, that setter applies nothing and cannot call back here.
            PresetStereoXa2 = false;
            SetPresetStereo(1);
        }
        
        private void SetPresetStereoXa2()
        {
            PresetStereoXa1 = false;
            SetPresetStereo(2);
        }
        
        /// <summary>
        /// For example, micId 1 sets the left slider with port 1 and MicName MIC2 to 0 and the
        /// right slider with port 1 and MicName MIC1 to 0. The other three sliders on each side go
        /// to _mixerMin, which defaults to -130.
        /// </summary>
        private void SetPresetStereo(int micId)
        {
            // On each side the two filters are exact complements, so every mixer slider receives
            // either 0 or _mixerMin.
            SetSlidersValue(SlidersLeft.Where(s=>s.Port==micId && s.MicName=="MIC2"),0);
            SetSlidersValue(SlidersLeft.Where(s=>s.Port!=micId || s.MicName!="MIC2"), _mixerMin);
            SetSlidersValue(SlidersRight.Where(s=>s.Port==micId && s.MicName=="MIC1"),0);
            SetSlidersValue(SlidersRight.Where(s=>s.Port!=micId || s.MicName!="MIC1"), _mixerMin);
        }

        /// <summary>
        /// Works like SetPresetStereo, but for both ports at once, and also zeroes every gain
        /// slider. None of the preset flags are changed.
        /// </summary>
        public void SetStartupPresets()
        {
            SetSlidersValue(SlidersLeft.Where(s=>s.MicName=="MIC2"),0);
            SetSlidersValue(SlidersLeft.Where(s=>s.MicName!="MIC2"), _mixerMin);
            SetSlidersValue(SlidersRight.Where(s=>s.MicName=="MIC1"),0);
            SetSlidersValue(SlidersRight.Where(s=>s.MicName!="MIC1"), _mixerMin);
            SetSlidersValue(SlidersAnalogGain, 0);
            SetSlidersValue(SlidersDigitalGain, 0);
        }
        
        
        /// <summary>
        /// The same notUpdate value goes into both ValueKnown and NotUpdate. Preset writes pass
        /// false and event writes pass true. FinalValue is assigned after both flags.
        /// </summary>
        private void SetSlidersValue(System.Collections.Generic.IEnumerable<AudioSettingsSliderViewModel> slider, double value, bool notUpdate=false)
        {
            slider.ForEach(
                s =>
                {
                    s.ValueKnown = notUpdate;
                    s.NotUpdate = notUpdate;
                    s.FinalValue = value;
                    // Blocks the calling thread for 5 ms per slider. SetStartupPresets over
                    // sixteen sliders therefore takes about 80 ms, and a stereo preset over eight
                    // mixer sliders about 40 ms.
                    Thread.Sleep(5);
                });
        }

        
        /// <summary>
        /// Port 1 selects Xa1 and any other port selects Xa2. Position 1 selects Mic2 and any other
        /// position selects Mic1, so port 2 with position 1 gives Xa2Mic2.
        /// </summary>
        private MicPosition GetMicPosition(int port, int pos)
        {
            switch (port)
            {
                case 1:
                    switch (pos)
                    {
                        case 1:
                            return MicPosition.Xa1Mic2;
                        default:
                            return MicPosition.Xa1Mic1;
                    }
                default:
                    switch (pos)
                    {
                        case 1:
                            return MicPosition.Xa2Mic2;
                        default:
                            return MicPosition.Xa2Mic1;
                    }
            }
        }

        /// <summary>
        /// Fills the ten range fields from the "settings" object of the datasheet. Any exception is
        /// logged as a warning and replaced by the defaults, so the constructor never fails here.
        /// </summary>
        private void LoadDatasheet()
        {
            try
            {
                // The path is relative, so it is resolved against the process's current directory.
                using (StreamReader r = new StreamReader(@"Config\DataSheets\Audio Board.json"))
                {
                    string json = r.ReadToEnd();
                    JObject datasheet = JObject.Parse(json);
                    // A missing "settings" object or key makes SelectToken return null. The
                    // chained call or the cast then throws, and the catch takes over.
                    _unit = (string) datasheet.SelectToken("settings").SelectToken("unit");
                    _mixerMin = (double) datasheet.SelectToken("settings").SelectToken("mixerMin");
                    _mixerMax = (double) datasheet.SelectToken("settings").SelectToken("mixerMax");
                    _mixerStep = (double) datasheet.SelectToken("settings").SelectToken("mixerStep");
                    _aGainMin = (double) datasheet.SelectToken("settings").SelectToken("aGainMin");
                    _aGainMax = (double) datasheet.SelectToken("settings").SelectToken("aGainMax");
                    _aGainStep = (double) datasheet.SelectToken("settings").SelectToken("aGainStep");
                    _dGainMin = (double) datasheet.SelectToken("settings").SelectToken("dGainMin");
                    _dGainMax = (double) datasheet.SelectToken("settings").SelectToken("dGainMax");
                    _dGainStep = (double) datasheet.SelectToken("settings").SelectToken("dGainStep");
                }
            }
            catch (Exception ex)
            {
                // All ten values are reset, not only the one that failed, because earlier
                // assignments in the try may already hold datasheet values.
                Logger.warn("Error loading Audio Board settings. Default values will be used. " + ex.Message);                
                _unit = "db";
                _mixerMin = -130;
                _mixerMax = 18;
                _mixerStep = 0.1;
                _aGainMin = -12;
                _aGainMax = 40;
                _aGainStep = 0.5;
                _dGainMin = 0;
                _dGainMax = 11.5;
                _dGainStep = 0.5;
            }
        }

        /// <summary>
        /// Rebuilds the four collections with four sliders each, using the ranges loaded by
        /// LoadDatasheet. Mixer sliders get SetMixer and the gain sliders get their own writer.
        /// </summary>
        private void InitSliders()
        {
            SlidersLeft.Clear();
            SlidersRight.Clear();
            SlidersAnalogGain.Clear();
            SlidersDigitalGain.Clear();

            // Every collection receives the number pairs (2,1), (1,1), (2,2), (1,2) in this order.
            // OnEventHandler maps values to sliders by this position, so reordering these calls
            // changes which slider each value lands on.
            SlidersLeft.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerLeft",
                    2,
                    1,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersLeft.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerLeft",
                    1,
                    1,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersLeft.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerLeft",
                    2,
                    2,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersLeft.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerLeft",
                    1,
                    2,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );


            SlidersRight.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerRight",
                    2,
                    1,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersRight.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerRight",
                    1,
                    1,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersRight.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerRight",
                    2,
                    2,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );
            SlidersRight.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "MixerRight",
                    1,
                    2,
                    _mixerMin,
                    _mixerMax,
                    _mixerStep,
                    _unit,
                    SetMixer
                )
            );


            SlidersAnalogGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainAnalog",
                    2,
                    1,
                    _aGainMin,
                    _aGainMax,
                    _aGainStep,
                    _unit,
                    SetAnalogGain
                )
            );
            SlidersAnalogGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainAnalog",
                    1,
                    1,
                    _aGainMin,
                    _aGainMax,
                    _aGainStep,
                    _unit,
                    SetAnalogGain
                )
            );
            SlidersAnalogGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainAnalog",
                    2,
                    2,
                    _aGainMin,
                    _aGainMax,
                    _aGainStep,
                    _unit,
                    SetAnalogGain
                )
            );
            SlidersAnalogGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainAnalog",
                    1,
                    2,
                    _aGainMin,
                    _aGainMax,
                    _aGainStep,
                    _unit,
                    SetAnalogGain
                )
            );


            SlidersDigitalGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainDigital",
                    2,
                    1,
                    _dGainMin,
                    _dGainMax,
                    _dGainStep,
                    _unit,
                    SetDigitalgGain
                )
            );
            SlidersDigitalGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainDigital",
                    1,
                    1,
                    _dGainMin,
                    _dGainMax,
                    _dGainStep,
                    _unit,
                    SetDigitalgGain
                )
            );
            SlidersDigitalGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainDigital",
                    2,
                    2,
                    _dGainMin,
                    _dGainMax,
                    _dGainStep,
                    _unit,
                    SetDigitalgGain
                )
            );
            SlidersDigitalGain.Add(
                new AudioSettingsSliderViewModel(
                    this,
                    _sensorHubManager,
                    "GainDigital",
                    1,
                    2,
                    _dGainMin,
                    _dGainMax,
                    _dGainStep,
                    _unit,
                    SetDigitalgGain
                )
            );
        }

        /// <summary>
        /// LoadDatasheet must run before InitSliders so that the sliders get the loaded ranges.
        /// </summary>
        public AudioSettingsViewModel(ISensorHubManager shm)
        {
            _sensorHubManager = shm;
            LoadDatasheet();
            InitSliders();
            // Subscribing last ensures that any event delivered through the subscription finds all
            // sixteen sliders already built.
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }
        
        
        /// <summary>
        /// Only events whose first mode value has the exact command "mixval" and exactly sixteen
        /// comma-separated numbers are applied. All other events are ignored.
        /// </summary>
        public void OnEventHandler(SensorModeValuesUpdated e)
        {
            // First throws InvalidOperationException if ModeValues is empty, and mode values after
            // the first are never examined.
            if (e.ModeValues.First().Command != "mixval")
            {
                return;
            }
            
            var strValues = e.ModeValues.First().Value.Split(',');
            // A count other than sixteen leaves every slider unchanged.
            if (strValues.Count()!=16)
            {
                return;
            }
            var values = strValues.Select(l => Convert.ToDouble(l)).ToArray();

            // Indexes 4 to 7 feed the left mixer and 0 to 3 the right mixer, in InitSliders order;
            // for example, values[5] goes to the second left slider. Passing true marks each value
            // as known.
            SetSlidersValue(SlidersLeft.Skip(0).Take(1), _sensorHubManager.MixerToDbValue(values[4]), true);
            SetSlidersValue(SlidersLeft.Skip(1).Take(1), _sensorHubManager.MixerToDbValue(values[5]), true);
            SetSlidersValue(SlidersLeft.Skip(2).Take(1), _sensorHubManager.MixerToDbValue(values[6]), true);
            SetSlidersValue(SlidersLeft.Skip(3).Take(1), _sensorHubManager.MixerToDbValue(values[7]), true);

            SetSlidersValue(SlidersRight.Skip(0).Take(1), _sensorHubManager.MixerToDbValue(values[0]), true);
            SetSlidersValue(SlidersRight.Skip(1).Take(1), _sensorHubManager.MixerToDbValue(values[1]), true);
            SetSlidersValue(SlidersRight.Skip(2).Take(1), _sensorHubManager.MixerToDbValue(values[2]), true);
            SetSlidersValue(SlidersRight.Skip(3).Take(1), _sensorHubManager.MixerToDbValue(values[3]), true);

            // Indexes 8 to 11 are the analog gains. The cast to sbyte truncates toward zero before
            // conversion, so 3.7 becomes 3.
            SetSlidersValue(SlidersAnalogGain.Skip(0).Take(1), _sensorHubManager.AnalogGainToDbValue((sbyte) values[8]), true);
            SetSlidersValue(SlidersAnalogGain.Skip(1).Take(1), _sensorHubManager.AnalogGainToDbValue((sbyte) values[9]), true);
            SetSlidersValue(SlidersAnalogGain.Skip(2).Take(1), _sensorHubManager.AnalogGainToDbValue((sbyte) values[10]), true);
            SetSlidersValue(SlidersAnalogGain.Skip(3).Take(1), _sensorHubManager.AnalogGainToDbValue((sbyte) values[11]), true);

            // Indexes 12 to 15 are the digital gains, truncated to int before conversion.
            SetSlidersValue(SlidersDigitalGain.Skip(0).Take(1), _sensorHubManager.DigitalGainToDbValue((int) values[12]), true);
            SetSlidersValue(SlidersDigitalGain.Skip(1).Take(1), _sensorHubManager.DigitalGainToDbValue((int) values[13]), true);
            SetSlidersValue(SlidersDigitalGain.Skip(2).Take(1), _sensorHubManager.DigitalGainToDbValue((int) values[14]), true);
            SetSlidersValue(SlidersDigitalGain.Skip(3).Take(1), _sensorHubManager.DigitalGainToDbValue((int) values[15]), true);

            // The presets are re-derived only after all sixteen sliders hold the reported values.
            CheckPreset();
        }
        
        /// <summary>
        /// Raises a preset flag when the sliders exactly match its pattern. Flags are only set to
        /// true here; they are cleared through the property setters.
        /// </summary>
        private void CheckPreset()
        {
            new System.Collections.Generic.Dictionary<int, string>
            {
                {1, "PresetStereoXa1"},
                {2, "PresetStereoXa2"}
            }.ForEach(mic =>
            {
                // Uses exact double equality, so a stereo preset is recognised only when the
                // paired sliders read exactly 0 and every other mixer slider reads exactly
                // _mixerMin.
                if (SlidersLeft.Where(s=>s.Port==mic.Key && s.MicName=="MIC2").All(s=>s.RealValue==0) &&
                    SlidersRight.Where(s=>s.Port==mic.Key && s.MicName=="MIC1").All(s=>s.RealValue==0) &&
                    SlidersLeft.Where(s=>s.Port!=mic.Key || s.MicName!="MIC2").All(s=>s.RealValue==_mixerMin) &&
                    SlidersRight.Where(s=>s.Port!=mic.Key || s.MicName!="MIC1").All(s=>s.RealValue==_mixerMin))
                {
                    if (mic.Key==1)
                    {
                        // Writing the backing field instead of the property avoids SetPresetStereo
                        // pushing the pattern back to the hardware.
                        _presetStereoXa1 = true;
                    }
                    else
                    {
                        _presetStereoXa2 = true;
                    }
                    OnPropertyChanged(mic.Value);
                }
                
            });
            
            // Every analog gain must read exactly 0.
            if (SlidersAnalogGain.All(s=>s.RealValue==0))
            {
                _presetAnalogGain = true;
                OnPropertyChanged("PresetAnalogGain");
            }
            if (SlidersDigitalGain.All(s=>s.RealValue==0))
            {
                _presetDigitalGain = true;
                OnPropertyChanged("PresetDigitalGain");
            }
        }

    }
}
