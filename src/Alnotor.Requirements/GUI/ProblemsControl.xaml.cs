/*
 * User control that shows the problem list; the main window sets its data context to a
 * ProblemsViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Requirements.GUI
{
    /// <summary>
    /// Логика взаимодействия для ProblemsControl.xaml
    /// </summary>
    public partial class ProblemsControl : UserControl
    {
        public ProblemsControl()
        {
            InitializeComponent();
        }
    }
}
