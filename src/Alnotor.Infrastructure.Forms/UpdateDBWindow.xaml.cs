/*
 * Lets the user choose a template of the same application and apply it to the database instance
 * passed in as DataContext. Only the two panels bind to the window itself, which leaves the
 * window's DataContext free to carry the AppInstance. AppTemplates loads and filters the templates
 * lazily, then picks the template whose file name SetActiveUpdate stored, or else the first one.
 * SelectedTemplate also notifies IsUpdateSelected so the buttons follow the selection. The update
 * button runs version and backup confirmations, then calls UpdateByTemplate under a wait cursor
 * and shows its message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Alnotor.Infrastructure.Forms {
    /// <summary>
    /// Логика взаимодействия для UpdateDBWindow.xaml
    /// </summary>
    public partial class UpdateDBWindow : Window, INotifyPropertyChanged {
        private AppsManager mgr = new AppsManager();
        private AppDescription descr;
        private AppDescriptionTemplateReference selectedTemplate;
        private List<AppDescriptionTemplateReference> appTemplates;
        private string _tempFileSelected;

        public UpdateDBWindow()
        {
            InitializeComponent();
            // Binding the panels instead of the window keeps the window's DataContext for the
            // AppInstance that Instance reads.
            buttonsPanel.DataContext = this;
            mainDataPanel.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string dispStr = Instance.GetAppDescription().GetDisplayString();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool IsUpdateSelected => SelectedTemplate != null;

        /// <summary>
        /// DataContext must be an AppInstance before any description or template is read, because
        /// the members below call through this property.
        /// </summary>
        public AppInstance Instance => this.DataContext as AppInstance;

        public string AppDisplayString => GetAppDescription().GetDisplayString();

        public AppDescription GetAppDescription()
        {
            // The description is cached on first use, so a DataContext changed later still reports
            // the first instance's description.
            if (descr == null)
            {
                descr = Instance.GetAppDescription();
            }

            return descr;
        }

        public AppDescriptionTemplateReference SelectedTemplate
        {
            get => selectedTemplate;
            set
            {
                // Assigning the same reference skips both notifications, so bindings are not
                // refreshed for nothing.
                if (selectedTemplate == value)
                {
                    return;
                }

                selectedTemplate = value;
                OnPropertyChanged("SelectedTemplate");
                OnPropertyChanged("IsUpdateSelected");
            }
        }

        public List<AppDescriptionTemplateReference> AppTemplates
        {
            get
            {
                // The list is fetched once and keeps only templates whose AppId matches the
                // current application; later reads reuse it.
                if (appTemplates == null)
                {
                    var allTemplates = mgr.GetAppTemplateList();
                    appTemplates = allTemplates.Where(t => t.AppDescription.AppId == GetAppDescription().AppId).ToList();
                }

                if (!string.IsNullOrEmpty(_tempFileSelected))
                {
                    // This runs on every read after SetActiveUpdate; if no template has the stored
                    // name, the selection becomes null and the fallback below picks the first
                    // template.
                    SelectedTemplate = appTemplates.FirstOrDefault(x => x.TemplateFileName == _tempFileSelected);
                    lbTemplates.Focus();
                }

                // For example, with three templates and no stored name the first is selected; an
                // empty list leaves the selection null and IsUpdateSelected false.
                if (SelectedTemplate == null && appTemplates.Count > 0)
                {
                    SelectedTemplate = appTemplates[0];
                }

                return appTemplates;
            }
        }

        public void SetActiveUpdate(AppDescriptionTemplateReference ad)
        {
            _tempFileSelected = ad.TemplateFileName;
            // Raising AppTemplates makes the binding read the getter again, which applies the
            // stored file name.
            OnPropertyChanged("AppTemplates");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void update_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTemplate == null)
            {
                return;
            }

            // An equal version asks for confirmation because it restores the original
            // configuration, and a lower version asks separately; a higher version needs no
            // confirmation here.
            if (SelectedTemplate.AppDescription.AppVersion == GetAppDescription().AppVersion)
            {
                if (MessageBox.Show("Выбранное Вами обновление имеет такую же версию как и текущая база! В таком случае обновление просто восстановит исходную версию конфигурации! Продолжить?", "Обновление базы данных Mobile SMARTS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            else if (SelectedTemplate.AppDescription.AppVersion < GetAppDescription().AppVersion)
            {
                if (MessageBox.Show("Вы выбрали обновление с МЕНЬШЕЙ версией чем текущая! Вы уверены, что хотите продолжить?", "Обновление базы данных Mobile SMARTS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Only a box that is explicitly unchecked triggers this warning, and continuing
            // requires OK.
            if (((this.backupCheck.IsChecked == false)) && (MessageBox.Show("ВНИМАНИЕ! Вы отключили бэкап базы данных перед обновлением!\r\nЭто может привести к потере данных в случае неудачного обновления!", "Обновление базы данных Mobile SMARTS", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK))
            {
                return;
            }

            if (MessageBox.Show("Закройте все приложения, работающие с данной базой данных! В запущенном виде их работа может привести к НЕКОРРЕКТНОМУ обновлению!\r\nВо время обновления работа с базой данных будет недоступна!", "Обновление базы данных Mobile SMARTS", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }

            string err = "";

            // The update call runs synchronously on the UI thread, so the wait cursor stays until
            // it returns and is then cleared.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // err receives a message that is shown after both success and failure.
            var isUpdated = SelectedTemplate.UpdateByTemplate(Instance, backupCheck.IsChecked == true, false, null, out err);
            System.Windows.Input.Mouse.OverrideCursor = null;

            if (isUpdated)
            {
                MessageBox.Show(string.Format("База данных Mobile SMARTS обновлена!\r\n{0}", err), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(string.Format("База данных Mobile SMARTS НЕ обновлена!\r\n{0}", err), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The window closes after every update attempt, successful or not.
            Close();
        }
    }
}
