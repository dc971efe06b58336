/*
 * Builds a fixed-size modal About dialog in code that shows the utility's title and the version of
 * the assembly containing AboutForm.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Окно "О программе": название и версия утилиты.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            // The version comes from the assembly name, so the dialog shows the assembly version.
            Assembly assembly = typeof(AboutForm).Assembly;
            Text = "О программе";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(360, 110);
            var label = new Label { Left = 12, Top = 12, Width = 336, Height = 50, Text = "Mobile SMARTS: Терминальный обмен данными с ТСД\r\nВерсия " + assembly.GetName().Version };
            var okButton = new Button { Text = "OK", Left = 273, Top = 72, DialogResult = DialogResult.OK };
            Controls.Add(label);
            Controls.Add(okButton);
            // One OK button serves as both Accept and Cancel button, so Enter and Esc both close
            // the dialog with DialogResult.OK.
            AcceptButton = CancelButton = okButton;
        }
    }
}
