/*
 * The server admin's jobs below its WPF window: the tree of local server databases, the status polling
 * of their servers, applying an instance's settings, moving a server into the database folder, start and
 * stop through the main server, and the log filter check. Databases are registered in apps.xml;
 * stubs/netsh on PATH keeps firewall rules in a temporary file; HTTP servers listen on loopback ports.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alnotor.Common;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.ServerAdmin;
using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;
using Xunit;

namespace Alnotor.ServerAdmin.Tests
{
    /// <summary>
    /// Drives the server admin's non-UI classes against real folders, the registered apps list and
    /// loopback sockets. The constructor registers two databases under one random app id, an
    /// enterprise server and a client, both using one data port picked per instance. Dispose
    /// removes them by that id, together with their folders, the rules file and the data service
    /// config named after the id. Status tests force ForceServersStatusUpdate and wait for the
    /// DataServerStatus change event; start and stop tests point MainServerSettings.Current at a
    /// free port and capture the request an HttpListener receives.
    /// </summary>
    public class ServerAdminTests : IDisposable
    {
        /// <summary>
        /// Random folder names keep repeated runs apart; appId also tags both registrations so
        /// Dispose can find them.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), "admin-db-" + Guid.NewGuid().ToString("N"));
        private readonly string clientDb = Path.Combine(Path.GetTempPath(), "admin-client-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// GetTempFileName creates the file, so the rules file exists and is empty before any test
        /// runs.
        /// </summary>
        private readonly string rulesFile = Path.GetTempFileName();
        private readonly string appId = "app-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Chosen once per test instance; both databases save it as their data port, but only the
        /// server database is polled.
        /// </summary>
        private readonly int dataPort = FreePort();
        private readonly AppInstance server;

        public ServerAdminTests()
        {
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rulesFile);
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Ids are the short name plus appId, for example "srv" + "app-…" gives "srvapp-…",
            // which is why the client is looked up later as "cli" + appId.
            server = Register("srv", db, AppInstanceMode.Enterprise, true);
            Register("cli", clientDb, AppInstanceMode.Client, true);
        }

        private AppInstance Register(string id, string folder, AppInstanceMode mode, bool dataEnabled)
        {
            // ServerSettings is created here so that DataService can be filled in on the next
            // lines; ServerAppInstanceId repeats the instance id.
            var settings = new AppInstanceSettings { Mode = mode, ServerAppInstanceId = id + appId, ServerSettings = new AppInstanceServerSettings() };
            settings.ServerSettings.DataService.Port = (ushort)dataPort;
            settings.ServerSettings.DataService.Enabled = dataEnabled;
            // The settings reach the folder before the instance is registered.
            AppInstanceSettings.SaveSettings(settings, folder);
            var instance = new AppInstance { Id = id + appId, Name = id, Folder = folder, AppId = appId };
            var apps = new AppsManager();
            // The instance is added to the list this manager returns and then saved, so a fresh
            // AppsManager or LocalServerManager reads it back.
            apps.GetAppInstances(true).Add(instance);
            apps.SaveAppInstances();
            return instance;
        }

        public void Dispose()
        {
            var apps = new AppsManager();
            // Removal goes by AppId, so both registrations of this instance go in one call and
            // other entries stay.
            apps.GetAppInstances(true).RemoveAll(a => a.AppId == appId);
            apps.SaveAppInstances();
            Directory.Delete(db, true);
            Directory.Delete(clientDb, true);
            File.Delete(rulesFile);
            // Removed in case a test made the code under test write a data service config named
            // after appId.
            File.Delete(Path.Combine(FolderInfo.GetPlatformDataServiceDir(), appId + ".config"));
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; it is read back and the listener
            // stopped, so the port is only likely to stay free, not certain to.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static WebServerStatus.StatusCode PolledDataStatus(ServerAppTreeNode node)
        {
            // The handler is attached before the update is forced so a fast change is not missed;
            // on a 10-second timeout the current code is returned anyway and the caller's assert
            // decides.
            var changed = new ManualResetEventSlim();
            node.PropertyChanged += (s, e) => { if (e.PropertyName == "DataServerStatus") changed.Set(); };
            node.ForceServersStatusUpdate();
            changed.Wait(10000);
            return node.DataServerStatus.Code;
        }

        [Fact]
        public void ServerTreeListsOnlyDatabasesWithALocalServer()
        {
            // The list must hold the enterprise database and not the client one, which has no
            // local server.
            AppInstanceCollection apps = new LocalServerManager(false).GetServerApps();

            AppInstance found = apps.FindById(server.Id);
            Assert.NotNull(found);
            Assert.Null(apps.FindById("cli" + appId));
            // A fresh node reports the not-installed text as its placement.
            Assert.Equal("приложение не установлено", new ServerAppTreeNode(found).DataServicePlacement);
        }

        [Fact]
        public void DataServerStatusIsPolledOverHttp()
        {
            var node = new ServerAppTreeNode(server);
            // Nothing listens on dataPort yet, so the first poll reports STOPPED and a start is
            // allowed.
            Assert.Equal(WebServerStatus.StatusCode.STOPPED, PolledDataStatus(node));
            Assert.True(node.DataServerStatus.IsAllowStart);

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:" + dataPort + "/");
                listener.Start();
                // The listener answers one request with 404, and that still counts as STARTED: the
                // poll needs a response, not a success code.
                Task.Run(() => { var context = listener.GetContext(); context.Response.StatusCode = 404; context.Response.Close(); });
                Assert.Equal(WebServerStatus.StatusCode.STARTED, PolledDataStatus(node));
            }
        }

        [Fact]
        public void HttpsDataServerIsPolledOverHttps()
        {
            // The change is made only to the cached settings, and the node built after it sees
            // HTTPS turned on.
            server.CacheSettings.ServerSettings.DataService.UseHttps = true;
            var node = new ServerAppTreeNode(server);
            // A raw TCP listener is used instead of HttpListener so the first byte the client
            // sends can be read.
            var listener = new TcpListener(IPAddress.Loopback, dataPort);
            listener.Start();
            try
            {
                Task<int> firstByte = Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                        return client.GetStream().ReadByte();
                });
                // The status result is ignored here; only the bytes sent on the wire matter.
                PolledDataStatus(node);

                Assert.Equal(0x16, firstByte.Result); // TLS handshake record, not "GET"
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DisabledDataServerIsNotPolled()
        {
            AppInstanceSettings settings = server.CacheSettings;
            // Disabling goes through the cached settings object, as the HTTPS test does with
            // UseHttps.
            settings.ServerSettings.DataService.Enabled = false;
            var node = new ServerAppTreeNode(server);

            // Two forced updates and a one-second pause give any poll time to run; the code must
            // still be NOT_INSTALLED, so no poll changed it.
            node.ForceServersStatusUpdate();
            node.ForceServersStatusUpdate();
            Thread.Sleep(1000);

            Assert.Equal(WebServerStatus.StatusCode.NOT_INSTALLED, node.DataServerStatus.Code);
        }

        [Fact]
        public void ApplyingInstanceSettingsSavesPortPasswordAndFirewallRule()
        {
            var node = new ServerAppTreeNode(server);
            node.DataServerPort = 18123;
            node.DataConfig.ImpersonatePassword = "secret";
            // The flag is set by hand, next to the edits, before SaveSettings is called.
            node.SettingsChanged = true;

            node.SaveSettings();
            // Firewall rules are synced as a separate step after saving; the rules file must then
            // hold a rule whose name is built from the new port.
            SettingsToFirewallRuleHelper.SyncRules(node.Instance, node.Settings);

            Assert.Equal(18123, server.GetSettings().ServerSettings.DataService.Port);
            // A second node built from server must read back the saved password as well.
            Assert.Equal("secret", new ServerAppTreeNode(server).DataConfig.ImpersonatePassword);
            Assert.Equal("основной (из установки Mobile SMARTS)", node.DataServicePlacement);
            Assert.Contains("name=MobileSMARTS_DataServer_18123\t", File.ReadAllText(rulesFile));
        }

        [Fact]
        public void DataServerMovesIntoTheDatabaseFolderAndBack()
        {
            // A minimal Web.config in the platform data service folder gives the bind something to
            // copy into the database folder.
            Directory.CreateDirectory(FolderInfo.GetPlatformDataServiceDir());
            File.WriteAllText(Path.Combine(FolderInfo.GetPlatformDataServiceDir(), "Web.config"), "<configuration/>");
            var node = new ServerAppTreeNode(server);

            // The node was built before the bind, yet it reports the database-folder placement
            // afterwards, so the placement is read when asked for, not stored.
            server.BindDataServiceToDBFolder();
            Assert.True(File.Exists(Path.Combine(db, "DataService", "Web.config")));
            Assert.Equal("из папки базы данных Mobile SMARTS", node.DataServicePlacement);

            server.UnbindDataServiceFromDBFolder();
            Assert.False(server.Folders.IsDataServiceInCurrentFolder);
        }

        [Fact]
        public void StartAndStopOfADataServerAreSentToTheMainServer()
        {
            // MainServerSettings.Current is shared by the whole process; each test sets a free
            // port on it before building the manager.
            MainServerSettings.Current.Port = FreePort();
            var manager = new LocalServerManager(false);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:" + MainServerSettings.Current.Port + "/");
                listener.Start();
                Task<string> received = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.Close();
                    return context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery;
                });

                // StopDataService must turn into one POST to the main server with the instance id
                // in the query; received.Result blocks until that request arrives.
                manager.StopDataService(server);

                Assert.Equal("POST /ServerAdmin/StopDataService?id=" + server.Id, received.Result);
            }
        }

        [Fact]
        public void RunningMainServerKeepsItsPortUntilRestarted()
        {
            // The manager is built while the main server setting is on oldPort; the setting moves
            // to another port afterwards.
            int oldPort = FreePort();
            MainServerSettings.Current.Port = oldPort;
            var manager = new LocalServerManager(false);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:" + oldPort + "/");
                listener.Start();
                Task<string> received = Task.Run(() =>
                {
                    // Requests other than POST are answered and skipped until the start request
                    // arrives.
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.Close();
                        if (context.Request.HttpMethod == "POST")
                            return context.Request.Url.PathAndQuery;
                    }
                });

                MainServerSettings.Current.Port = FreePort();
                // Even after the setting moves and the reference is updated, the start request
                // must still arrive at the listener on oldPort.
                manager.UpdateWebServiceReference();
                manager.StartDataService(server);

                Assert.Equal("/ServerAdmin/StartDataService?id=" + server.Id, received.Result);
            }
        }

        [Fact]
        public void LogFilterNeedsAValidRegularExpression()
        {
            // IsValidRegex accepts a pattern that compiles and rejects an unbalanced parenthesis;
            // it also rejects the default, unset RegEx.
            Assert.True(new LoggerFilterSettings { RegEx = "^Get.*Zip$" }.IsValidRegex());
            Assert.False(new LoggerFilterSettings { RegEx = "(Get" }.IsValidRegex());
            Assert.False(new LoggerFilterSettings().IsValidRegex());
        }
    }
}
