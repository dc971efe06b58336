/*
 * Fixed-layout structs for device database records.
 */
using System.Runtime.InteropServices;
using System;

namespace System.Devices.Interop
{
  [StructLayout(LayoutKind.Sequential)]
  struct CEDB_FIND_DATA
  {
    public uint OidDb;
    public CEDBASEINFO DbInfo;
  }

  /// <summary>
  /// Size 16 matches the fields: propid sits at offset 0, wLenData at 4, wFlags at 6 and val at 8.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  struct CEPROPVAL
  {
    private Int32 propid;
    private UInt16 wLenData;
    private UInt16 wFlags;
    private Int64 val;
  }
}
