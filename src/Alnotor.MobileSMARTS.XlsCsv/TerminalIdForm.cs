/*
 * Dialog showing the terminal id in a read-only text box with a copy button. Loading the form
 * calls BeginGetTerminalId. The answer arrives through the synchronizer's WorkCompleted event, and
 * the handler marshals it to the UI thread with Invoke before setting the text. The form
 * subscribes in its constructor and unsubscribes both on close and on dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.Warehouse;
using System.Threading;


namespace Alnotor.MobileSMARTS
{
    public class TerminalIdForm : System.Windows.Forms.Form
    {
        private Button closeButton;
        private Label label1;
        private TextBox textBox;
        private Button copyButton;
        private Label label2;
        private System.ComponentModel.Container components = null;

        private Synchronizer synchronizer;
        public TerminalIdForm(Synchronizer synchronizer)
        {
            this.synchronizer = synchronizer;
            this.synchronizer.WorkCompleted += new WorkCompletedEventHandler(this.synchronizer_WorkCompleted);

            InitializeComponent();
        }

        #region Overrides methods

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    components.Dispose();
                }
            }
            // Removing the handler again after OnClosed has no effect, since removing a delegate
            // that is not attached does nothing.
            this.synchronizer.WorkCompleted -= new WorkCompletedEventHandler(this.synchronizer_WorkCompleted);
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Forms Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TerminalIdForm));
            this.closeButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox = new System.Windows.Forms.TextBox();
            this.copyButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            resources.ApplyResources(this.closeButton, "closeButton");
            this.closeButton.Name = "closeButton";
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // label1
            // 
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBox
            // 
            resources.ApplyResources(this.textBox, "textBox");
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            // 
            // copyButton
            // 
            resources.ApplyResources(this.copyButton, "copyButton");
            this.copyButton.Name = "copyButton";
            this.copyButton.Click += new System.EventHandler(this.copyButton_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // TerminalIdForm
            // 
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.copyButton);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "TerminalIdForm";
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Methods
        /// <summary>
        /// Установить текст описания редактируемого значения.
        /// </summary>
        public string Description
        {
            set { label1.Text = value; }
            get { return label1.Text; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GetTerminalId();
        }
        #endregion

        #region Event handlers
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.synchronizer.WorkCompleted -= new WorkCompletedEventHandler(this.synchronizer_WorkCompleted);
        }
        #endregion

        private void GetTerminalId()
        {
            synchronizer.BeginGetTerminalId();
        }


        #region Buttons command processing//-------------------------------------------------------

        /// <summary>
        /// Нажатие кнопки копирования.
        /// </summary>
        private void copyButton_Click(object sender, System.EventArgs e)
        {
            // Clipboard access can fail while another process holds the clipboard, so up to five
            // attempts are made, with a random pause of 20–299 ms after each failure; if all fail,
            // nothing is reported.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetDataObject(textBox.Text);
                }
                catch
                {
                    Thread.Sleep(new Random().Next(20, 300));
                    continue;
                }
                break;
            }
        }

        private void closeButton_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
        #endregion

        private void OnWorkCompleted(object sender, WorkCompleteInfo e)
        {
            // An exception result shows an error marker, a null or empty result shows a prompt to
            // install and start the terminal program, and anything else shows the result text.
            if (e.Result is Exception)
            {
                textBox.Text = "ОШИБКА!";
            }
            else
            {
                if (e.Result == null || e.Result.ToString() == "")
                {
                    textBox.Text = "Установите и запустите программу ТСД";
                }
                else
                {
                    textBox.Text = e.Result as string;
                }
            }
        }

        private void synchronizer_WorkCompleted(object sender, WorkCompleteInfo e)
        {
            // Invoke blocks the raising thread until the text box has been updated on the form's
            // thread.
            this.Invoke(new WorkCompletedEventHandler(OnWorkCompleted), new object[] { sender, e });
        }
    }
}
