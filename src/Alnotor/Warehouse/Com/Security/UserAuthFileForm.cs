/*
 * Shows a modal login dialog in which a user name and password are checked against the user list
 * returned by the connector. A user gets in only if their group does not exceed the group passed
 * in. The constructor only lays out the controls. Authenticate fills the name list, then shows the
 * dialog again and again until a login succeeds or the dialog is cancelled or closed.
 */
using System.Linq;
using System.Windows.Forms;
using Alnotor.Security;

namespace Alnotor.Warehouse.Com.Security
{
    /// <summary>
    /// Вход пользователя базы: имя и пароль из её списка пользователей (Alnotor.Warehouse.Authorization.xml).
    /// </summary>
    public class UserAuthFileForm : Form
    {
        /// <summary>
        /// The list holds the user names, but the user is looked up by the box's Text, so a typed
        /// name is matched the same way as a picked one.
        /// </summary>
        private readonly ComboBox loginBox = new ComboBox { Left = 110, Top = 12, Width = 200 };
        private readonly TextBox passwordBox = new TextBox { Left = 110, Top = 42, Width = 200, UseSystemPasswordChar = true };
        /// <summary>
        /// Holds the reason for the last failed attempt and is visible when the dialog is shown
        /// again.
        /// </summary>
        private readonly Label errorLabel = new Label { Left = 12, Top = 72, Width = 298, ForeColor = System.Drawing.Color.Red };

        public UserAuthFileForm(string appFolder)
        {
            Text = "Вход в базу";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(322, 130);
            // Each button's DialogResult closes the dialog with that result, and the loop in
            // Authenticate is driven by it.
            var okButton = new Button { Left = 154, Top = 96, Text = "Войти", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Left = 235, Top = 96, Text = "Отмена", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[]
            {
                new Label { Left = 12, Top = 15, Width = 95, Text = "Пользователь:" }, loginBox,
                new Label { Left = 12, Top = 45, Width = 95, Text = "Пароль:" }, passwordBox, errorLabel, okButton, cancelButton
            });
            // Enter triggers the OK button and Esc triggers Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>Имя вошедшего пользователя; пустое, если в базе нет пользователей.</summary>
        public string CurrentLogin { get; private set; }

        /// <param name="group">наименьшие права, нужные для работы</param>
        /// <param name="allowWithoutUsers">пускать без входа, если в базе нет пользователей</param>
        public bool Authenticate(StorageConnector connector, RoleUserGroup group, bool allowWithoutUsers)
        {
            UserCollection users = connector.GetAuthorization().Users;
            // With no users the dialog is never shown, so the result depends only on
            // allowWithoutUsers.
            if (users.Count == 0)
            {
                CurrentLogin = "";
                return allowWithoutUsers;
            }
            loginBox.Items.AddRange(users.Select(u => (object)u.Name).ToArray());
            // Selecting index 0 is safe here because the list has at least one name at this point.
            loginBox.SelectedIndex = 0;
            while (ShowDialog() == DialogResult.OK)
            {
                User user = users.FirstOrDefault(u => u.Name == loginBox.Text);
                // A user passes when Group <= group; for example, with group 2 required, a user in
                // group 1 or 2 is admitted and one in group 3 is refused.
                if (user != null && user.CheckPassword(passwordBox.Text) && user.Group <= group)
                {
                    CurrentLogin = user.Name;
                    return true;
                }
                // The rights message wins whenever the user exists and their group is too high,
                // even if the password was also wrong.
                errorLabel.Text = user != null && user.Group > group ? "Недостаточно прав для работы с базой." : "Неверное имя пользователя или пароль.";
                // The password is cleared for the next attempt, while the chosen name is kept.
                passwordBox.Text = "";
            }
            return false;
        }
    }
}
