#pragma warning disable 1591

namespace Alnotor.MobileSMARTS.ServerAdmin {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 171 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RowDefinition ServerManagmentRow;
        
        #line default
        #line hidden
        
        
        #line 193 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RowDefinition LogRow;
        
        #line default
        #line hidden
        
        
        #line 211 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ColumnDefinition Servers;
        
        #line default
        #line hidden
        
        
        #line 215 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ColumnDefinition Properties;
        
        #line default
        #line hidden
        
        
        #line 262 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TreeView TreeViewServers;
        
        #line default
        #line hidden
        
        
        #line 279 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.DockPanel SelectedEditorPanel;
        
        #line default
        #line hidden
        
        
        #line 371 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock TextBoxLog;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Alnotor.MobileSMARTS.ServerAdmin;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
            return;
            case 2:
            this.ServerManagmentRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 3:
            this.LogRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 4:
            this.Servers = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 5:
            this.Properties = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 6:
            this.TreeViewServers = ((System.Windows.Controls.TreeView)(target));
            
            #line 262 "..\..\MainWindow.xaml"
            this.TreeViewServers.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.TreeViewServers_SelectedItemChanged);
            
            #line default
            #line hidden
            return;
            case 7:
            this.SelectedEditorPanel = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 8:
            this.TextBoxLog = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
