/*
 * Maps an app description to edition-specific Android download links and to per-platform install
 * support. Each method compares the description's AppId with the four Express ids and, for links,
 * then with the four Retail ids, and otherwise returns the default. A null description always gets
 * the default answer.
 */
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
  class AppOptions
  {
    /// <summary>
    /// Returns the store page link: Express ids give the Express package, Retail ids give the
    /// Retail package, and null or any other id gives the general package.
    /// </summary>
    public static string GetPlayLink(AppDescription descr)
    {
      if (descr == null)
        return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3";

      if (descr.AppId == Infrastructure.Apps.ExpressMini.Id || descr.AppId == Infrastructure.Apps.ExpressBase.Id || descr.AppId == Infrastructure.Apps.ExpressAdv.Id || descr.AppId == Infrastructure.Apps.Express.Id)
        return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3.Express";

      if (descr.AppId == Infrastructure.Apps.RetailMini.Id || descr.AppId == Infrastructure.Apps.RetailBase.Id || descr.AppId == Infrastructure.Apps.RetailAdv.Id || descr.AppId == Infrastructure.Apps.Retail.Id)
        return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3.Retail";

      return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3";
    }

    /// <summary>
    /// Uses the same edition mapping as GetPlayLink but returns direct APK downloads, so an edition
    /// added to one method needs adding to the other.
    /// </summary>
    public static string GetSiteApkLink(AppDescription descr)
    {
      if (descr == null)
        return "http://www.vendor.example/downloads/MobileSMARTS.v3.apk";

      if (descr.AppId == Infrastructure.Apps.ExpressMini.Id || descr.AppId == Infrastructure.Apps.ExpressBase.Id || descr.AppId == Infrastructure.Apps.ExpressAdv.Id || descr.AppId == Infrastructure.Apps.Express.Id)
        return "http://www.vendor.example/downloads/MobileSMARTS.v3.Express.apk";

      if (descr.AppId == Infrastructure.Apps.RetailMini.Id || descr.AppId == Infrastructure.Apps.RetailBase.Id || descr.AppId == Infrastructure.Apps.RetailAdv.Id || descr.AppId == Infrastructure.Apps.Retail.Id)
        return "http://www.vendor.example/downloads/MobileSMARTS.v3.Retail.apk";

      return "http://www.vendor.example/downloads/MobileSMARTS.v3.apk";
    }

    /// <summary>
    /// Returns false only for the four Express ids; Retail ids, unknown ids and null count as
    /// supported.
    /// </summary>
    public static bool WinCESupported(AppDescription descr)
    {
      if (descr == null)
        return true;

      // Express версию на старые устройства не ставим
      if (descr.AppId == Infrastructure.Apps.ExpressMini.Id || descr.AppId == Infrastructure.Apps.ExpressBase.Id || descr.AppId == Infrastructure.Apps.ExpressAdv.Id || descr.AppId == Infrastructure.Apps.Express.Id)
        return false;

      return true;
    }

    /// <summary>
    /// Follows the same rule as WinCESupported: false only for the four Express ids.
    /// </summary>
    public static bool WinSupported(AppDescription descr)
    {
      if (descr == null)
        return true;

      // Express версию на Windows не видим совсем, она там не нужна
      if (descr.AppId == Infrastructure.Apps.ExpressMini.Id || descr.AppId == Infrastructure.Apps.ExpressBase.Id || descr.AppId == Infrastructure.Apps.ExpressAdv.Id || descr.AppId == Infrastructure.Apps.Express.Id)
        return false;

      return true;
    }

    /// <summary>
    /// Ignores the description and always returns true, so every edition is offered for Android.
    /// </summary>
    public static bool AndroidSupported(AppDescription descr)
    {
      return true;
    }
  }
}
