// Stand-in for the RAPI COM declarations of the desktop library System.Devices: just the types that
// IRAPIDesktop.cs and DeviceOleAPI.cs refer to, so those files compile. Nothing here is used at run time.
using System.Runtime.InteropServices;

namespace System.Devices.Interop
{
    enum RAPI_GETDEVICEOPCODE
    {
        RAPI_GETDEVICE_NONBLOCKING = 0,
        RAPI_GETDEVICE_BLOCKING = 1
    }

    [ComImport, Guid("5c6e0c7a-2f1b-4d39-9a51-0d8e3b7f6a01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRAPIDevice
    {
    }

    [ComImport, Guid("5c6e0c7a-2f1b-4d39-9a51-0d8e3b7f6a02"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRAPIEnumDevices
    {
    }

    [ComImport, Guid("5c6e0c7a-2f1b-4d39-9a51-0d8e3b7f6a03"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRAPISink
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CEDBASEINFO
    {
    }
}
