// Stand-in for the .NET Framework's regasm.exe: registers the COM-visible classes of an assembly in the registry
// (HKCR\CLSID\{guid}\InprocServer32 with Class, Assembly and, with /codebase, CodeBase; HKCR\<ProgId>\CLSID), or
// removes them with /u. /tlb is accepted, but no type library is exported.
//   mono regasm.exe [/u] [/codebase] [/tlb] <assembly>
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
    public static class Program
    {
        // [ComVisible] of the class, else of its assembly; visible by default.
        private static bool ComVisible(Type type)
        {
            var visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return visible == null || visible.Value;
        }

        public static int Main(string[] args)
        {
            string[] switches = { "/u", "/codebase", "/tlb" };
            string file = args.LastOrDefault(a => !switches.Contains(a.ToLowerInvariant()));
            if (file == null)
            {
                Console.Error.WriteLine("usage: regasm [/u] [/codebase] [/tlb] <assembly>");
                return 100;
            }
            bool unregister = args.Contains("/u"), codebase = args.Contains("/codebase");
            try
            {
                Assembly assembly = Assembly.LoadFrom(file);
                foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.GetConstructor(Type.EmptyTypes) != null && ComVisible(t)))
                {
                    string clsid = "CLSID\\" + type.GUID.ToString("B").ToUpperInvariant();
                    var progIdAttribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                    string progId = progIdAttribute != null ? progIdAttribute.Value : type.FullName;
                    if (unregister)
                    {
                        Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                        Registry.ClassesRoot.DeleteSubKeyTree(progId, false);
                        continue;
                    }
                    using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32"))
                    {
                        server.SetValue("", "mscoree.dll");
                        server.SetValue("Class", type.FullName);
                        server.SetValue("Assembly", assembly.FullName);
                        if (codebase)
                            server.SetValue("CodeBase", new Uri(assembly.Location).AbsoluteUri);
                    }
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId + "\\CLSID"))
                        key.SetValue("", type.GUID.ToString("B").ToUpperInvariant());
                }
                Console.WriteLine(unregister ? "Types un-registered successfully" : "Types registered successfully");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RegAsm : error RA0000 : " + ex.Message);
                return 100;
            }
        }
    }
}
