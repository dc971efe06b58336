using System;
using System.Windows.Input;

namespace Alnotor.Infrastructure.Forms.WPFControls
{
    /// <summary>Команда, которая всегда доступна и выполняет заданное действие с параметром.</summary>
    public class UserCommand : ICommand
    {
        private readonly Action<object> _execute;

        public UserCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
