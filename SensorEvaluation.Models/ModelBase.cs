/*
 * Base for models that tell bindings, by property name, when a property has changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SensorEvaluation.Models
{
    public class ModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; with none attached it does
        /// nothing.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
