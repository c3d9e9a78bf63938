namespace SensorEvaluation.ViewModels
{
    using System.ComponentModel;

    /// <summary>
    /// Base of the view models: tells the views which property changed.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is public so that one view model can raise another's change, as a register does for
        /// its bit groups.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
