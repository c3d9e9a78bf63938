/*
 * Represents one filter under a sensor in the explorer tree. Selecting it posts itself, or null on
 * deselect, to the selection delegate on the UI dispatcher. Selecting also publishes a
 * SensorDataPortSelected for the parent sensor's port. Its commands publish a request to open the
 * filter settings window, or publish a RemovedSensorFilterEvent after the parent removes it. Its
 * foreground color follows the parent's ActiveColor and is refreshed on each
 * SensorEnableDisableSuccessful event.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SensorEvaluation.Commands;
using SensorEvaluation.EventAggregator;
using SensorEvaluation.Models;

namespace SensorEvaluation.ViewModels
{
    public class SensorFilterViewModel : ViewModelBase, ISubscriber<SensorEnableDisableSuccessful>
    {
        // FilterViewModel would be a child of the SensorFilter that is part of the tree, 
        // the root of which is represented by SensorViewModel.
        private readonly SensorViewModel _parentModel;
        private readonly SensorFilterManager.FilterItem _sensorFilter;
        private bool _isSelected;
        private readonly Delegate _delegateSelectedFilter;

        public string FilterName
        {
            get => _sensorFilter.Name;
            // Writes straight into the FilterItem, so the filter object itself is renamed; no
            // PropertyChanged is raised here.
            set => _sensorFilter.Name = value;
        }
        public SensorFilterManager.FilterItem SensorFilter => _sensorFilter;

        /// <summary>
        /// A delegate to call the function SelectedFilter() of the parent - DataFilterControl.
        /// The SensorFilterViewModel doesn't have access to DataGraphPage instance or its SelectedFilter() function.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="parentModel"></param>
        /// <param name="delegateSelectedFilter"></param>
        public SensorFilterViewModel(SensorFilterManager.FilterItem filter, SensorViewModel parentModel, Delegate delegateSelectedFilter)
        {
            _sensorFilter = filter;
            _parentModel = parentModel;
            // The initial color is copied once; later changes arrive only through the event
            // handler.
            FGroundColor = _parentModel.ActiveColor;
            _delegateSelectedFilter = delegateSelectedFilter;

            // Each filter view model subscribes itself on construction.
            SensorEvaluation.EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        public string FGroundColor { get; set; }

        public void OnEventHandler(SensorEnableDisableSuccessful e)
        {
            // The event is not inspected, so every filter instance rereads its parent's color on
            // any enable or disable success.
            FGroundColor = _parentModel.ActiveColor;
            OnPropertyChanged("FGroundColor");
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // There is no equality check, so setting the same value again dispatches and
                // publishes again.
                _isSelected = value;

                if (null != _delegateSelectedFilter)
                {
                    // The delegate gets this filter when selected and null when deselected, so the
                    // receiver can clear its selection.
                    Application.Current.Dispatcher.BeginInvoke(_delegateSelectedFilter,
                                                               DispatcherPriority.Normal,
                                                               (value ? this : null));
                }
                // Broadcast the event - SensorPortSelected
                SensorEvaluation.EventAggregator.EventAggregator.Instance.PublishEvent(new SensorDataPortSelected()
                {
                    PortNumber = _parentModel.SensorItem.Port,
                    IsSelected = value,
                    SensorId = _parentModel.SensorItem.Id,
                    PortName = _parentModel.Name,
                });
            }
        }

        /// <summary>
        /// Each read of the property creates a new DelegateCommand.
        /// </summary>
        public ICommand AddSensorFilterCmd => new DelegateCommand(OnAddSensorFilter);

        public ICommand DeleteSensorFilterCmd => new DelegateCommand(OnDeleteSensorFilter);
        
        public void OnAddSensorFilter()
        {
            SensorEvaluation.EventAggregator.EventAggregator.Instance.PublishEvent(new ShowFilterSettingsWnd()
            {
                PortNumber = _parentModel.SensorItem.Port,
                SensorId = _parentModel.SensorItem.Id,
                FilterType = _sensorFilter?.FilterType
            });
        }

        private void OnDeleteSensorFilter()
        {
            // The removal event is published only when the parent reports that it deleted this
            // filter.
            if(_parentModel.DeleteSensorFilter(this))
            {
                // Broadcast RemovedSensorFilterEvent, so the DataFilterControl::ToggleGraphsNumber to be called.
                SensorEvaluation.EventAggregator.EventAggregator.Instance.PublishEvent(new RemovedSensorFilterEvent()
                {
                    PortNumber = _parentModel.SensorItem.Port,
                    SensorId = _parentModel.SensorItem.Id,
                    FilterType = _sensorFilter?.FilterType,
                });
            }
        }
    }
}
