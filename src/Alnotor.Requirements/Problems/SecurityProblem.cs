/*
 * Checks that the NETWORK SERVICE account has a deny rule on the application's Server folder and,
 * when fixing, adds a deny-write rule for that account. The AppInstance given to the constructor
 * supplies the folder. Check and Fix share ProcessInternal, which first calls CheckDenyFolder and
 * adds a rule only when that returns false. A missing folder counts as correct in both modes.
 * Exceptions are reported as warnings, not errors, so this problem never marks a console run as
 * failed by itself.
 */
using Alnotor.Infrastructure;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Requirements.Problems
{
    public class SecurityProblem : IProblem
    {
        AppInstance _app;

        public SecurityProblem(AppInstance app)
        {
            _app = app;
        }

        public CheckResult Check(System.Collections.Generic.Dictionary<string, object> param)
        {
            return ProcessInternal(true);
        }

        public CheckResult Fix(System.Collections.Generic.Dictionary<string, object> param)
        {
            return ProcessInternal(false);
        }

        /// <summary>
        /// In fix mode, any existing deny rule for the account counts as done, and no new rule is
        /// added.
        /// </summary>
        private CheckResult ProcessInternal(bool onlyCheck)
        {
            CheckResult res = new CheckResult();
            try
            {
                var serverFolder = Path.Combine(_app.Folder, "Server");
                if (!CheckDenyFolder(serverFolder)) 
                {
                    if (onlyCheck)
                    {
                        res.ProcessMessage("Папка открыта для записи: " + serverFolder, CheckResult.MessageType.Warning);
                    }
                    else 
                    {
                        // A successful fix adds no message, so the result stays empty.
                        DenyFolder(serverFolder); 
                    }
                }
            }
            catch (Exception ex)
            {
                res.ProcessMessage("Ошибка настройки: " + ex.Message, CheckResult.MessageType.Warning);
            }
            return res;
        }

        /// <summary>
        /// Adds the rule to the folder's current access list and writes it back. It returns quietly
        /// when the folder does not exist.
        /// </summary>
        private static void DenyFolder(string path)
        {
            if (!Directory.Exists(path))
                return;

            DirectoryInfo dirInfo = new DirectoryInfo(path);
            DirectorySecurity dirAC = dirInfo.GetAccessControl();
            AuthorizationRuleCollection rules = dirAC.GetAccessRules(true, true, typeof(NTAccount));
            // Windows evaluates an explicit deny before any allow, so the account loses write
            // access even if a group it belongs to is allowed.
            dirAC.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null), FileSystemRights.Write, AccessControlType.Deny));
            dirInfo.SetAccessControl(dirAC);
        }

        /// <summary>
        /// Returns true when the folder is missing or any rule for the account, explicit or
        /// inherited and for any rights, is a deny. Returns false when there is none, and also when
        /// reading the access list or translating the account fails, so an unreadable folder is
        /// reported as open.
        /// </summary>
        private static bool CheckDenyFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return true;

                DirectoryInfo dirInfo = new DirectoryInfo(path);
                AuthorizationRuleCollection rules = dirInfo.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));

                bool result = false;
                // Going through the well-known SID gives the account name as this Windows
                // installation spells it, which is then compared against rules read as NTAccount.
                SecurityIdentifier user = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                foreach (FileSystemAccessRule rule in rules)
                {
                    if (rule.IdentityReference == user.Translate(typeof(NTAccount)) && rule.AccessControlType == AccessControlType.Deny)
                    {
                        result = true;
                    }
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
