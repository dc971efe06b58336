/*
 * Registers and removes shell file associations in the registry. An extension key points to a
 * program identifier key that holds the description, an optional icon and an open command
 * launching the application. Each change is followed by a shell notification so Explorer picks it
 * up, and AssociateExtension always clears any earlier association first.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SetupProject.Addition.Wix
{
    public static class FileAssociator
    {
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Builds the open command: the quoted application path followed by quoted placeholders %1
        /// to %nArgs. For example, nArgs 2 gives "app" "%1" "%2", and any value below 1 is raised
        /// to 1.
        /// </summary>
        private static string GetRegExtentionCommandLine(string appPath, int nArgs = 1)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("\"{0}\"", appPath);
            if (nArgs < 1)
                nArgs = 1;

            for (int i = 1; i <= nArgs; ++i)
                sb.AppendFormat(" \"%{0}\"", i);
            return sb.ToString();
        }

        /// <summary>
        /// Calling RemoveAssociation first means no stale subkeys from an earlier registration
        /// survive. The icon subkey is written only for a non-empty icon, and the command passes up
        /// to nine file arguments.
        /// </summary>
        public static void AssociateExtension(string extension, string applicationPath, string identifier, string description, string icon)
        {
            RemoveAssociation(extension, identifier);

            RegistryKey root = Registry.ClassesRoot;
            RegistryKey extkey = root.CreateSubKey(extension);
            // The extension's default value names the identifier key, which is how the shell finds
            // the description and command below.
            extkey.SetValue("", identifier, RegistryValueKind.String);

            extkey.Close();
            RegistryKey key = root.CreateSubKey(identifier);
            key.SetValue("", description, RegistryValueKind.String);
            if (icon != null && icon != "")
            {
                RegistryKey keyIcon = key.CreateSubKey("DefaultIcon");
                keyIcon.SetValue("", icon);
                keyIcon.Close();
            }
            RegistryKey shell = key.CreateSubKey("shell");
            RegistryKey openCmd = shell.CreateSubKey("open");
            RegistryKey command = openCmd.CreateSubKey("command");
            command.SetValue("", GetRegExtentionCommandLine(applicationPath, 9));

            command.Close();
            openCmd.Close();
            shell.Close();
            key.Close();

            // Tell explorer the file association has been changed
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Passing an empty icon means no DefaultIcon subkey is created.
        /// </summary>
        public static void AssociateExtension(string extension, string applicationPath, string identifier, string description)
        {
            AssociateExtension(extension, applicationPath, identifier, description, "");
        }

        /// <summary>
        /// Deletes the extension key, the identifier key and the current user's Explorer
        /// per-extension entry. Each deletion ignores its own failure, such as an absent key, so
        /// the others still run, and the shell is then notified.
        /// </summary>
        public static void RemoveAssociation(string extension, string keyName)
        {
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(extension);
            }
            catch
            { }
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(keyName);
            }
            catch
            { }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension);
            }
            catch
            { }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
