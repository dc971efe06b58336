/*
 * Keeps the manager's command-line parameters as a case-insensitive name/value store and
 * interprets them through typed properties. InitByArguments clears the store, treats an existing
 * .mstmpl file given first as a request to create an application from that template, and reads
 * each further argument as name=value. Every property reads the store on each access and falls
 * back to a default when a value is missing or cannot be parsed. SetParameter lets code add or
 * override values after parsing.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using Alnotor.Common;

namespace Alnotor.Infrastructure.Forms
{
    public partial class App : Application
    {
        /// <summary>
        /// Returns the one shared instance filled during OnStartup; reads before that see an empty
        /// store.
        /// </summary>
        public static App.ManagerStartupInfo StartupInfo
        {
            get { return _startupInfo; }
        }

        public class ManagerStartupInfo
        {
            /// <summary>
            /// Keys expected on the command line, e.g. action=NewAppByTemplate or
            /// tmplpath=C:\t.mstmpl.
            /// </summary>
            const string PARAM_NAME_ACTION = "action";
            const string PARAM_NAME_TEMPLATE_PATH = "tmplpath";
            const string PARAM_NAME_NEWAPPMODE = "newappmode";
            const string PARAM_INSTANCE_ID = "instanceid";
            const string PARAM_NAME_SILENTINSTALLTEMPLATE = "SilentInstallTemplate";
            const string NEWAPPMODE_REMOTE_SERVER = "RemoteServer";
            const string PARAM_NAME_ONE_C_CONFIG_ID = "oneCconfigId";
            const string PARAM_NAME_ONE_C_CONFIG_NAME = "oneCconfigName";
            const string PARAM_NAME_ONE_C_CONFIG_VERSION = "oneCconfigVersion";
            const string PARAM_NAME_TSD_CONNECTION_TYPE = "tsdConnectionType";
            const string PARAM_NAME_ATTACH_EXISTING_FOLDER = "existingFolder";
            const string PARAM_NAME_AFTER_INSTALL = "afterInstall";

            public ManagerStartupType StartupType
            {
                get
                {
                    var actionStr = GetParameter(PARAM_NAME_ACTION);
                    try
                    {
                        object enumObject = null;
                        // A missing or empty action gives Common. Parsing ignores case, so
                        // "newappbytemplate" works, and a numeric string such as "2" maps to
                        // UpdateDBByTemplate. A name matching no member throws, which also gives
                        // Common.
                        if (! string.IsNullOrEmpty(actionStr))
                            enumObject = Enum.Parse(typeof(ManagerStartupType), actionStr, true);

                        if (enumObject == null)
                            return ManagerStartupType.Common;
                        
                        return (ManagerStartupType)enumObject;
                    }
                    catch
                    {
                        return ManagerStartupType.Common;
                    }
                }
            }
            public AfterInstallAction AfterInstall
            {
                get
                {
                    var actionStr = GetParameter(PARAM_NAME_AFTER_INSTALL);
                    try
                    {
                        object enumObject = null;
                        // Same pattern as StartupType with Run as the default, e.g.
                        // afterInstall=exit gives Exit.
                        if (!string.IsNullOrEmpty(actionStr))
                            enumObject = Enum.Parse(typeof(AfterInstallAction), actionStr, true);

                        if (enumObject == null)
                            return AfterInstallAction.Run;

                        return (AfterInstallAction)enumObject;
                    }
                    catch
                    {
                        return AfterInstallAction.Run;
                    }
                }
            }
           
            public string TemplatePath { get { return GetParameter(PARAM_NAME_TEMPLATE_PATH); } }
            public string ExistingFolder { get { return GetParameter(PARAM_NAME_ATTACH_EXISTING_FOLDER); } }
            
            /// <summary>
            /// True for any non-blank value, RemoteServer included.
            /// </summary>
            public bool HasNewAppMode {get{ return !string.IsNullOrEmpty(GetParameter(PARAM_NAME_NEWAPPMODE)); }}
            public string InstanceId { get { return GetParameter(PARAM_INSTANCE_ID); } }
            public string OneCconfigId { get { return GetParameter(PARAM_NAME_ONE_C_CONFIG_ID); } }
            public string OneCconfigName { get { return GetParameter(PARAM_NAME_ONE_C_CONFIG_NAME); } }
            public string OneCconfigVersion { get { return GetParameter(PARAM_NAME_ONE_C_CONFIG_VERSION); } }
            public string TsdConnectionType { get { return GetParameter(PARAM_NAME_TSD_CONNECTION_TYPE); } }

            public AppInstanceMode NewAppMode
            {
                get
                {
                    var newAppModeStr = GetParameter(PARAM_NAME_NEWAPPMODE);
                    if (string.IsNullOrEmpty(newAppModeStr))
                        return AppInstanceMode.Host;

                    // RemoteServer is matched without case before parsing and gives Host; callers
                    // tell it apart through NewAppIsRemoteServer.
                    if (string.Compare(NEWAPPMODE_REMOTE_SERVER, newAppModeStr, true) == 0)
                        return AppInstanceMode.Host;

                    try
                    {
                        // This parse is case-sensitive, unlike the other enum properties, so a
                        // value that differs from a member only in case throws and falls back to
                        // Host.
                        var enumObject = Enum.Parse(typeof(AppInstanceMode), newAppModeStr);
                        if (enumObject == null)
                            return AppInstanceMode.Host;
                        
                        return (AppInstanceMode)enumObject;
                    }
                    catch
                    {
                        return AppInstanceMode.Host;
                    }
                }
            }

            public bool IsSilentInstallTemplate
            {
                // Only presence is checked, so a bare SilentInstallTemplate argument without "="
                // turns this on.
                get { return _parameters.ContainsKey(PARAM_NAME_SILENTINSTALLTEMPLATE); }
            }

            public bool NewAppIsRemoteServer
            {
                get
                {
                    var newAppModeStr = GetParameter(PARAM_NAME_NEWAPPMODE);
                    if (string.IsNullOrEmpty(newAppModeStr))
                        return false;

                    // Compared without case after trimming, e.g. "newappmode= remoteserver" gives
                    // true.
                    if (string.Compare(NEWAPPMODE_REMOTE_SERVER, newAppModeStr, true) == 0)
                        return true;

                    return false;
                }
            }

            /// <summary>
            /// A missing name gives an empty string, not null, so callers can test with
            /// IsNullOrEmpty.
            /// </summary>
            public string GetParameter(string paramName, bool trimSpaces = true)
            {
                var retVal = "";
                if (!_parameters.TryGetValue(paramName, out retVal))
                    return "";

                return trimSpaces ? retVal.Trim() : retVal;
            }

            public void SetParameter(string paramName, string paramValue)
            {
                // Assignment overwrites, so a repeated name keeps its last value, and later
                // arguments can override the action and tmplpath set from a template file.
                _parameters[paramName] = paramValue;
            }

            public void InitByArguments(string[] args)
            {
                // Clearing first makes a second call replace the earlier parameters, not merge
                // with them.
                _parameters.Clear();
                if (args == null)
                    return;

                if (args.Length == 0)
                    return;

                // проверка на первый аргумент - возможно был запуск напрямую из шаблона
                var firstArg = args[0];
                int processingStartedFrom = 0;
                // The extension test is case-sensitive, so "T.MSTMPL" is not taken as a template
                // and is parsed as a name=value argument instead.
                if (File.Exists(firstArg) && Path.GetExtension(firstArg) == ".mstmpl")
                {
                    SetParameter(PARAM_NAME_ACTION, ManagerStartupType.NewAppByTemplate.ToString());
                    SetParameter(PARAM_NAME_TEMPLATE_PATH, firstArg);

                    // The template path is consumed here, so the loop starts at the next argument.
                    processingStartedFrom = 1;
                }

                // перебираем остальные параметры 
                for (int i = processingStartedFrom; i < args.Length; i++)
                    _processCommandLineArg(args[i]);
            }

            void _processCommandLineArg(string arg)
            {
                // RemoveEmptyEntries drops empty pieces: "a==b" is stored as a=b, and "=x" stores
                // x as a name with an empty value.
                var parms = arg.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // An empty argument, or one made only of "=", yields no pieces and is skipped.
                if ((parms == null) || (parms.Length<1))
                    return;

                var paramValue = "";
                // Extra pieces are rejoined so a value can contain "=", e.g. "conn=a=b" gives the
                // value "a=b".
                if (parms.Length > 2)
                    paramValue = string.Join("=", parms, 1, parms.Length-1);
                else if (parms.Length == 2)
                    paramValue = parms[1];

                SetParameter(parms[0].Trim(), paramValue);
            }

            /// <summary>
            /// The ignore-case comparer makes TmplPath and tmplpath the same key.
            /// </summary>
            Dictionary<string, string> _parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Chosen by the action parameter; Common when none is given or it cannot be parsed.
        /// </summary>
        public enum ManagerStartupType
        {
            Common,
            NewAppByTemplate,
            UpdateDBByTemplate,
            AttachExistingFolder
        }

        public enum AfterInstallAction
        {
            Run,
            Exit
        }
    }
}
