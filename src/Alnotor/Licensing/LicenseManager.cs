using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Alnotor.Licensing
{
    /// <summary>
    /// Файлы лицензий (lic*.xml). Лицензия подписана производителем и принимается, только если её подпись
    /// проверена открытым ключом производителя; в этой сборке ключа нет, поэтому любая лицензия отклоняется.
    /// </summary>
    public static class LicenseManager
    {
        public enum DeviceType
        {
            Terminal
        }

        /// <summary>Открытый ключ производителя для проверки подписи лицензий (в этой сборке отсутствует).</summary>
        private static readonly System.Security.Cryptography.AsymmetricAlgorithm makerKey = null;

        public static string[] GetLicenseFiles(string[] folders)
        {
            return folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                .SelectMany(f => Directory.GetFiles(f, "lic*.xml")).ToArray();
        }

        /// <summary>
        /// Проверяет, что в папках есть действующая лицензия на устройство для базы; иначе исключение.
        /// </summary>
        public static void CheckLicense(string[] folders, string deviceId, Alnotor.Infrastructure.AppInstance appInstance, string externalSystem, string environmentId)
        {
            foreach (string file in GetLicenseFiles(folders))
            {
                try
                {
                    LicensingInfo info = GetLicensingInfo(file);
                    if (info.IsCompatibleByAppId(appInstance.AppId) && info.GetDevice(deviceId, DeviceType.Terminal) != null)
                        return;
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
                }
            }
            throw new InvalidOperationException(string.Format("Лицензия для терминала '{0}' не обнаружена.", deviceId));
        }

        /// <summary>
        /// Проверенные лицензии из папки лицензий базы и папки лицензий платформы; непроверенные пропускаются (с записью в журнал).
        /// </summary>
        public static IEnumerable<LicensingInfo> LoadLicenses(string licenseFolder, string platformLicenseFolder)
        {
            var licenses = new List<LicensingInfo>();
            foreach (string file in GetLicenseFiles(new[] { licenseFolder, platformLicenseFolder }).Distinct())
            {
                try
                {
                    licenses.Add(GetLicensingInfo(file));
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", file), ex);
                }
            }
            return licenses;
        }

        /// <summary>
        /// Истёк ли срок поддержки базы: дата берётся из проверенных лицензий базы и платформы (самая поздняя);
        /// без проверенной лицензии поддержка считается истёкшей.
        /// </summary>
        public static bool IsSupportDateExpired(Alnotor.Infrastructure.AppInstance appInstance, out DateTime supportedUntil)
        {
            supportedUntil = LoadLicenses(appInstance.Folders.LicenseFolder, appInstance.Folders.PlatformLicenseDir)
                .Where(l => l.IsCompatibleByAppId(appInstance.AppId))
                .Select(l => l.SupportUntil).DefaultIfEmpty(DateTime.MinValue).Max();
            return supportedUntil < DateTime.Today;
        }

        public static LicensingInfo GetLicensingInfo(string file)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(file);
            var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            var signedXml = new SignedXml(document);
            if (signature != null)
                signedXml.LoadXml(signature);
            if (signature == null || makerKey == null || !signedXml.CheckSignature(makerKey))
                throw new InvalidOperationException(string.Format("Подпись лицензии '{0}' не прошла проверку.", file));
            LicensingInfo info = LicensingInfo.Load(document);
            info.FilePath = file;
            return info;
        }
    }
}
