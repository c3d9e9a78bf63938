/*
 * Holds the hub's common settings as view models. Refresh asks the hub manager for all settings
 * and, once that task completes, rebuilds CommonSettings from SensorHub.Settings, giving each view
 * model the manager and the setting's name, command, unit, value and limits.
 */
using System.Collections.ObjectModel;
using SensorEvaluation.Communications.ApplicationLayer;

namespace SensorEvaluation.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private ObservableCollection<CommonSettingViewModel> _commonSettingsViewmodels = new ObservableCollection<CommonSettingViewModel>();

        public ISensorHubManager SensorHubManager { private get; set; }

        public void Refresh()
        {
            if (SensorHubManager != null)
            {
                // The continuation runs after the request finishes. Its result is not read; the
                // list comes from SensorHub.Settings instead. Without a manager nothing happens.
                SensorHubManager.GetAllSettings().GetAwaiter().OnCompleted(
                    () =>
                    {
                        CommonSettings.Clear();
                        foreach (var setting in SensorHubManager.SensorHub.Settings)
                        {
                            CommonSettings.Add(new CommonSettingViewModel(SensorHubManager, setting.Name, setting.Command, setting.Unit,
                                setting.Value, setting.Min, setting.Max));
                        }
                    });
            }
        }

        public ObservableCollection<CommonSettingViewModel> CommonSettings
        {
            get => _commonSettingsViewmodels;
            set
            {
                _commonSettingsViewmodels = value;
                OnPropertyChanged(nameof(CommonSettings));
            }
        }
    }
}
