using Alnotor.Infrastructure;

namespace Alnotor.Warehouse.Main
{
    /// <summary>
    /// База, открытая StorageManager.Open: её имя и папки.
    /// </summary>
    public static class AppInstance
    {
        /// <summary>Имя базы в реестре баз (не зарегистрирована - имя её папки).</summary>
        public static string AppName { get; private set; }

        public static AppInstanceFolders Folders { get; private set; }

        internal static void Open(string folder)
        {
            Alnotor.Infrastructure.AppInstance registered = null;
            try
            {
                registered = new AppsManager().GetAppInstances(true).FindByFolder(folder, false);
            }
            catch (System.Exception ex)
            {
                Log.Write("Ошибка чтения реестра баз", ex);
            }
            AppName = registered != null ? registered.Name : System.IO.Path.GetFileName(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            Folders = new AppInstanceFolders(folder);
        }
    }
}
