/*
 * Builds a fixed, centred dialog that shows a message with an OK button, plus Cancel when asked.
 * Each button's DialogResult ends ShowDialog, Enter presses OK, and Escape presses Cancel when
 * Cancel is present.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SetupProject.Addition.Wix
{
    /// <summary>Сообщение установщика: OK, а с withCancel ещё и "Отмена" (DialogResult.Cancel прерывает установку).</summary>
    public class InformationForm : Form
    {
        public InformationForm(string message, bool withCancel)
        {
            Text = "Предупреждение";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(460, 200);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            // The right-to-left flow puts OK, which is added first, at the right edge, with Cancel
            // to its left.
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            if (withCancel)
            {
                var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(cancel);
                CancelButton = cancel;
            }
            // The label is added before the bottom-docked panel, so WinForms docks the panel first
            // and the label fills the space above it.
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(12) });
            Controls.Add(buttons);
        }
    }
}
