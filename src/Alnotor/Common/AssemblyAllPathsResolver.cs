using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Alnotor.Common
{
    /// <summary>
    /// Finds the assemblies the runtime cannot find by asking FileFinder for the file (name.dll); registered once per
    /// application domain.
    /// </summary>
    public static class AssemblyAllPathsResolver
    {
        private static bool registered;

        public static Func<string, string> FileFinder { get; set; }

        public static void Register()
        {
            if (registered)
                return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                Func<string, string> finder = FileFinder;
                string path = finder == null ? null : finder(new AssemblyName(args.Name).Name + ".dll");
                return path == null ? null : Assembly.LoadFrom(path);
            };
        }

        /// <summary>The first file of that name under the Program Files folders (null if none).</summary>
        public static string ProgramFilesDirectoryScanner(string fileName)
        {
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    continue;
                try
                {
                    string found = Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault();
                    if (found != null)
                        return found;
                }
                catch (Exception ex)
                {
                    Log.Write("Поиск " + fileName + " в " + root, ex);
                }
            }
            return null;
        }
    }
}
