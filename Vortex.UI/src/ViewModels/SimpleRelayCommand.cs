using System;
using System.Windows.Input;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// A command that always can run and hands its parameter to the given action.
    /// </summary>
    public class SimpleRelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public SimpleRelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
