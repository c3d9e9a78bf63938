using System.Collections.ObjectModel;
using System.Windows.Input;
using EventAggregator;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;

namespace SensorEvaluation.ViewModels.SensorDataViewModels.SubViewModels
{
    /// <summary>
    /// One sensor card of the SensorDataPortView: its values, modes and registers, its on/off switch and its warnings.
    /// </summary>
    public class SensorDataViewModel : ViewModelBase, ISubscriber<SensorEnableDisableSuccessful>
    {
        private bool _isSelected;
        private bool _isSensorActive;
        private string _warningMessage = string.Empty;

        /// <summary>
        /// Every card starts with four places, one per sensor place of a port.
        /// </summary>
        public SensorDataViewModel()
        {
            SensorPosition = new ObservableCollection<SensorPositionHolder>
            {
                new SensorPositionHolder(), new SensorPositionHolder(), new SensorPositionHolder(), new SensorPositionHolder()
            };
            // Every card subscribes, so each card receives every SensorEnableDisableSuccessful;
            // OnEventHandler keeps only answers for its own SenId.
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        public int PortId { get; set; }

        public ISensorHubManager SensorHubManager { get; set; }

        public int Row { get; set; }

        public int Column { get; set; }

        public string SenId { get; set; }

        public string SensorName { get; set; }

        /// <summary>
        /// The four sensor places of a port; the one this sensor takes is active.
        /// </summary>
        public ObservableCollection<SensorPositionHolder> SensorPosition { get; }

        public ObservableCollection<SensorDataTypeValueHolder> SensorDataTypeValueHolderList { get; set; }

        public ObservableCollection<SensorModeValueHolder> SensorModeValueHolderList { get; set; }

        public ObservableCollection<SensorRegisterValueHolder> SensorRegisterValueHolderList { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsSensorActive
        {
            get => _isSensorActive;
            set
            {
                _isSensorActive = value;
                OnPropertyChanged(nameof(IsSensorActive));
            }
        }

        public string WarningMessage
        {
            get => _warningMessage;
            set
            {
                _warningMessage = value;
                OnPropertyChanged(nameof(WarningMessage));
            }
        }

        /// <summary>
        /// The card's on/off switch: asks to disable an active sensor, to enable an inactive one.
        /// </summary>
        public ICommand SwitchSensor => new DelegateCommand(() =>
        {
            // The switch does not change IsSensorActive itself; the state follows only when the
            // answer event arrives.
            if (IsSensorActive)
            {
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorDisable { SensorId = SenId });
            }
            else
            {
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorEnable { SensorId = SenId });
            }
        });

        /// <summary>
        /// Clears the warnings of the cards of this port.
        /// </summary>
        public ICommand RemoveWarnings => new DelegateCommand(() =>
            EventAggregator.EventAggregator.Instance.PublishEvent(new RemoveAllWarningMessage { PortId = PortId }));

        public void OnEventHandler(SensorEnableDisableSuccessful e)
        {
            // Answers for other sensors are ignored, so one event updates at most the cards
            // sharing this SenId.
            if (e.SensorId == SenId)
            {
                // IsSuccess becomes the new state as is, for enable and disable answers alike.
                IsSensorActive = e.IsSuccess;
            }
        }
    }

    /// <summary>
    /// One of the four sensor places of a port.
    /// </summary>
    public class SensorPositionHolder
    {
        public bool IsActive { get; set; }

        public string SensorId { get; set; }
    }
}
