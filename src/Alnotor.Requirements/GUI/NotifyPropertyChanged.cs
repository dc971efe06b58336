/*
 * Base class that raises PropertyChanged, taking the property name either as a string or from a
 * lambda such as () => IsChecked, so the name follows renames.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Alnotor.Requirements.GUI
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // The lambda body must be a plain member access, or this cast throws. For example, ()
            // => SelectedProblem yields "SelectedProblem".
            var name = ((MemberExpression)property.Body).Member.Name;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copying the handler to a local first means an unsubscribe between the null test and
            // the call cannot leave it null.
            var h = this.PropertyChanged;
            if (h != null)
            {
                h(sender, e);
            }
        }
    }
}
