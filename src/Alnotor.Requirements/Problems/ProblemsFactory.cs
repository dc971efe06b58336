/*
 * Assembles the lists of environment checks run for the main server and for each server
 * application, wrapping each check in a ProblemWrapper with a group name and a description.
 * GetAllProblemsWrapper is the main entry point. Without an app filter it adds the main-server
 * checks, then it adds per-application checks for the apps GetServerApps selects. Main and per-app
 * lists follow the same pattern of port, firewall and URL ACL checks, with extra HTTPS and
 * certificate checks when HTTPS is on. Folder-access checks for the shared ProgramData folder come
 * from GetProgramDataBasicFolderProblems and its shorter overloads.
 */
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Print;
using Alnotor.Requirements.GUI.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Requirements.Problems
{
    public static class ProblemsFactory
    {
        /// <summary>
        /// Default node limit that the shorter GetProgramDataBasicFolderProblems overloads pass to
        /// the folder-access check.
        /// </summary>
        private const int DEFAULT_MAX_CHECK_RECURSIVE_NODE_COUNT = 100;


        public static List<ProblemWrapper> GetAllProblemsWrapper(string filterAppId = "")
        {
            List<ProblemWrapper> problems = new List<ProblemWrapper>();

            MainServerSettings mainServerSettings = MainServerSettings.Current;

            // A null or empty filter means a full run that includes the main server; a filter
            // limits the run to the matching application's checks only.
            if (string.IsNullOrEmpty(filterAppId))
            {
                problems.AddRange(GetMainProblems(mainServerSettings));
            }
            AppInstanceCollection serverApps = GetServerApps(filterAppId);
            foreach (var app in serverApps)
            {
                problems.AddRange(GetAppProblems(app));
            }

            return problems;
        }


        public static List<ProblemWrapper> GetMainProblems(MainServerSettings serverSettings)
        {
            List<ProblemWrapper> problems = new List<ProblemWrapper>();

            // The main server gets an http-only ACL check on its port; the HTTPS port is checked
            // separately below.
            problems.Add(new ProblemWrapper("Менеджер баз", "Проверка порта:" + serverSettings.Port, new PortFreeProblem(serverSettings.Port)));
            problems.Add(new ProblemWrapper("Менеджер баз", "Настройки файрвола", new FirewallProblem("MobileSMARTS_Main", serverSettings.Port, FirewallProblem.PortType.MainServer)));
            problems.Add(new ProblemWrapper("Менеджер баз", "Разрешение прослушивания Acl адреса", new AclProblem(serverSettings.Port, false)));
            // Four Temporary ASP.NET Files folders under windir are checked, covering the 32- and
            // 64-bit framework folders of both runtime versions, with the same three flags as the
            // 1C folder check.
            problems.Add(new ProblemWrapper("Менеджер баз", "Проверка доступности папки ASP.NET", new FolderAccessProblem(new[] { Environment.GetEnvironmentVariable("windir") + "\\Microsoft.NET\\Framework\\v2.0.50727\\Temporary ASP.NET Files",
                                                                                                                                          Environment.GetEnvironmentVariable("windir") + "\\Microsoft.NET\\Framework64\\v2.0.50727\\Temporary ASP.NET Files",
                                                                                                                                          Environment.GetEnvironmentVariable("windir") + "\\Microsoft.NET\\Framework\\v4.0.30319\\Temporary ASP.NET Files",
                                                                                                                                          Environment.GetEnvironmentVariable("windir") + "\\Microsoft.NET\\Framework64\\v4.0.30319\\Temporary ASP.NET Files" },
                                                                                                                   false,
                                                                                                                   true,
                                                                                                                   true)));

            problems.AddRange(GetProgramDataBasicFolderProblems());

            if (serverSettings.IsHttps)
            {
                problems.Add(new ProblemWrapper("Менеджер баз", "Проверка порта(HTTPS):" + serverSettings.HttpsPort, new PortFreeProblem(serverSettings.HttpsPort)));
                problems.Add(new ProblemWrapper("Менеджер баз", "Настройки файрвола(HTTPS)", new FirewallProblem("MobileSMARTS_Main_HTTPS", serverSettings.HttpsPort, FirewallProblem.PortType.MainServerHttps)));
                problems.Add(new ProblemWrapper("Менеджер баз", "Разрешение прослушивания Acl адреса(HTTPS)", new AclProblem(serverSettings.HttpsPort, true)));
                // The certificate check receives a callback that switches the main server off
                // HTTPS and saves its settings. The fixed GUID sits in the position where app
                // checks pass the app's server instance id.
                problems.Add(new ProblemWrapper("Менеджер баз", "Ssl сертификат(HTTPS)",
                                                        new CertificateProblem("5B02142A-A466-41AE-AF16-FBD039BC1AE3"
                                                                               , serverSettings.HttpsPort, () => { serverSettings.IsHttps = false; serverSettings.Save(); })));
            }


            return problems;
        }

        public static List<ProblemWrapper> Get1CFolderProblems(string folder)
        {
            List<ProblemWrapper> problems = new List<ProblemWrapper>();
            List<string> folders = new List<string>();
            folders.Add(folder);
            // Wraps the one folder in a single FolderAccessProblem, using the same flags as the
            // ASP.NET folder check.
            problems.Add(new ProblemWrapper("Менеджер баз", "Доступ к папке 1C", new FolderAccessProblem(folders.ToArray(), false, true, true)));
            return problems;
        }


        public static List<ProblemWrapper> GetProgramDataBasicFolderProblems(bool recursive, bool withFiles, int maxNodeCount, bool force)
        {
            List<ProblemWrapper> problems = new List<ProblemWrapper>();

            string commonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor");

            List<string> ourFolders = new List<string>();
            ourFolders.Add(commonFolder);
            //ищем внтури все папки
            if (Directory.Exists(commonFolder))
            {
                // Only immediate subfolders are listed here; whether deeper levels are checked
                // depends on the recursive flag handed to FolderAccessProblem.
                var directories = Directory.GetDirectories(commonFolder);
                foreach (var directory in directories)
                {
                    // Relative names are combined with the base folder so every entry is a full
                    // path.
                    if (Path.IsPathRooted(directory))
                    {
                        ourFolders.Add(directory);
                    }
                    else
                    {
                        ourFolders.Add(Path.Combine(commonFolder, directory));
                    }

                }
            }
            // The apps.xml path is added even when the folder or file does not exist, so the
            // access check always sees it.
            ourFolders.Add(Path.Combine(Path.Combine(commonFolder, "Common"), "apps.xml"));

            // All collected paths go into one check, so the result is a single wrapper no matter
            // how many subfolders exist.
            problems.Add(new ProblemWrapper("Менеджер баз", "Доступ к рабочей папке", new FolderAccessProblem(ourFolders.ToArray(), false, recursive, withFiles, maxNodeCount, force)));

            return problems;
        }

        public static List<ProblemWrapper> GetInstallerProblems()
        {
            // Null means no filter, so installer runs include the main-server checks and every
            // selected app, followed by the service-account check.
            List<ProblemWrapper> problems = GetAllProblemsWrapper(null);
            problems.Add(new ProblemWrapper("Менеджер баз", "Настройка служб", new ServiceChangeAccountProblem()));

            return problems;
        }

        public static List<ProblemWrapper> GetProgramDataBasicFolderProblems(bool recursive, bool withFiles)
        {
            return GetProgramDataBasicFolderProblems(recursive, withFiles, DEFAULT_MAX_CHECK_RECURSIVE_NODE_COUNT, true);
        }

        public static List<ProblemWrapper> GetProgramDataBasicFolderProblems()
        {
            // With no arguments the check stays non-recursive and skips files, using the default
            // node limit with force set to true.
            return GetProgramDataBasicFolderProblems(false /*recursive*/, false /*withFiles*/, DEFAULT_MAX_CHECK_RECURSIVE_NODE_COUNT, true);
        }


        public static List<ProblemWrapper> GetAppProblems(AppInstance app)
        {
            List<ProblemWrapper> problems = new List<ProblemWrapper>();
            // A null app, such as one from a failed cast in GetAppProblemsFromXmlApp, yields an
            // empty list.
            if (app == null) return problems;


            //для защиты от дублей правил файрвола
            string fireWallAppKey = string.Format("{0}_{1}", app.Name, app.Id);

            problems.Add(new ProblemWrapper(app.Name, "Разрешения для коннектора 1С", new OneCConnectorProblem()));
            problems.Add(new ProblemWrapper(app.Name, "Регистрация COM-компоненты", new COMSmartsRegistrationProblem()));
            // These three checks are added for every app, whatever its server settings.
            problems.Add(new ProblemWrapper(app.Name, "Доступ к рабочей папке базы", new FolderAccessProblem(new[] { app.Folder })));


            // HTTPS and plain HTTP are exclusive here: the data service port gets either the four
            // HTTPS checks, which include a certificate check, or the three plain checks.
            if (!app.CacheSettings.HasServerSettings)
            {
                //у новой базы (настройки ещё не сохранены) и у подключения к удалённому серверу своих портов нет
            }
            else if (app.CacheSettings.ServerSettings.DataService.UseHttps)
            {
                problems.Add(new ProblemWrapper(app.Name, "Проверка порта(HTTPS):" + app.CacheSettings.ServerSettings.DataService.Port, new PortFreeProblem(app.CacheSettings.ServerSettings.DataService.Port)));
                problems.Add(new ProblemWrapper(app.Name, "Настройки файрвола(HTTPS)", new FirewallProblem(fireWallAppKey, app.CacheSettings.ServerSettings.DataService.Port, FirewallProblem.PortType.DataServer)));
                problems.Add(new ProblemWrapper(app.Name, "Разрешение прослушивания Acl адреса(HTTPS)", new AclProblem(app.CacheSettings.ServerSettings.DataService.Port, true)));
                // The rollback callback reloads settings through GetSettings instead of editing
                // CacheSettings, turns off HTTPS for the data service and saves them.
                problems.Add(new ProblemWrapper(app.Name, "Ssl сертификат(HTTPS)",
                                                        new CertificateProblem(app.CacheSettings.ServerAppInstanceId
                                                                               , app.CacheSettings.ServerSettings.DataService.Port, () => { var serversettings = app.GetSettings(); serversettings.ServerSettings.DataService.UseHttps = false; app.SaveSettings(serversettings); })));
            }
            else
            {
                problems.Add(new ProblemWrapper(app.Name, "Проверка порта:" + app.CacheSettings.ServerSettings.DataService.Port, new PortFreeProblem(app.CacheSettings.ServerSettings.DataService.Port)));
                problems.Add(new ProblemWrapper(app.Name, "Настройки файрвола", new FirewallProblem(fireWallAppKey, app.CacheSettings.ServerSettings.DataService.Port, FirewallProblem.PortType.DataServer)));
                problems.Add(new ProblemWrapper(app.Name, "Разрешение прослушивания Acl адреса", new AclProblem(app.CacheSettings.ServerSettings.DataService.Port, false)));
            }

            // HasServerSettings is tested again so print-service settings are read only for apps
            // that have server settings.
            if (app.CacheSettings.HasServerSettings && app.CacheSettings.ServerSettings.PrintService.Enabled)
            {
                problems.Add(new ProblemWrapper(app.Name, "Проверка порта(сервер печати):" + app.CacheSettings.ServerSettings.PrintService.Port, new PortFreeProblem(app.CacheSettings.ServerSettings.PrintService.Port)));
                // The print server firewall rule uses the same app key as the data service rule
                // and is told apart by PortType.PrintServer.
                problems.Add(new ProblemWrapper(app.Name, "Настройки файрвола(сервер печати)", new FirewallProblem(fireWallAppKey, app.CacheSettings.ServerSettings.PrintService.Port, FirewallProblem.PortType.PrintServer)));
                problems.Add(new ProblemWrapper(app.Name, "Разрешение прослушивания Acl адреса(сервер печати)", new AclProblem(app.CacheSettings.ServerSettings.PrintService.Port, false)));
            }

            problems.Add(new ProblemWrapper(app.Name, "Настройка безопасности", new SecurityProblem(app)));
            problems.Add(new ProblemWrapper(app.Name, "Проверка подсистемы WMI", new WMIProblem()));
            return problems;
        }

        /// <summary>
        /// Не надежно, т.к. надо загружать все зависимости
        /// </summary>
        public static List<ProblemWrapper> GetAppProblemsFromXmlApp(string xml)
        {
            // XML that does not load as an AppInstance becomes null through the as cast, so this
            // returns an empty list.
            return GetAppProblems(AppsManager.LoadObjectFromString(xml) as AppInstance);
        }

        public static AppInstanceCollection GetServerApps(string filterAppId)
        {
            AppInstanceCollection result = new AppInstanceCollection();

            try
            {
                AppsManager manager = new AppsManager();
                var apps = manager.GetAppInstances(true);
                foreach (var app in apps)
                {
                    AppInstanceSettings settings = app.CacheSettings;
                    // An app is kept only if it matches the filter when one is given, runs in
                    // Enterprise mode and has server settings. It must also either run a local
                    // server or have the print service enabled.
                    if (!string.IsNullOrEmpty(filterAppId) && settings.ServerAppInstanceId != filterAppId) continue;
                    if (settings.Mode != AppInstanceMode.Enterprise) continue;
                    if (!settings.HasServerSettings) continue;

                    if (settings.LocalServerMode || settings.ServerSettings.PrintService.Enabled)
                    {
                        result.Add(app);
                    }
                }
            }
            catch (Exception)
            {
                //не получилось получить список серверных приложений
                //могло быть любая ошибка, из-за которой не могли считать apps.xml
            }
            // If anything in the scan throws, the apps added before the failure are returned,
            // possibly none, and no error reaches the caller.
            return result;
        }
    }
}
