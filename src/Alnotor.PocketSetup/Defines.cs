/*
 * Enumerations for configuration sources, Android download link kinds and setup modes.
 */
namespace Alnotor.PocketSetup
{
  public enum ConfigSource
  {
    Folder = 0,
    Server = 1,
    AppId = 2
  }

  public enum DynamicLink
  {
    APK = 0,
    Market = 1
  }

  public enum Mode
  {
    Legacy = 0,
    Folder = 1,
    LocalServer = 2,
    AppId = 3,
    WebServiceUrl = 4
  }
}
