using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// Allow rules on NTFS folders and files, by SID (account names differ between Windows languages).
    /// </summary>
    internal static class FolderAcl
    {
        /// <summary>True when an allow rule for the SID (explicit or inherited) covers all the rights.</summary>
        public static bool HasRights(FileSystemSecurity security, SecurityIdentifier sid, FileSystemRights rights)
        {
            FileSystemRights allowed = 0;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow && sid.Equals(rule.IdentityReference))
                    allowed |= rule.FileSystemRights;
            }
            return (allowed & rights) == rights;
        }

        public static bool HasRights(string path, SecurityIdentifier sid, FileSystemRights rights)
        {
            return Directory.Exists(path)
                ? HasRights(Directory.GetAccessControl(path), sid, rights)
                : HasRights(File.GetAccessControl(path), sid, rights);
        }

        /// <summary>Adds an allow rule; on a folder it is inherited by subfolders and files.</summary>
        public static void Grant(string path, SecurityIdentifier sid, FileSystemRights rights)
        {
            if (Directory.Exists(path))
            {
                DirectorySecurity security = Directory.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(sid, rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            else
            {
                FileSecurity security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(sid, rights, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
        }
    }
}
