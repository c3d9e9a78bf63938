/*
 * Builds the grid behind the multi-chart settings. Each sensor reported by a SensorHubInfoEvent
 * becomes a row, each distinct data descriptor Id becomes a column, and every descriptor carries a
 * checkbox view model. When the event arrives, the sensor list is rebuilt, OrderGrid drops the
 * cached descriptor lists and assigns row and column indices, and property changes are raised so
 * bindings reread counts and lists. SensorUi and DataDescriptorUi wrap the model objects. Column
 * headers reuse the first DataDescriptorUi seen for each Id, and their toggle commands go through
 * the parent view model to reach every sensor's checkbox with that Id.
 */
using SensorEvaluation.ViewModels.MultiChartSettingsViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using EventAggregator;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Models;
using SensorEvaluation.Commands;
using System.Windows.Input;

namespace SensorEvaluation.ViewModels
{
    public class MultiChartSettingsViewModel : ViewModelBase, ISubscriber<SensorHubInfoEvent>, ISubscriber<SensorSettingsRestoredEvent>
    {
        /// <summary>
        /// Null until the first SensorHubInfoEvent arrives; both descriptor caches below are
        /// derived from it.
        /// </summary>
        private List<SensorUi> _sensors;
        private List<DataDescriptorUi> _dataDescriptors;
        private List<DataDescriptorUi> _headerDescriptors;

        public MultiChartSettingsViewModel()
        {
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
            OnPropertyChanged("ColumnCount");
            OnPropertyChanged("RowCount");
            OnPropertyChanged("RowIndex");
            OnPropertyChanged("ColumnIndex");
            OnPropertyChanged("HeaderDescriptors");
            OnPropertyChanged("DataDescriptors");
            OnPropertyChanged("Sensors");
        }
        
        public List<SensorUi> Sensors
        {
            get { return _sensors; }
            set { _sensors = value; }
        }

        /// <summary>
        /// Flattens all sensors' descriptors in sensor order and caches the result until OrderGrid
        /// clears it. While Sensors is null it returns null without caching, so a later read can
        /// still build the list.
        /// </summary>
        public List<DataDescriptorUi> DataDescriptors
        {
            get
            {
                if (_dataDescriptors == null)
                {
                    if (Sensors == null)
                    {
                        return null;
                    }

                    _dataDescriptors = new List<DataDescriptorUi>();
                    foreach (var sensor in Sensors)
                    {
                        _dataDescriptors.AddRange(sensor.Descriptors);
                    }
                }
                return _dataDescriptors;
            }


        }

        /// <summary>
        /// Keeps the first descriptor for each Id, in the order of DataDescriptors. Example: sensor
        /// A with Ids x, y and sensor B with y, z gives headers x, y, z, where x and y are A's
        /// instances and z is B's. The duplicate check scans the list, so the build is quadratic in
        /// descriptor count.
        /// </summary>
        public List<DataDescriptorUi> HeaderDescriptors
        {
            get
            {
                if (_headerDescriptors == null)
                {
                    if (Sensors == null)
                    {
                        return null;
                    }

                    _headerDescriptors = new List<DataDescriptorUi>();
                    DataDescriptors.ForEach(dd =>
                    {
                        if (_headerDescriptors.FirstOrDefault(rhd => rhd.Id == dd.Id) == null)
                        {
                            _headerDescriptors.Add(dd);
                        }
                    });
                }
                return _headerDescriptors;
            }
        }

