/*
 * Main window whose two constructors differ only in the list given to the view model: the default
 * list, or a list a console run has already processed, so its results show at once.
 */
using Alnotor.Requirements.GUI.Model;
using System.Collections.Generic;
using System.Windows;

namespace Alnotor.Requirements.GUI
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            ProblemFix.DataContext = new ProblemsViewModel();
        }

        public MainWindow(System.Collections.Generic.List<ProblemWrapper> list)
        {
            InitializeComponent();

            ProblemFix.DataContext = new ProblemsViewModel(list);
        }
    }
}
