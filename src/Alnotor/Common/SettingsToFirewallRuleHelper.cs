/*
 * Brings the firewall rules for a database's data and print servers in line with its settings:
 * each service's port is either allowed or removed through FirewallHelper, and settings without a
 * server part change nothing.
 */
using Alnotor.Infrastructure;

namespace Alnotor.Common
{
    /// <summary>
    /// Правила брандмауэра для серверов базы по её настройкам: разрешены порты включённых серверов,
    /// правила выключенных удаляются.
    /// </summary>
    public static class SettingsToFirewallRuleHelper
    {
        public static void SyncRules(AppInstance instance, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return;
            string dataPort = settings.ServerSettings.DataService.Port.ToString();
            // The data port is opened only when local server mode and the data service are both
            // on. Any other combination removes its rule, so calling this again settles on the
            // current settings.
            if (settings.LocalServerMode && settings.ServerSettings.DataService.Enabled)
                FirewallHelper.AllowForDataServer(dataPort, null);
            else
                FirewallHelper.RemoveForDataServer(dataPort);
            string printPort = settings.ServerSettings.PrintService.Port.ToString();
            if (settings.ServerSettings.PrintService.Enabled)
                FirewallHelper.AllowForPrintServer(printPort, printPort);
            else
                FirewallHelper.RemoveForPrintServer(printPort);
        }
    }
}