        /// <summary>
        /// Reads the cached field rather than the property, so it is 0 until HeaderDescriptors has
        /// been built, which OrderGrid does.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                return _headerDescriptors?.Count ?? 0;
            }
        }

        public int RowCount
        {
            get
            {
                return Sensors?.Count ?? 0;
            }
        }

        public void OnEventHandler(SensorHubInfoEvent e)
        {
            // The field is assigned first because the Sensors getter only returns it, and the Add
            // calls below go through that getter.
            _sensors = new List<SensorUi>();
            e.SensorHubManager.SensorHub.SensorHubPorts.ForEach(hub =>
            {
                hub.Sensors.ForEach(sensor =>
                {
                    Sensors.Add(new SensorUi(this, sensor));
                });
            });
            // Must run after the sensor list is filled and before the notifications, so that
            // ColumnCount and the indices are current when bindings reread them.
            OrderGrid();

            OnPropertyChanged("ColumnCount");
            OnPropertyChanged("RowCount");
            OnPropertyChanged("RowIndex");
            OnPropertyChanged("ColumnIndex");
            OnPropertyChanged("Sensors");
            OnPropertyChanged("DataDescriptors");
            OnPropertyChanged("HeaderDescriptors");
        }

        private void OrderGrid()
        {
            // Clears both caches so the header and data lists are rebuilt from the new sensors on
            // the next access.
            _dataDescriptors = null;
            _headerDescriptors = null;

            var colIndex = 0;
            var rowIndex = 0;
            
            // Headers are themselves DataDescriptorUi instances from the data list, so this also
            // sets the column of the first descriptor for each Id. With headers x, y, z the
            // columns are 0, 1, 2.
            HeaderDescriptors.ForEach(hd => hd.ColumnIndex = colIndex++);

            foreach (var sen in Sensors)
            {
                sen.RowIndex = rowIndex++;
                foreach (var des in sen.Descriptors)
                {
                    // Every descriptor Id appears among the headers by construction, so each
                    // descriptor takes its header's column and links its checkbox to that header.
                    // In the example, B's y gets column 1.
                    var head = HeaderDescriptors.FirstOrDefault(hd => hd.Id == des.Id);
                    if (head != null)
                    {
                        des.CheckBoxVm.ParentHeaderDescriptorUi = head;
                        des.ColumnIndex = head.ColumnIndex;
                    }
                }
            }
        }

        public void OnEventHandler(SensorSettingsRestoredEvent e)
        {
        }
    }

    public class SensorUi
    {
        public SensorUi(MultiChartSettingsViewModel vm, Sensor sen)
        {
            Sensor = sen;
            Descriptors = new List<DataDescriptorUi>();
            Sensor.DataDescriptors.ForEach(dd => Descriptors.Add(new DataDescriptorUi(vm, dd, this)));
        }

        public Sensor Sensor
        {
            get;
        }

        public string Name
        {
            get { return Sensor.Name; }
            set { Sensor.Name = value; }
        }

        public string Type
        {
            get { return Sensor.Type; }
            set { Sensor.Type = value; }
        }

        public int RowIndex
        {
            get;
            set;
        }

        public List<DataDescriptorUi> Descriptors
        {
            get;
        }

        public ICommand ToggleSensorAllCommand
        {
            get
            {
                // A new command is built on each read, and its string parameter is ignored.
                return new DelegateCommand<string>((name) => ToggleSensorAllCheckboxes(), (name) => true);
            }
        }

        /// <summary>
        /// Selects all of this sensor's descriptors if at least one is unselected, otherwise clears
        /// them all. With no descriptors nothing changes.
        /// </summary>
        private void ToggleSensorAllCheckboxes()
        {
            var newState = false;
            Descriptors.ForEach(des =>
            {
                if (des.CheckBoxVm.IsSelected)
                {
                    return;
                }
                newState = true;
            });

            Descriptors.ForEach(des => des.CheckBoxVm.IsSelected = newState);
        }
    }

    public class DataDescriptorUi: ViewModelBase
    {
        public DataDescriptorUi(MultiChartSettingsViewModel vm, DataDescriptor dd, SensorUi sen)
        {
            ParentVm = vm;
            DataDescriptor = dd;
            ParentSensorUi = sen;
            CheckBoxVm = new MultiChartSettingsCheckboxViewModel(sen.Sensor, dd);
        }

        public string Name
        {
            get { return DataDescriptor.Name; }
        }

        public string Id
        {
            get { return DataDescriptor.Id; }
        }

        public int ColumnIndex { get; set; }

        public ICommand HeaderToggleAllCommand
        {
            get
            {
                // Cached after the first read. The negated value assigned to IsAllChecked is
                // discarded by the setter, which picks the new state itself, and the notification
                // then makes bindings reread it.
                return _headerToggleAllCommand ??
                    (_headerToggleAllCommand = new DelegateCommand(() => {
                        IsAllChecked = !IsAllChecked;
                        ReevaluateIsAllChecked();
                    }));
            }
        }

        private void ToggleAllCheckboxes(bool newValue)
        {
            ParentVm.Sensors.ForEach(sen =>
            {
                sen.Descriptors.FindAll(d => d.Id == Id).ForEach(des =>
                {
                    des.CheckBoxVm.Toggle(newValue);
                });
            });
        }

        /// <summary>
        /// True when any descriptor with this Id, in any sensor, has IsSelected opposite to
        /// newValue, that is, when applying newValue would change at least one checkbox.
        /// </summary>
        private bool CanToggleAllCheckboxes(bool newValue)
        {
            bool ret = false;
            ParentVm.Sensors.ForEach(sen =>
            {
                sen.Descriptors.ForEach(des =>
                {
                    if (des.Id == Id && des.CheckBoxVm.IsSelected == !newValue)
                        ret = true;
                });
            });
            return ret;
        }
        public bool IsAllChecked
        {
            get
            {
                // All checked means no descriptor with this Id, across all sensors, is unselected.
                return !(CanToggleAllCheckboxes(true));
            }
            set
            {

                // The assigned value is ignored. If any same-Id checkbox is unselected, all are
                // passed true; otherwise all are passed false.
                ToggleAllCheckboxes(CanToggleAllCheckboxes(true));
            }
        }

        public int RowIndex
        {
            // Stored on the parent sensor, so every descriptor of that sensor shares one row
            // index.
            get { return ParentSensorUi.RowIndex; }
            set
            {
                ParentSensorUi.RowIndex = value; 
            }
        }

        public MultiChartSettingsCheckboxViewModel CheckBoxVm { get; set; }

        private DataDescriptor DataDescriptor
        {
            get;
        }

        private MultiChartSettingsViewModel ParentVm
        {
            get;
        }

        private SensorUi ParentSensorUi
        {
            get;
        }

        private ICommand _headerToggleAllCommand = null;

        public void ReevaluateIsAllChecked()
        {
            OnPropertyChanged("IsAllChecked");
        }
    }
}
