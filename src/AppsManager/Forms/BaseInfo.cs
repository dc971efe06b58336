/*
 * Holds display details of an installed application and turns its instance settings into a
 * connection-mode label.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    public class BaseInfo
    {
        public string Name { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string AppMode { get; set; }

        /// <summary>
        /// ServerMode is checked first, so the local and remote flags matter only when it is set.
        /// An empty string is returned if neither of them is set.
        /// </summary>
        public static string GetAppMode( AppInstanceSettings instSettings )
        {
            if ( !instSettings.ServerMode )
                return "Без сервера";
            if ( instSettings.LocalServerMode )
                return "Локальный сервер";
            if ( instSettings.RemoteServerMode )
                return "Удаленное подключение";
            return "";
        }
    }

}
