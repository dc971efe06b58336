/*
 * View-model for one base in the manager tree, plus the group that holds such bases. The main
 * window creates InstanceDisplay objects while building the tree, passing an error message when
 * the base's settings failed to load. A background check later fills the update and support
 * properties. Their setters raise PropertyChanged so bound templates refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Alnotor.Infrastructure.CheckUpdate;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// База в дереве менеджера: её режим, ошибка загрузки настроек, доступное обновление и срок поддержки.
    /// </summary>
    public class InstanceDisplay : INotifyPropertyChanged
    {
        private bool updateAvailable;
        private bool supportExpired;
        private DateTime supportUntilDate;
        private SoftwareVersionDescription newVersionInfo;

        /// <summary>
        /// error is null for a base whose settings loaded. Any non-null value, even an empty
        /// string, marks the base as failed.
        /// </summary>
        public InstanceDisplay(AppInstance instance, string error)
        {
            Instance = instance;
            Error = error;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public AppInstance Instance { get; private set; }

        public string Error { get; private set; }

        public bool IsError
        {
            get { return Error != null; }
        }

        /// <summary>Сервер базы на этом компьютере; null, если настройки не читаются.</summary>
        public bool? IsServer
        {
            // Reads cached settings only when there was no load error, so a failed base gives null
            // instead of touching settings that could not be read.
            get { return IsError ? (bool?)null : Instance.CacheSettings.LocalServerMode; }
        }

        public bool? IsRemoteServer
        {
            get { return IsError ? (bool?)null : Instance.CacheSettings.RemoteServerMode; }
        }

        public SoftwareVersionDescription NewVersionInfo
        {
            get { return newVersionInfo; }
            set { newVersionInfo = value; OnPropertyChanged("NewVersionInfo"); }
        }

        public bool UpdateAvailable
        {
            get { return updateAvailable; }
            // Each setter raises PropertyChanged even when the value is unchanged.
            set { updateAvailable = value; OnPropertyChanged("UpdateAvailable"); }
        }

        public bool SupportExpired
        {
            get { return supportExpired; }
            set { supportExpired = value; OnPropertyChanged("SupportExpired"); }
        }

        public DateTime SupportUntilDate
        {
            get { return supportUntilDate; }
            set { supportUntilDate = value; OnPropertyChanged("SupportUntilDate"); }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Группа баз в дереве (без сервера, локальный сервер, удалённое подключение, с ошибками).</summary>
    public class InstanceGroup
    {
        public string Name { get; set; }

        public List<InstanceDisplay> AppInstances { get; set; }
    }
}
