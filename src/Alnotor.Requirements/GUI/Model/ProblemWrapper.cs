/*
 * Binds one problem to the list: a group and name for display, a tick box, the parameters passed
 * on each call, and the last result. Check and Fix call the problem and store what it returns. Any
 * exception becomes a result holding a single error, so callers never see it thrown. Every change
 * to IsChecked or CheckResult raises a notification, which the color converter and the view model
 * read.
 */
using Alnotor.Requirements.Problems;
using System;
using System.Collections.Generic;

namespace Alnotor.Requirements.GUI.Model
{
    public class ProblemWrapper : NotifyPropertyChanged
    {
        private Problems.IProblem _problem;
        private CheckResult checkResult;

        /// <summary>
        /// Starts ticked, so a new list runs every problem until the user unticks some.
        /// </summary>
        bool isChecked = true;

        public ProblemWrapper(string group, string name, IProblem problem)
        {
            this.Name = name;
            this._problem = problem;
            this.Group = group;
        }

        /// <summary>
        /// Null unless a caller sets it, as ProcessProblems does before Fix. It is passed to the
        /// problem unchanged.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                OnPropertyChanged(() => IsChecked);
            }
        }

        public CheckResult CheckResult 
        {
            get { return checkResult; }
            set
            {
                checkResult = value;
                OnPropertyChanged(() => CheckResult);
            }
        }

        public string Group { get; private set; }

        public string Name { get; private set; }

        public void Check()
        {
            try
            {
                // Assigned through the property, so the change notification fires on whichever
                // thread called Check.
                CheckResult = _problem.Check(Parameters);
            }
            catch (Exception ex)
            {
                CheckResult checkRes = new CheckResult();
                // Check keeps the stack trace in the error text, while Fix keeps only the message.
                checkRes.ProcessMessage(ex.Message + Environment.NewLine + ex.StackTrace, CheckResult.MessageType.Error);
                CheckResult = checkRes;
            }
        }

        public void Fix()
        {
            try
            {
                CheckResult = _problem.Fix(Parameters);
            }
            catch (Exception ex)
            {
                CheckResult checkRes = new CheckResult();
                checkRes.ProcessMessage(ex.Message, CheckResult.MessageType.Error);
                CheckResult = checkRes;
            }
        }

        public void ResetResult()
        {
            // A null result shows gray in the converter and hides the console text.
            CheckResult = null;
        }
    }
}
