/*
 * Declares the desktop RAPI COM interface for finding, enumerating and watching devices. With
 * InterfaceIsIUnknown, member order sets the vtable slots, so it must not change.
 */
using System.Runtime.InteropServices;
using System;

namespace System.Devices.Interop
{
  [ComImport,
  Guid("dcbeb807-14d0-4cbd-926c-b991f4fd1b91"),
  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IRAPIDesktop
  {
    void FindDevice(ref Guid pDeviceID,
      RAPI_GETDEVICEOPCODE opFlags,
      [Out] [MarshalAs(UnmanagedType.Interface)] out IRAPIDevice ppIDevice);

    IRAPIEnumDevices EnumDevices();
    /// <summary>
    /// pdwContext is what UnAdvise later takes.
    /// </summary>
    void Advise([In][MarshalAs(UnmanagedType.Interface)] IRAPISink pISink,
       out int pdwContext);
    void UnAdvise(int dwContext);
  }
}
