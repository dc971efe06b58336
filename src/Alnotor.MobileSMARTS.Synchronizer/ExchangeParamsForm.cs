/*
 * Builds a modal dialog in code for editing the exchange settings: a default folder, a grid of
 * per-terminal folders and two archive flags. The caller fills the four properties before
 * ShowDialog and reads them back after OK, as MainForm.exchangeParamsItem_Click does. The form
 * stores nothing itself; Cancel just leaves the caller's values untouched.
 */
using System.Collections;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Параметры обмена: папка обмена по умолчанию, папки отдельных терминалов (код устройства - папка) и режимы архива.
    /// </summary>
    public class ExchangeParamsForm : Form
    {
        /// <summary>
        /// Controls are created in field initializers, which run before the constructor body, so
        /// the properties can be read and written as soon as the form exists.
        /// </summary>
        private readonly TextBox folderBox = new TextBox { Left = 12, Top = 28, Width = 380 };
        /// <summary>
        /// With AllowUserToAddRows the grid always ends in an empty new row; the TerminalFolders
        /// getter skips it.
        /// </summary>
        private readonly DataGridView terminalsGrid = new DataGridView { Left = 12, Top = 82, Width = 460, Height = 150, AllowUserToAddRows = true };
        private readonly CheckBox archiveBox = new CheckBox { Left = 12, Top = 240, Width = 460, Text = "Сохранять копии документов в архиве" };
        private readonly CheckBox notDeleteBox = new CheckBox { Left = 12, Top = 264, Width = 460, Text = "Не удалять загруженные документы с терминала" };

        public ExchangeParamsForm()
        {
            Text = "Параметры обмена";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(484, 330);
            terminalsGrid.Columns.Add("deviceId", "Код терминала");
            terminalsGrid.Columns.Add("folder", "Папка обмена");
            terminalsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            var browseButton = new Button { Left = 397, Top = 27, Width = 75, Text = "Обзор..." };
            // The folder dialog opens at the current text, and the text changes only when the user
            // confirms with OK.
            browseButton.Click += (sender, e) =>
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = folderBox.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        folderBox.Text = dialog.SelectedPath;
            };
            // Buttons carry a DialogResult, so a click closes the modal dialog with that result
            // and no handler is needed.
            var okButton = new Button { Left = 316, Top = 296, Text = "OK", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Left = 397, Top = 296, Text = "Отмена", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[]
            {
                new Label { Left = 12, Top = 10, Width = 460, Text = "Папка обмена:" }, folderBox, browseButton,
                new Label { Left = 12, Top = 64, Width = 460, Text = "Папки обмена отдельных терминалов:" }, terminalsGrid,
                archiveBox, notDeleteBox, okButton, cancelButton
            });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public string DefaultFolder
        {
            get { return folderBox.Text; }
            set { folderBox.Text = value; }
        }

        /// <summary>
        /// Папки терминалов; при чтении возвращается новый словарь из строк таблицы.
        /// </summary>
        public IDictionary TerminalFolders
        {
            // Builds a fresh Hashtable on every read, so edits made to it never reach the grid.
            // Rows with a null or empty device code are dropped, a missing folder becomes "", and
            // a repeated code keeps the later row. Example: rows ("A","c:\x"), ("","c:\y"), ("A",
            // empty) give {A: ""}.
            get
            {
                var folders = new Hashtable();
                foreach (DataGridViewRow row in terminalsGrid.Rows)
                {
                    // A cell value that is not a string is treated like an empty code.
                    string deviceId = row.Cells[0].Value as string;
                    if (!row.IsNewRow && !string.IsNullOrEmpty(deviceId))
                        folders[deviceId] = row.Cells[1].Value as string ?? "";
                }
                return folders;
            }
            // Replaces every row with the entries of the given dictionary, in that dictionary's
            // enumeration order, which for a Hashtable is not the order of insertion.
            set
            {
                terminalsGrid.Rows.Clear();
                foreach (DictionaryEntry entry in value)
                    terminalsGrid.Rows.Add(entry.Key, entry.Value);
            }
        }

        public bool SustainArchive
        {
            get { return archiveBox.Checked; }
            set { archiveBox.Checked = value; }
        }

        public bool NotDeleteDocs
        {
            get { return notDeleteBox.Checked; }
            set { notDeleteBox.Checked = value; }
        }
    }
}
