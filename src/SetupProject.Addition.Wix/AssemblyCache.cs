/*
 * Declares the COM interop needed to reach the global assembly cache: a Unicode-marshalled
 * install-reference record, the cache interface, and a factory that calls CreateAssemblyCache in
 * fusion.dll and turns a failing HRESULT into an exception. Callers get the interface from the
 * factory, then install or uninstall assemblies. They pass reference records that can be tagged
 * with the opaque-string scheme GUID, so the installer is identified by a string of its own.
 */
using System;
using System.Runtime.InteropServices;

namespace SetupProject.Addition.Wix
{
    /// <summary>Reference to an assembly installed in the GAC (fusion FUSION_INSTALL_REFERENCE).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FUSION_INSTALL_REFERENCE
    {
        /// <summary>
        /// Fusion expects the structure's marshalled size here, for example
        /// Marshal.SizeOf(typeof(FUSION_INSTALL_REFERENCE)).
        /// </summary>
        public uint cbSize;
        public uint dwFlags;
        public Guid guidScheme;
        public string szIdentifier;
        public string szNonCannonicalData;
    }

    /// <summary>The GAC (fusion IAssemblyCache), in its vtable order.</summary>
    [ComImport]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyCache
    {
        void UninstallAssembly(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName, [MarshalAs(UnmanagedType.LPArray)] FUSION_INSTALL_REFERENCE[] pRefData, out uint pulDisposition);

        void QueryAssemblyInfo(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName, IntPtr pAsmInfo);

        void CreateAssemblyCacheItem(uint dwFlags, IntPtr pvReserved, out IntPtr ppAsmItem, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName);

        void CreateAssemblyScavenger(out IntPtr ppAsmScavenger);

        void InstallAssembly(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszManifestFilePath, [MarshalAs(UnmanagedType.LPArray)] FUSION_INSTALL_REFERENCE[] pRefData);
    }

    public static class AssemblyCache
    {
        /// <summary>Reference scheme: the installer is identified by an opaque string.</summary>
        public static readonly Guid FUSION_REFCOUNT_OPAQUE_STRING_GUID = new Guid("2EC93463-B0C3-45E1-8364-327E96AEA856");

        [DllImport("fusion.dll")]
        private static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, uint dwReserved);

        public static IAssemblyCache CreateAssemblyCache()
        {
            IAssemblyCache cache;
            // A failure HRESULT is thrown as the matching .NET exception, so callers do not need
            // to check the cache for null after a failed call.
            Marshal.ThrowExceptionForHR(CreateAssemblyCache(out cache, 0));
            return cache;
        }
    }
}
