/*
 * Keeps one shared status bar view model, created on the first access to GetInstance. Its
 * StatusBarMessage setter raises a change notification, so bound views show each new message, such
 * as the export message from the registers tab.
 */
namespace SensorEvaluation.ViewModels
{
    public class StatusBarViewModel : ViewModelBase
    {
        private static StatusBarViewModel _instance = null;

        //Singelton Pattern
        private static readonly object LockObject = new object();

        public static StatusBarViewModel GetInstance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                lock (LockObject)
                {
                    _instance = new StatusBarViewModel();
                }
                return _instance;
            }
        }

        public string StatusBarMessage
        {
            get => _message;
            set {
                _message = value;
                OnPropertyChanged("StatusBarMessage");
            }
        }
        private string _message = string.Empty;
    }
}
