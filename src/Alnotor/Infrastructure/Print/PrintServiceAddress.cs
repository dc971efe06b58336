namespace Alnotor.Infrastructure.Print
{
    /// <summary>
    /// Адрес сервера печати базы, работающего на этом компьютере.
    /// </summary>
    public static class PrintServiceAddress
    {
        /// <summary>http://localhost:порт/, или null, если сервер печати базы выключен.</summary>
        public static string ForLocal(AppInstanceSettings settings)
        {
            if (settings == null || !settings.HasServerSettings || settings.ServerSettings.PrintService == null || !settings.ServerSettings.PrintService.Enabled)
                return null;
            return string.Format("http://localhost:{0}/", settings.ServerSettings.PrintService.Port);
        }
    }
}
