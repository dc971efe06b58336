// Stand-in for the .NET Framework's regasm.exe: registers the COM-visible classes of an assembly in the registry
// (HKCR\CLSID\{guid}\InprocServer32 with Class, Assembly and, with /codebase, CodeBase; HKCR\<ProgId>\CLSID), or
// removes them with /u. A class without [Guid] gets a GUID derived from its names, one of its own for each class.
// /tlb is accepted, but no type library is exported.
//   mono regasm.exe [/u] [/codebase] [/tlb] <assembly>
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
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

        // The class's [Guid]; without one (Mono's Type.GUID is then empty) a name-based GUID: the SHA-1 of the class's
        // full name and its assembly's name, with the version 5 and RFC 4122 variant bits.
        private static Guid ClassId(Type type)
        {
            if (type.GUID != Guid.Empty)
                return type.GUID;
            byte[] bytes = new byte[16];
            using (SHA1 sha1 = SHA1.Create())
                Array.Copy(sha1.ComputeHash(Encoding.UTF8.GetBytes(type.FullName + ", " + type.Assembly.GetName().Name)), bytes, 16);
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50); // the version nibble (the third group is stored little-endian)
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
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
                    string guid = ClassId(type).ToString("B").ToUpperInvariant(), clsid = "CLSID\\" + guid;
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
                        key.SetValue("", guid);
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
