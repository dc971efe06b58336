/*
 * Declares value types shared by the device API: storage sizes, connection kinds, connection
 * status, process creation flags, platform query codes and special folder ids. The numbers, not
 * just the names, carry meaning here. StoreInfo sizes are int, so each holds at most 2,147,483,647
 * bytes. SystemPlatformInformation is backed by uint. SpecialFolder members carry fixed numeric
 * ids; Desktop is 0, so an unset SpecialFolder reads as Desktop.
 */
using System;
using System.Linq;

namespace System.Devices
{
  /// <summary>
  /// Represents the information about storage.
  /// </summary>
  public struct StoreInfo
  {
    /// <summary>Represents the size of store, in bytes.</summary>
    public int StoreSize;
    /// <summary>Represents the free space of store, in bytes.</summary>
    public int FreeSize;
  }

  /// <summary>
  /// Specifies the ways of physical connection of a device.
  /// </summary>
  public enum ConnectionType
  {
    /// <summary>
    /// USB is 0, so a default ConnectionType reads as USB.
    /// </summary>
    USB = 0,
    IR = 1,
    Serial = 2,
    Network = 3
  }

  public enum DeviceStatus
  {
    /// <summary>
    /// Disconnected is 0, so a new or unset DeviceStatus starts as Disconnected.
    /// </summary>
    Disconnected = 0,
    Connected = 1
  }

  /// <summary>
  /// Each member is its own bit, so members combine with |; for example CreateSuspended |
  /// CreateNewConsole is 0x14, and HasFlag is true for both.
  /// </summary>
  [Flags]
  /// <summary> Set of flags that can be used when create new process </summary>
  public enum ProcessCreationFlags
  {
    /// <summary>
    /// None is the empty set, and HasFlag(None) is true for any value, so test for no flags with ==
    /// None.
    /// </summary>
    None = 0,
    /// <summary>Starts the process in the debugging mode.</summary>	
    DebugProcess = 0x00000001,
    /// <summary>Starts the process in a separate debugging mode.</summary>	
    DebugOnlyThisProcess = 0x00000002,
    /// <summary>Starts a process in suspended state.</summary>	
    CreateSuspended = 0x00000004,
    /// <summary>Specifies to starts the process in a new console window.</summary>	
    CreateNewConsole = 0x00000010,
  }

  /// <summary>
  /// Specifies the information to query for.
  /// </summary>
  public enum SystemPlatformInformation : uint
  {
    /// <summary>Gets OEM information from the device.</summary>
    SPI_GETOEMINFO = 0x0102,

    /// <summary>Gets the platform type from the device.</summary>
    SPI_GETPLATFORMTYPE = 0x0101,

    /// <summary>Gets the device platform name from the device.</summary>
    SPI_GETPLATFORMNAME = 0x0104
  }

  /// <summary> Different special folder
  /// Aplication folders (like TEMP or Desktop) also installed on device
  /// and can be found at same path with PC </summary>
  /// <see cref=     "http://msdn.microsoft.com/en-us/library/bb416370.aspx"> 
  ///               MSDN Desktop Mobile CSIDL_XXX Values </see>
  public enum SpecialFolder
  {
    /// <summary> Special folder for application data (usually on other drive) </summary>
    ApplicationData = 0x001a,
    /// <summary> User recycle bin folder </summary>
    RecylceBinFolder = 0x000a,
    /// <summary> Desktop folder </summary>
    Desktop = 0x0000,
    /// <summary> Desktop folder (bottom directory) </summary>
    DesktopDirectory = 0x0010,
    /// <summary> Device folder </summary>
    MyComputer = 0x0011,
    /// <summary> Local folder with FAVORITES </summary>
    Favorites = 0x0006,
    /// <summary> Folder with FONTS </summary>
    Fonts = 0x0014,
    /// <summary> Music folder </summary>
    MyMusic = 0x000d, // standard CSIDL
    /// <summary> Pictures folder </summary>
    MyPictures = 0x0027,
    /// <summary> Videos folder </summary>
    MyVideo = 0x000e,
    /// <summary> Network folder </summary>
    NetworkFolder = 0x0012,
    /// <summary> Document folder </summary>
    MyDocuments = 0x0005,
    /// <summary> Home of your application installations </summary>
    ProgramFiles = 0x0026,
    /// <summary> Link to aplication folders </summary>
    Programs = 0x0002,
    /// <summary> Folder with recents </summary>
    Recent = 0x0008,
    /// <summary> Folder name for Start Menu. Deprecated on WM 6.5 </summary>
    StartMenu = 0x000b,
    /// <summary> Folder, contains applications that runs itself on startup </summary>
    Startup = 0x0007,
    /// <summary> Windows folder </summary>
    Windows = 0x0024
  }
}
