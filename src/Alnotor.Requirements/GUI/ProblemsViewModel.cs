/*
 * View model behind the problem list. It wraps the given wrappers, or the full default list, in an
 * observable collection and exposes Check and Fix commands. Each command disables both commands
 * and shows a wait cursor on the UI thread, then works on a thread-pool thread. That work clears
 * every result through the dispatcher, calls Check or Fix on each ticked wrapper in order, and
 * re-enables the commands through the dispatcher in a finally block. The dispatcher is captured in
 * the constructor, so the view model must be created on the UI thread.
 */
using Alnotor.Requirements.GUI.Model;
using Alnotor.Requirements.Problems;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alnotor.Requirements.GUI
{
    public class ProblemsViewModel : NotifyPropertyChanged
    {
        private readonly Dispatcher _dispatcher;
        ProblemWrapper selected;
        /// <summary>
        /// The default list uses an empty application id.
        /// </summary>
        public ProblemsViewModel() : this(ProblemsFactory.GetAllProblemsWrapper(""))
        {
        }
        public ProblemsViewModel(System.Collections.Generic.List<ProblemWrapper> list)
        {
            // Captured here so that work on pool threads can reach back to the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // A null list gives an empty collection rather than a null one.
            if (list != null)
            { 
                this.Problems = new ObservableCollection<ProblemWrapper>(list);
            }
            else
            {
                this.Problems = new ObservableCollection<ProblemWrapper>();
            }

            this.CheckCommand = new Command(Check);
            this.FixCommand = new Command(Fix);
        }

        public Command CheckCommand { get; private set; }

        public Command FixCommand { get; private set; }

        public ObservableCollection<ProblemWrapper> Problems { get; private set; }

        public ProblemWrapper SelectedProblem
        {
            get { return selected; }
            // IsConsoleVisible depends on the selection, so it is raised together with it.
            set
            {
                selected = value;
                this.OnPropertyChanged(() => SelectedProblem);
                this.OnPropertyChanged(() => IsConsoleVisible);
            }
        }

        public bool IsConsoleVisible
        {
            get
            {
                // True only when the selected wrapper has a result whose Text is not empty.
                return SelectedProblem != null && SelectedProblem.CheckResult != null && !String.IsNullOrEmpty(SelectedProblem.CheckResult.Text);
            }
        }

        private void ResetResults()
        {
            foreach (var p in this.Problems)
            {
                p.ResetResult();
            }
        }

        private void Check(object parameter)
        {
            DisableCommands();
            // Both commands are already disabled, so a second click cannot start an overlapping
            // run while this one works.
            ThreadPool.QueueUserWorkItem(s => InternalCheck());
        }

        private void InternalCheck()
        {
            try
            {
                // Invoke is synchronous, so every result is cleared before the loop starts.
                // Wrappers that are not ticked keep a null result afterwards.
                Invoke(() => ResetResults());
                foreach (var p in this.Problems)
                {
                    if (p.IsChecked)
                    {
                        p.Check();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the loop, so the remaining wrappers are not run.
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                // Runs in finally, so the commands and the cursor come back even after a failure.
                Invoke(() => EnableCommands());
            }
        }

        private void Fix(object parameter)
        {
            DisableCommands();
            ThreadPool.QueueUserWorkItem(s => InternalFix());
        }

        /// <summary>
        /// Same flow as InternalCheck, but each ticked wrapper runs Fix, which may change the
        /// system.
        /// </summary>
        private void InternalFix()
        {
            try
            {
                Invoke(() => ResetResults());

                foreach (var p in this.Problems)
                {
                    if (p.IsChecked)
                    {
                        p.Fix();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                Invoke(() => EnableCommands());
            }
        }

        private void DisableCommands()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.CheckCommand.Disable();
            this.FixCommand.Disable();
        }

        private void EnableCommands()
        {
            Mouse.OverrideCursor = null;
            this.CheckCommand.Enable();
            this.FixCommand.Enable();
            // The selected problem's result has changed, so the console may now show or hide.
            this.OnPropertyChanged(() => IsConsoleVisible);
        }

        private void Invoke(Action action)
        {
            // Dispatcher.Invoke blocks the worker until the action has run on the UI thread.
            _dispatcher.Invoke(action);
        }
    }
}
