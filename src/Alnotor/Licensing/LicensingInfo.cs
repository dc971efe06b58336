using System;
using System.Linq;
using System.Xml;

namespace Alnotor.Licensing
{
    /// <summary>
    /// Содержимое проверенной лицензии: приложение и устройства, на которые она выдана.
    /// </summary>
    public class LicensingInfo
    {
        private string appId;
        private DeviceLicensingInfo[] devices;

        /// <summary>Файл лицензии.</summary>
        public string FilePath { get; set; }

        /// <summary>Дата окончания технической поддержки (подписки на обновления).</summary>
        public DateTime SupportUntil { get; private set; }

        internal static LicensingInfo Load(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            return new LicensingInfo
            {
                appId = root.GetAttribute("appId"),
                SupportUntil = root.HasAttribute("supportUntil") ? XmlConvert.ToDateTime(root.GetAttribute("supportUntil"), XmlDateTimeSerializationMode.Local) : DateTime.MinValue,
                devices = root.GetElementsByTagName("Device").OfType<XmlElement>()
                    .Select(e => new DeviceLicensingInfo { DeviceId = e.GetAttribute("id") }).ToArray()
            };
        }

        public DeviceLicensingInfo GetDevice(string deviceId, LicenseManager.DeviceType type)
        {
            return devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsCompatibleByAppId(string appId)
        {
            return string.Equals(this.appId, appId, StringComparison.OrdinalIgnoreCase);
        }

        public DeviceLicensingInfo[] GetSupportedDevices()
        {
            return devices;
        }
    }

    public class DeviceLicensingInfo
    {
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Внешняя система, которая работает с базой (для учёта лицензий).
    /// </summary>
    public class LicenseExternalSystem
    {
        public string Type { get; set; }

        public bool RemoteCallsEnabled { get; set; }
    }

    /// <summary>
    /// Состояние лицензии документа: DemoDocument - документ загружен в демо-режиме (не больше трёх строк).
    /// </summary>
    public enum LicenseStatus
    {
        Licensed,
        DemoDocument
    }

    /// <summary>
    /// Для терминала нет кода устройства, на который выдана лицензия.
    /// </summary>
    public class MissingDeviceIdException : Exception
    {
        public MissingDeviceIdException() : base("В реестре терминала нет кода устройства.")
        {
        }
    }
}
