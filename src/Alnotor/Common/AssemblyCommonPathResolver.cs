/*
 * Registers, at most once per application domain, an AssemblyResolve handler. The handler looks
 * for a missing assembly as name.dll in an Alnotor folder under Common Program Files and loads it
 * from there. If no such file exists it returns null, leaving the assembly to other handlers or to
 * the load failure.
 */
using System;
using System.IO;
using System.Reflection;

namespace Alnotor.Common
{
    /// <summary>
    /// Находит сборки продукта, которых нет рядом с программой, в общей папке "Common Files\Alnotor".
    /// </summary>
    public static class AssemblyCommonPathResolver
    {
        private static bool registered;

        public static string CommonFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles), "Alnotor"); }
        }

        public static void Register()
        {
            if (registered)
                return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string path = Path.Combine(CommonFolder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
