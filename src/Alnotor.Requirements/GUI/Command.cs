/*
 * Command for the view model's buttons: runs the given action and can be switched off while a
 * check or fix is running. Enable and Disable change CanExecute and raise CanExecuteChanged, so
 * bound buttons grey out and come back.
 */
using System;
using System.Windows.Input;

namespace Alnotor.Requirements.GUI
{
    public class Command : ICommand
    {
        private readonly Action<object> _execute;
        private bool _enabled = true;

        public Command(Action<object> execute)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _enabled;
        }

        public void Execute(object parameter)
        {
            if (_enabled)
            {
                _execute(parameter);
            }
        }

        public void Enable()
        {
            SetEnabled(true);
        }

        public void Disable()
        {
            SetEnabled(false);
        }

        private void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            var h = CanExecuteChanged;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }
    }
}
