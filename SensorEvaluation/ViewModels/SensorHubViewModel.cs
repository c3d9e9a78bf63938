/*
 * Wraps one sensor hub manager for the explorer tree, building a SensorHubPortViewModel for each
 * port of the hub at construction. Two instances count as equal through the IEqualityComparer
 * members when their managers are equal. On AppClosingEvent it disconnects the hub if it is still
 * connected, holding the manager's monitor around the check and the call.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using SensorEvaluation.Common;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.EventAggregator;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.ViewModels
{
    public class SensorHubViewModel : ViewModelBase, IEqualityComparer<SensorHubViewModel>, EventAggregator.ISubscriber<AppClosingEvent>
    {
        #region Members
        private readonly ISensorHubManager _sensorHubManager;
        private readonly ObservableCollection<SensorHubPortViewModel> _sensorHubPorts;
        #endregion

        #region Constructors and Parser
        public SensorHubViewModel(ISensorHubManager sensorHubManager, SensorFilterManager sensorFilterManager,
                                  System.Delegate delegateSelectedFilter)
        {
            _sensorHubManager = sensorHubManager;

            // create the SensorItemViewModels
            _sensorHubPorts = new ObservableCollection<SensorHubPortViewModel>();
            // Ports are read once, so ports added to the hub later do not appear here.
            _sensorHubManager.SensorHub.SensorHubPorts.ForEach(p =>
            {
                _sensorHubPorts.Add(new SensorHubPortViewModel(_sensorHubManager, p, sensorFilterManager, delegateSelectedFilter));
            });

            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }
        #endregion

        #region Properties
        /// <summary>Gets a SensorHubManager.</summary>
        public ISensorHubManager SensorHubManager => _sensorHubManager;

        /// <summary>Gets a collection of SensorPortViewModel.</summary>
        public ObservableCollection<SensorHubPortViewModel> SensorHubPorts => _sensorHubPorts;

        /// <summary>Gets a SensorHub Firmware version as a tooltip.</summary>
        public string SensorHubToolTip => _sensorHubManager.SensorHub.Fw;

        /// <summary>Gets a SensorHub Name.</summary>
        public string Name => _sensorHubManager.SensorHub.Name;
        #endregion

        public bool Equals(SensorHubViewModel x, SensorHubViewModel y)
        {
            // Delegates to the manager's Equals; a null x or y throws NullReferenceException.
            return x._sensorHubManager.Equals(y._sensorHubManager);
        }

        public int GetHashCode(SensorHubViewModel obj)
        {
            return obj._sensorHubManager.GetHashCode();
        }

        /// <summary>
        /// async void: callers can neither await the mode loading nor catch its exceptions.
        /// </summary>
        public async void GetAllModesAsync()
        {
            await _sensorHubManager.GetAllModes();
        }

        public void OnEventHandler(AppClosingEvent e)
        {
            // Locking the manager serializes this check-then-disconnect with any other code that
            // locks the same object.
            Monitor.Enter(_sensorHubManager);
            if (_sensorHubManager.IsConnected)
            {
                _sensorHubManager.Disconnect();
            }
            Monitor.Exit(_sensorHubManager);
        }
    }
}
