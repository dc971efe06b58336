/*
 * Declares kernel32 and oleaut32 entry points for loading a DLL, finding an exported function and
 * loading a type library. It also declares a delegate matching the COM DllGetClassObject export,
 * so that a located function pointer can be called from managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace Alnotor.Opticon.PassthroughDriver
{
    public class Win32NativeMethods
    {
        [DllImport("kernel32.dll",
            CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(
            [MarshalAs(UnmanagedType.LPWStr)]string lpFileName);


        /// <summary>
        /// Only this import sets SetLastError, so Marshal.GetLastWin32Error is meaningful after
        /// LoadLibraryEx but not after the other calls.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
       SetLastError = true)]
        internal static extern IntPtr LoadLibraryEx(
            string libFilename, IntPtr reserved, int flags
            );

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(
            IntPtr hModule,
            [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("oleaut32", CharSet = CharSet.Unicode, SetLastError=false)]
        public static extern void LoadTypeLib(string dllFilePath, out System.Runtime.InteropServices.UCOMITypeLib typeLibrary);

        public delegate uint DllGetClassObjectDelegate(
[MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
[MarshalAs(UnmanagedType.LPStruct)] Guid riid,
[MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out Object pUnknown);

    }
}
