/*
 * Two WPF dialogs for the server's debug request log. LogSettingsView shows the
 * LoggerDebugSettings object handed to its Settings property and edits it: picking a level swaps
 * in a fresh preset object, and the include and exclude lists take new filters or lose the
 * selected one. Each new filter comes from a modal LogSettingsFilterAddView, which builds one
 * LoggerFilterSettings and lets the user try its expression on sample text before OK. Both windows
 * are their own data context, and because most of their properties do not notify by themselves,
 * each refreshes its bindings by raising PropertyChanged by name.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;

namespace Alnotor.MobileSMARTS.ServerAdmin {
    public partial class LogSettingsFilterAddView : Window, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Current settings object
        /// </summary>
        public LoggerFilterSettings Settings { get; set; }

        /// <summary>
        /// The sample text is set before InitializeComponent and DataContext, so the first binding
        /// pass already reads it; Settings starts as a new filter whose type is the enum default,
        /// RequestIP, with a null expression.
        /// </summary>
        public LogSettingsFilterAddView() {
            CheckRegexText = "192.168.1.1";

            Settings = new LoggerFilterSettings();

            InitializeComponent();
            DataContext = this;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Choosing a type replaces the sample text with one suited to that type and clears the
        /// last test result; UpdateValues is needed because both texts are plain auto-properties.
        /// </summary>
        public LoggerFilterType FilterType {
            get { return Settings.FilterType; }
            set {
                Settings.FilterType = value;

                if (value == LoggerFilterType.RequestIP) {
                    CheckRegexText = "192.168.1.1";
                } else if (value == LoggerFilterType.RequestMethodsName) {
                    CheckRegexText = "SHGetLineIndexFromSelection";
                }

                ResultRegexText = "";
                UpdateValues();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The dialog closes with true only when IsValidRegex accepts the expression, so a filter
        /// returned by OK always holds a non-empty expression that compiles; Cancel skips the
        /// check.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e) {
            if (!Settings.IsValidRegex()) {
                MessageBox.Show("Неверное регулярное выражение!");
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            ResultRegexText = "";

            System.Text.RegularExpressions.Regex reg;
            
            // A null or malformed expression throws from the Regex constructor; its message is
            // shown as the result and the handler returns without testing.
            try {
                reg = new System.Text.RegularExpressions.Regex(Settings.RegEx);
            } catch (System.Exception ex) {
                ResultRegexText = "Неверное выражение - " + ex.Message;
                UpdateValues();
                return;
            }

            System.Text.RegularExpressions.Match match = reg.Match(CheckRegexText);
            if (match.Success) {
                ResultRegexText = "Совпало." + System.Environment.NewLine;
                // Group 0 is always the whole match, so an expression without parentheses still
                // lists one line.
                for (int i = 0; i < match.Groups.Count; ++i) {
                    ResultRegexText += "Группа " + i.ToString() + ":\t" + match.Groups[i].Value + System.Environment.NewLine;
                }
            } else {
                ResultRegexText = "Нет совпадений.";
            }

            UpdateValues();
        }

        /// <summary>
        /// Neither text raises a change by itself; edits from code reach the view only through
        /// UpdateValues.
        /// </summary>
        public string CheckRegexText { get; set; }

        public string ResultRegexText { get; set; }

        private void UpdateValues() {
            SendPropertyChanged("ResultRegexText");
            SendPropertyChanged("CheckRegexText");
        }

        protected virtual void SendPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


    public partial class LogSettingsView : Window, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// _mainWnd is only exposed through MainWnd, for bindings; the two selected filters come
        /// from the lists and are used by the remove buttons.
        /// </summary>
        private MainWindow _mainWnd;
        private LoggerDebugSettings _settings;
        private LoggerFilterSettings _selectedInclude, _selectedExclude;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public LogSettingsView(MainWindow wnd) {
            _mainWnd = wnd;
            InitializeComponent();
            DataContext = this;
        }

        public MainWindow MainWnd { get { return _mainWnd; } }

        /// <summary>
        /// Settings must be set before the window binds, because the level and list getters
        /// dereference _settings. The level setter replaces the object, so a caller has to read
        /// Settings back after the dialog instead of keeping the reference it passed in.
        /// </summary>
        public LoggerDebugSettings Settings {
            get { return _settings; }
            set { _settings = value; UpdateValues(); }
        }

        public LoggerDebugSettings.DebugType LoggerDebugType {
            get { return _settings.LoggerDebugType; }
            set {
                // The new object drops the earlier filters and log flags. Off clears all four
                // flags, while Debug and Full get the same exclusion filters and differ only in
                // the level they store.
                LoggerDebugSettings s = new LoggerDebugSettings();

                switch (value) {
                    case LoggerDebugSettings.DebugType.Off:
                        s.LoggerDebugType = LoggerDebugSettings.DebugType.Off;
                        s.LogRequestBody = false;
                        s.LogRequestHeader = false;
                        s.LogResponseBody = false;
                        s.LogResponseHeader = false;
                        break;
                    case LoggerDebugSettings.DebugType.Debug:
                        s.LoggerDebugType = LoggerDebugSettings.DebugType.Debug;
                        ExcludeExchange(s);
                        break;
                    case LoggerDebugSettings.DebugType.Full:
                        s.LoggerDebugType = LoggerDebugSettings.DebugType.Full;
                        ExcludeExchange(s);
                        break;
                    default:
                        break;
                }

                _settings = s;
                UpdateValues();
            }
        }

        /// <summary>
        /// Appends sixteen method-name exclusion filters, one per name. Because they are appended,
        /// a second call on the same object would add duplicates; the shown code calls it only on a
        /// fresh object.
        /// </summary>
        private void ExcludeExchange(LoggerDebugSettings settings)
        {
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "InitializeService" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "CheckConnection" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "CheckUpdateStatus" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetClientData" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetClientDataMini" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetLicenseFilesForDevice" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "RefreshProductsFile" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetProductsVersion" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "BeginGetProductsBookZip" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "ActionIsStream" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "EndGetProductsBookZip" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "BeginGetTablesZip" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "EndGetTablesZip" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetDocumentIdsForProcessing" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "GetDistributedDocumentsCountForTypes" });
            settings.FilterExclude.Add(new LoggerFilterSettings() { FilterType = LoggerFilterType.RequestMethodsName, RegEx = "SaveClientErrorLog" });
        }
        /// <summary>
        /// Each read copies the list into a new collection, so additions and removals show only
        /// after PropertyChanged for this name. The items are the same objects as in the list,
        /// which lets Remove find the selected one.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LoggerFilterSettings> FilterExclude {
            get { return new System.Collections.ObjectModel.ObservableCollection<LoggerFilterSettings>(_settings.FilterExclude); }
        }
        public System.Collections.ObjectModel.ObservableCollection<LoggerFilterSettings> FilterInclude {
            get { return new System.Collections.ObjectModel.ObservableCollection<LoggerFilterSettings>(_settings.FilterInclude); }
        }

        public LoggerFilterSettings SelectedInclude { get { return _selectedInclude; } set { _selectedInclude = value; } }
        public LoggerFilterSettings SelectedExclude { get { return _selectedExclude; } set { _selectedExclude = value; } }

        /// <summary>
        /// The filter is added only when the dialog returns true, so its expression has already
        /// passed IsValidRegex.
        /// </summary>
        private void AddExclude_Click(object sender, RoutedEventArgs e) {
            LogSettingsFilterAddView window = new LogSettingsFilterAddView();
            window.Owner = this;
            if (window.ShowDialog() == true) {
                _settings.FilterExclude.Add(window.Settings);

                UpdateValues();
            }
        }
        /// <summary>
        /// List.Remove compares by reference here, since LoggerFilterSettings does not override
        /// Equals; with nothing selected, only the refresh runs.
        /// </summary>
        private void RemoveExclude_Click(object sender, RoutedEventArgs e) {
            if (_selectedExclude != null) {
                _settings.FilterExclude.Remove(_selectedExclude);
            }

            UpdateValues();
        }
        private void AddInclude_Click(object sender, RoutedEventArgs e) {
            LogSettingsFilterAddView window = new LogSettingsFilterAddView();
            window.Owner = this;
            if (window.ShowDialog() == true) {
                _settings.FilterInclude.Add(window.Settings);

                UpdateValues();
            }
        }
        private void RemoveInclude_Click(object sender, RoutedEventArgs e) {
            if (_selectedInclude != null) {
                _settings.FilterInclude.Remove(_selectedInclude);
            }

            UpdateValues();
        }

        private void ok_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Announces all four names, because the lists are rebuilt copies and the level setter may
        /// have replaced Settings.
        /// </summary>
        private void UpdateValues() {
            SendPropertyChanged("FilterExclude");
            SendPropertyChanged("FilterInclude");
            SendPropertyChanged("Settings");
            SendPropertyChanged("LoggerDebugType");
        }

        protected virtual void SendPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
