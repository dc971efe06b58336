/*
 * Static helpers for templates and launch options. One finds an installed template by application
 * id, version and optional name, and another copies a template file into the manager's templates
 * folder under a name that includes its version. CreateParams builds a command-line option string:
 * it first adds the saved settings, then for the Express application ids fills in defaults for
 * missing settings through CheckDefaultStringParam, and finally appends an -App code chosen by
 * application id.
 */
using System.IO;

namespace Alnotor.Infrastructure.Forms {
    /// <summary>
    ///     Вспомогательный класс для работы с обновлениями
    /// </summary>
    public class UpdateHelper {
        /// <summary>
        ///     Пытается найти установленный шаблон с указанными параметрами ID, версия и имя приложения
        /// </summary>
        /// <param name="appId">ID Приложения</param>
        /// <param name="appVersion">Версия</param>
        /// <param name="manager">Менеджер</param>
        /// <param name="appName">Имя приложения</param>
        /// <returns>Шаблон с заданными параметрами</returns>
        public static AppDescriptionTemplateReference GetSameInstalledTemplate(string appId, System.Version appVersion,
            AppsManager manager, string appName = "")
        {
            // The first template in list order that matches is returned; an empty appName accepts
            // any name.
            foreach (var template in manager.GetAppTemplateList())
            {
                // Both the id and the version must match; the != operator on System.Version
                // compares by value.
                if (appId != template.AppDescription.AppId || appVersion != template.AppDescription.AppVersion)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(appName) || appName == template.AppDescription.AppName)
                {
                    return template;
                }
            }

            return null;
        }

        /// <summary>
        ///     Копирует шаблон в шаблонный путь
        /// </summary>
        /// <param name="templatePath">Путь для копирования</param>
        /// <param name="version">Версия копируемого шаблона</param>
        public static string CopyTemplate(string templatePath, System.Version version, AppsManager manager)
        {
            var templatesPath = manager.GetTemplatesPath();
            // For example, a template path ending in shop.mstmpl with version 1.2.3 becomes
            // shop_1.2.3.mstmpl, because the original extension is dropped first.
            var destFileName = string.Format("{0}_{1}.mstmpl", Path.GetFileNameWithoutExtension(templatePath),
                version.ToString());
            var copyPath = Path.Combine(templatesPath, destFileName);
            // Overwrite is enabled, so an existing copy with the same name and version is
            // replaced.
            File.Copy(templatePath, copyPath, true);
            return copyPath;
        }

        /// <summary>
        ///     Получение параметров запуска приложения
        /// </summary>
        /// <param name="instance">Инстанс</param>
        /// <returns>Параметры настроек</returns>
        public static string CreateParams(AppInstance instance)
        {
            var options = "";
            var settings = instance.GetSettings();
            var isConfig = false;
            var isTypeconnect = false;

            //формируем параметры настроек для присвоения при запуске
            object value = settings.GetValue("OneCconfigId") ?? "";
            // The ?? turns a missing setting into "", so ToString never runs on null and an empty
            // value adds no option.
            if (!string.IsNullOrEmpty(value.ToString()))
            {
                // Each option starts with a space, so a non-empty result begins with one, for
                // example " -OneCconfigId 5 -TsdConnectionType X -App 2".
                options += " -OneCconfigId " + value;
                isConfig = true;
            }

            value = settings.GetValue("TsdConnectionType") ?? "";
            if (!string.IsNullOrEmpty(value.ToString()))
            {
                options += " -TsdConnectionType " + value;
                isTypeconnect = true;
            }

            // An application id not listed in these branches gets no -App option.
            if (instance.AppId == Apps.RetailMini.Id || instance.AppId == Apps.ExpressMini.Id)
            {
                if (instance.AppId == Apps.ExpressMini.Id)
                {
                    // Defaults are added before -App is appended, so they come ahead of it in the
                    // string.
                    options = CheckDefaultStringParam(options, isConfig, isTypeconnect);
                }

                options += " -App " + (int)AppType.Mini;
            }
            else if (instance.AppId == Apps.RetailBase.Id || instance.AppId == Apps.ExpressBase.Id)
            {
                if (instance.AppId == Apps.ExpressBase.Id)
                {
                    options = CheckDefaultStringParam(options, isConfig, isTypeconnect);
                }

                options += " -App " + (int)AppType.Base;
            }
            else if (instance.AppId == Apps.RetailFull.Id)
            {
                options += " -App " + (int)AppType.Full;
            }
            else if (instance.AppId == Apps.RetailAdv.Id || instance.AppId == Apps.ExpressAdv.Id)
            {
                if (instance.AppId == Apps.ExpressAdv.Id)
                {
                    options = CheckDefaultStringParam(options, isConfig, isTypeconnect);
                }

                options += " -App " + (int)AppType.Adv;
            }

            return options;
        }

        /// <summary>
        ///     Формирует параметры настроек по умолчанию для экспреса
        /// </summary>
        /// <param name="line">Строка параметры</param>
        /// <param name="isConfig">Параметры конфигурации</param>
        /// <param name="isTypeconnect">Параметры соединения</param>
        public static string CheckDefaultStringParam(string line, bool isConfig, bool isTypeconnect)
        {
            if (!isConfig)
            {
                // For example, with neither flag set an empty line becomes " -OneCconfigId 0
                // -TsdConnectionType NoWireOffline".
                line += " -OneCconfigId " + 0;
            }
            if (!isTypeconnect)
            {
                line += " -TsdConnectionType " + "NoWireOffline";
            }

            return line;
        }

    }
}
