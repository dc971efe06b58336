/*
 * Small progress window shown while files and settings are copied to the terminal.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
	/// <summary>
	/// Only builds the window; its owner must update and close it.
	/// </summary>
	public class ProcessForm : Form
	{
		/// <summary>
		/// Public so that code outside the form can set the status text and the progress value
		/// during setup.
		/// </summary>
		public Label Label;
		public ProgressBar ProgressBar;

		public ProcessForm()
		{
			Label = new Label();
			ProgressBar = new ProgressBar();
			// Layout is held while the controls are placed, then resumed once without forcing an
			// immediate layout pass.
			SuspendLayout();

			Label.Location = new Point(12, 12);
			Label.Size = new Size(376, 32);
			Label.Text = "Установка...";

			ProgressBar.Location = new Point(12, 50);
			ProgressBar.Size = new Size(376, 20);

			ClientSize = new Size(400, 84);
			Controls.Add(Label);
			Controls.Add(ProgressBar);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			// With no control box, the user cannot close the window mid-install.
			ControlBox = false;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Установка клиента";
			ResumeLayout(false);
		}
	}
}
