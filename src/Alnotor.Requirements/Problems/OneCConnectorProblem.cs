using Alnotor.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// The 1C connector (the COM assemblies in &lt;install&gt;\Connectivity) is loaded by 1C processes that run
    /// under any account, so local users (BUILTIN\Users, S-1-5-32-545) need read and execute rights on that
    /// folder. Fix grants them as an inheritable rule. A missing folder is reported as a warning.
    /// </summary>
    public class OneCConnectorProblem : IProblem
    {
        private const FileSystemRights Rights = FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize;

        public CheckResult Check(Dictionary<string, object> param)
        {
            return Process(true);
        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            return Process(false);
        }

        private CheckResult Process(bool onlyCheck)
        {
            var result = new CheckResult();
            try
            {
                string folder = Path.Combine(FolderInfo.GetPlatformInstallDir(), "Connectivity");
                if (!Directory.Exists(folder))
                {
                    result.ProcessMessage("Не найдена папка коннектора 1С: " + folder, CheckResult.MessageType.Warning);
                    return result;
                }
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                if (FolderAcl.HasRights(folder, users, Rights))
                    return result;
                if (onlyCheck)
                    result.ProcessMessage("Нет прав на чтение папки коннектора 1С для пользователей: " + folder, CheckResult.MessageType.Error);
                else
                    FolderAcl.Grant(folder, users, Rights);
            }
            catch (Exception ex)
            {
                result.ProcessMessage("Ошибка настройки коннектора 1С: " + ex.Message, CheckResult.MessageType.Error);
            }
            return result;
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
