namespace SensorEvaluation.Commands
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action, ignoring the command parameter.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        /// <summary>
        /// Without canExecute, null is passed on so the command is always executable instead of
        /// wrapping a missing function.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(parameter => execute(), canExecute == null ? (Func<object, bool>)null : parameter => canExecute())
        {
        }
    }

    /// <summary>
    /// A command that runs an action on its command parameter; CanExecute is asked again whenever WPF re-queries commands.
    /// </summary>
    /// <typeparam name="T">The type of the command parameter.</typeparam>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this._execute = execute;
            this._canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The parameter is cast to T. A null parameter with a value-type T throws
        /// NullReferenceException, and a parameter of another type throws InvalidCastException.
        /// </summary>
        public bool CanExecute(object parameter) => this._canExecute == null || this._canExecute((T)parameter);

        public void Execute(object parameter) => this._execute((T)parameter);
    }
}
