/*
 * Shows a fixed-size dialog that lists registered bases by name, filled from apps.xml reread when
 * the form is built, with the first entry preselected. OK, Enter or a double-click on an item
 * closes it with DialogResult.OK, and the caller then reads the choice from SelectedAppInstance.
 * Assigning InstancesForShowing replaces the whole list.
 */
using System.Windows.Forms;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Выбор базы из списка зарегистрированных (по умолчанию - всех баз реестра).
    /// </summary>
    public class AppSelectForm : Form
    {
        /// <summary>
        /// DisplayMember makes each item show its Name property instead of ToString.
        /// </summary>
        private readonly ListBox list = new ListBox { Left = 12, Top = 12, Width = 360, Height = 200, DisplayMember = "Name" };

        public AppSelectForm()
        {
            Text = "Выбор базы";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(384, 260);
            var okButton = new Button { Left = 216, Top = 224, Text = "OK", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Left = 297, Top = 224, Text = "Отмена", DialogResult = DialogResult.Cancel };
            // A double-click with nothing selected leaves the dialog open.
            list.DoubleClick += (sender, e) => { if (list.SelectedItem != null) DialogResult = DialogResult.OK; };
            Controls.AddRange(new Control[] { list, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Reload is forced, so the list reflects the file at this moment; a caller can assign
            // another collection afterwards.
            InstancesForShowing = new AppsManager().GetAppInstances(true);
        }

        public AppInstanceCollection InstancesForShowing
        {
            set
            {
                // Clearing first makes assignment replace the items rather than append to them.
                list.Items.Clear();
                foreach (AppInstance instance in value)
                    list.Items.Add(instance);
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;
            }
        }

        public AppInstance SelectedAppInstance
        {
            // Null when nothing is selected, as happens with an empty list.
            get { return list.SelectedItem as AppInstance; }
        }
    }
}
