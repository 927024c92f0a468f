/*
 * Provides property-change notification for view models, plus a nested command that forwards
 * execution and availability checks to delegates given at construction. Called with no argument,
 * OnPropertyChanged receives the calling member's name, so a property setter can call it bare.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FenroTec.ViewModels
{
    /// <summary>
    /// Base class for every ViewModel with MVVM support
    /// etc.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public class RelayCommand : ICommand
        {
            #region Fields

            private Action<object> execute;
            private Func<object, bool> canExecute;

            #endregion // Fields
            #region Constructors

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }

            #endregion // Constructors

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                // A null canExecute means the command is always available.
                return canExecute == null ? true : canExecute(parameter);
            }

            /// <summary>
            /// Subscribers are attached to CommandManager.RequerySuggested, so WPF re-asks
            /// CanExecute on its own input events; the command never raises this event itself.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public void Execute(object parameter)
            {
                // The delegate is called without a check, so a null execute given to the
                // constructor throws here.
                execute(parameter);
            }

            #endregion // ICommand Members
        }
    }
}
