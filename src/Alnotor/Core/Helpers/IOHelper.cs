using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Core.Helpers
{
    public static class IOHelper
    {
        /// <summary>Открывает папку (и то, что в ней появится) для всех пользователей и служб: полный доступ группе "Все".</summary>
        public static void GrantAccess(string folderPath)
        {
            var directory = new DirectoryInfo(folderPath);
            DirectorySecurity security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
    }
}
