using System.Windows;
using System.Windows.Media;

namespace Alnotor.Common
{
    public static class VisualTreeExtensions
    {
        /// <summary>Ближайший предок элемента в визуальном дереве, имеющий тип T; null, если его нет.</summary>
        public static T FindParent<T>(this DependencyObject element) where T : class
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
