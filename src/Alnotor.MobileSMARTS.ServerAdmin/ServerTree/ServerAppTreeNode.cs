/*
 * Wraps one application instance for a server-admin tree and exposes its data and print service
 * settings, ports, placement text and live server status to a bound view through property-change
 * notifications. Port edits are held in nullable fields and are only copied into the instance's
 * cached settings by SaveSettings, which then writes configs and settings and clears the pending
 * values. ForceServersStatusUpdate either marks a disabled service as not installed or queues a
 * connection check with a shared helper, whose callback replaces the stored status and raises the
 * change event. The lock is static, so saves and instance swaps are serialized across every node.
 */
using Alnotor.Infrastructure;
using System;
using System.ComponentModel;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    public class ServerAppTreeNode : INotifyPropertyChanged
    {
        #region PropertyChanged Support

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// Static, so one node's SaveSettings also blocks UpdateInstance on any other node.
        /// </summary>
        private static object _lockPorts = new object();

        private Alnotor.Infrastructure.AppInstanceDataServiceConfig _dataConfig;
        private Alnotor.Infrastructure.AppInstancePrintServiceConfig _printConfig;
        /// <summary>
        /// Null means no pending edit, and the port getters then fall back to the cached settings.
        /// </summary>
        private ushort? _dataServerPort = null;
        private ushort? _printServerPort = null;
        private bool _settingsChanged = false;

        private Alnotor.Infrastructure.AppInstance _inst;

        public ServerAppTreeNode(Alnotor.Infrastructure.AppInstance inst)
        {
            this._inst = inst;
            // Both configs are built once from the constructor's instance; UpdateInstance does not
            // rebuild them, so they keep that instance's AppId and folder paths.
            this._dataConfig = new Alnotor.Infrastructure.AppInstanceDataServiceConfig(inst.AppId, inst.Folders.DataServicePath, Alnotor.Infrastructure.FolderInfo.GetPlatformDataServiceDir());
            this._printConfig = new Alnotor.Infrastructure.AppInstancePrintServiceConfig(inst.AppId, inst.Folders.PrintServicePath, Alnotor.Infrastructure.FolderInfo.GetPlatformPrintServiceDir());
        }

        /// <summary>
        /// Pending ports are copied into the cached settings before the SettingsChanged check, so
        /// with SettingsChanged false the return skips saving and leaves the pending fields set.
        /// For example, after DataServerPort = 8080 the cached port becomes 8080 but nothing is
        /// written.
        /// </summary>
        public void SaveSettings()
        {
            lock (_lockPorts)
            {
                if (this._dataServerPort.HasValue) this.Settings.ServerSettings.DataService.Port = this._dataServerPort.Value;
                if (this._printServerPort.HasValue) this.Settings.ServerSettings.PrintService.Port = this._printServerPort.Value;
                if (!this.SettingsChanged) return;

                // The data config is written only in local server mode; the print config is
                // written only when server settings exist and the print service is enabled.
                if (Instance.CacheSettings.LocalServerMode)
                {
                    this._dataConfig.Save(); //сохранили конфиги веб-сервера для приложения
                }
                if (Instance.CacheSettings.HasServerSettings && Instance.CacheSettings.ServerSettings.PrintService.Enabled)
                {
                    this._printConfig.Save();//сохранили конфиги веб-сервера для приложения
                }
                
                Alnotor.Infrastructure.AppInstanceSettings.SaveSettings(this.Settings, this.Instance.Folder);//сохраняем настройки приложения
                // After writing, GetSettings is called on the instance, which the Settings
                // property reads through.
                this.Instance.GetSettings();

                //сбрасываем изменённые порты
                _dataServerPort = null;
                // Clearing the pending ports makes the getters read the saved values from the
                // settings again.
                _printServerPort = null;
                // Going through the property raises PropertyChanged for SettingsChanged.
                SettingsChanged = false;
            }
        }

        public Alnotor.Infrastructure.AppInstanceDataServiceConfig DataConfig
        {
            get { return this._dataConfig; }
        }

        public Alnotor.Infrastructure.AppInstancePrintServiceConfig PrintConfig
        {
            get { return this._printConfig; }
        }

        /// <summary>
        /// The getter prefers an unsaved edit; the setter neither raises PropertyChanged nor sets
        /// SettingsChanged, so a caller must set that flag for SaveSettings to persist anything.
        /// </summary>
        public UInt16 DataServerPort
        {
            get
            {
                if (this._dataServerPort.HasValue) return this._dataServerPort.Value;
                return this.Settings.ServerSettings.DataService.Port;
            }
            set
            {
                _dataServerPort = value;
            }
        }

        public UInt16 PrintServerPort
        {
            get
            {
                if (this._printServerPort.HasValue) return this._printServerPort.Value;
                return this.Settings.ServerSettings.PrintService.Port;
            }
            set
            {
                _printServerPort = value;
            }
        }

        /// <summary>
        /// The first matching check wins: a service in the current folder takes priority, then a
        /// missing config means not installed, otherwise the main installation is reported.
        /// </summary>
        public string DataServicePlacement
        {
            get
            {
                if (this.Instance.Folders.IsDataServiceInCurrentFolder) return "из папки базы данных Mobile SMARTS";
                if (!this._dataConfig.HasAnyConfig) return "приложение не установлено";
                return "основной (из установки Mobile SMARTS)";
            }
        }

        public string PrintServicePlacement
        {
            get
            {
                if (this.Instance.Folders.IsPrintServiceInCurrentFolder) return "из папки базы данных Mobile SMARTS";
                if (!this._printConfig.HasAnyConfig) return "приложение не установлено";
                return "основной (из установки Mobile SMARTS)";
            }
        }


        public bool SettingsChanged
        {
            get { return _settingsChanged; }
            set
            {
                _settingsChanged = value;
                OnPropertyChanged("SettingsChanged");
            }
        }


        public Alnotor.Infrastructure.AppInstance Instance
        {
            get { return this._inst; }
        }

        public void UpdateInstance(Alnotor.Infrastructure.AppInstance inst)
        {
            // Only the reference is swapped, so Settings, ServerSettings and both address
            // properties follow the new instance while the configs do not.
            lock (_lockPorts) this._inst = inst;
        }

        public Alnotor.Infrastructure.AppInstanceSettings Settings
        {
            get { return this._inst.CacheSettings; }
        }

        public Alnotor.Infrastructure.AppInstanceServerSettings ServerSettings
        {
            get { return this._inst.CacheSettings.ServerSettings; }
        }

        public string DataServerAddress
        {
            get 
            {
                try
                {
                    return new Uri(this.Instance.CacheSettings.GetDataServerAddress()).GetLeftPart(UriPartial.Authority);
                }
                catch
                {
                    return "";
                }
            }
        }

        public string PrintServerAddress
        {
            get
            {
                try
                {
                    return new Uri(this.Instance.CacheSettings.GetPrintServerAddress()).GetLeftPart(UriPartial.Authority);
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// A disabled service whose status is already NOT_INSTALLED is left alone, so repeated
        /// calls raise no repeated notifications; an enabled service queues a request carrying the
        /// status getter and the completion callback.
        /// </summary>
        public void ForceServersStatusUpdate()
        {
            if (this.Settings.ServerSettings != null && this.Settings.ServerSettings.DataService != null)
            {
                //если сервер выключен - не пытаемся соединиться
                if (!this.Settings.ServerSettings.DataService.Enabled && _dataServerStatus.Code != Infrastructure.WebServerStatus.StatusCode.NOT_INSTALLED)
                {
                    // The Code is changed in place on the existing status object, unlike the
                    // callback, which replaces the whole object.
                    this._dataServerStatus.Code = Infrastructure.WebServerStatus.StatusCode.NOT_INSTALLED;
                    OnPropertyChanged("DataServerStatus");
                }
                else if (this.Settings.ServerSettings.DataService.Enabled)
                    Alnotor.MobileSMARTS.ServerAdmin.ServerTree.WebServiceCheckConnectionHelper.Instance.AddRequest(this.DataServerAddress, _getDataServerStatus, _dataServerStatus_OnStatusChanged);
            }

            if (this.Settings.ServerSettings != null && this.Settings.ServerSettings.PrintService != null)
            {
                if (!this.Settings.ServerSettings.PrintService.Enabled && _printServerStatus.Code != Infrastructure.WebServerStatus.StatusCode.NOT_INSTALLED)
                {
                    this._printServerStatus.Code = Infrastructure.WebServerStatus.StatusCode.NOT_INSTALLED;
                    OnPropertyChanged("PrintServerStatus");
                }
                else if (this.Settings.ServerSettings.PrintService.Enabled)
                    Alnotor.MobileSMARTS.ServerAdmin.ServerTree.WebServiceCheckConnectionHelper.Instance.AddRequest(this.PrintServerAddress, _getPrintServerStatus, _printServerStatus_OnStatusChanged); 
            }
        }

        /// <summary>
        /// Static and shared by all nodes; the status getters pass it the node's current instance.
        /// </summary>
        private static LocalServerManager _srvManager = new LocalServerManager(false);

        private Alnotor.Infrastructure.WebServerStatus _getDataServerStatus()
        {
            return _srvManager.GetDataServerStatus(this.Instance);
        }

        private Alnotor.Infrastructure.WebServerStatus _dataServerStatus = new Alnotor.Infrastructure.WebServerStatus();

        public Alnotor.Infrastructure.WebServerStatus DataServerStatus
        {
            get { return this._dataServerStatus; }
        }

        /// <summary>
        /// Replaces the stored status with the request's result and then notifies the view so
        /// bindings re-read DataServerStatus.
        /// </summary>
        private void _dataServerStatus_OnStatusChanged(WebServiceCheckConnectionRequest req)
        {
            this._dataServerStatus = req.Result;
            OnPropertyChanged("DataServerStatus");
        }

        private Alnotor.Infrastructure.WebServerStatus _getPrintServerStatus()
        {
            return _srvManager.GetPrintServerStatus(this.Instance);
        }

        private Alnotor.Infrastructure.WebServerStatus _printServerStatus = new Alnotor.Infrastructure.WebServerStatus();

        public Alnotor.Infrastructure.WebServerStatus PrintServerStatus
        {
            get { return this._printServerStatus; }
        }

        /// <summary>
        /// Same pattern as the data callback, for PrintServerStatus.
        /// </summary>
        private void _printServerStatus_OnStatusChanged(WebServiceCheckConnectionRequest req)
        {
            this._printServerStatus = req.Result;
            OnPropertyChanged("PrintServerStatus");
        }

        public bool IsDataServiceConfigAvailable
        {
            get
            {
                // Always true whatever the instance or config state.
                return true;
            }
        }



    }
}
