/*
 * Creates a COM object from a DLL path and a class GUID string, turning each failed step into an
 * exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Alnotor.Opticon.PassthroughDriver
{
    /// <summary>
    /// Creates a COM object straight from its in-process server DLL, without registration: LoadLibrary,
    /// DllGetClassObject for the class, then IClassFactory.CreateInstance.
    /// </summary>
    public static class FileLoader
    {
        /// <summary>
        /// Standard COM interface identifiers, used when asking for the class factory and for the
        /// new object.
        /// </summary>
        private static readonly Guid IID_IClassFactory = new Guid("00000001-0000-0000-C000-000000000046");
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [ComImport]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactory
        {
            void CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

            void LockServer(bool fLock);
        }

        public static object LoadObject(string fileName, string guid)
        {
            IntPtr module = Win32NativeMethods.LoadLibrary(fileName);
            if (module == IntPtr.Zero)
                throw new DllNotFoundException("Не удалось загрузить " + fileName);
            IntPtr entry = Win32NativeMethods.GetProcAddress(module, "DllGetClassObject");
            if (entry == IntPtr.Zero)
                throw new EntryPointNotFoundException("В " + fileName + " нет DllGetClassObject");
            var getClassObject = (Win32NativeMethods.DllGetClassObjectDelegate)Marshal.GetDelegateForFunctionPointer(entry, typeof(Win32NativeMethods.DllGetClassObjectDelegate));
            object factory;
            // A malformed guid string throws FormatException here, and any nonzero HRESULT becomes
            // a COMException carrying that code.
            uint result = getClassObject(new Guid(guid), IID_IClassFactory, out factory);
            if (result != 0)
                throw new COMException("DllGetClassObject " + guid, (int)result);
            // Copied to a local because CreateInstance takes the GUID by ref, and a static
            // readonly field cannot be passed by ref.
            Guid unknown = IID_IUnknown;
            object instance;
            ((IClassFactory)factory).CreateInstance(null, ref unknown, out instance);
            return instance;
        }
    }
}
