/*
 * The main server is the Windows service Mobilesmartsserver; it hosts the data and print servers of the
 * databases and answers HTTP on the port of MainServerSettings. Data and print servers of one database
 * are started and stopped through that web service (POST <main address>ServerAdmin/<command>?id=<instance id>);
 * their status is read from their own addresses.
 */
using System;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using Alnotor.Infrastructure;
using Alnotor.Requirements.Problems;
using Alnotor.Requirements.Web;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    public class LocalServerManager
    {
        /// <summary>
        /// Every ServiceController in this class opens the service by this name.
        /// </summary>
        public const string WinServiceName = "Mobilesmartsserver";
        /// <summary>
        /// Bounds each WaitForStatus call; if the service has not reached the wanted state in 60
        /// seconds, that call throws instead of waiting longer.
        /// </summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(60);

        public delegate void WinServerStatusChangedEventHandler(EventArgs ea);

        /// <summary>Состояние службы изменилось (следит только менеджер, созданный с watchStatus = true).</summary>
        public event WinServerStatusChangedEventHandler WinServerStatusChanged;

        /// <summary>
        /// Where the commands and the web check go; it can lag behind _settingsAddress while a
        /// running service still answers at the old address.
        /// </summary>
        private string _webServiceAddress;
        private string _settingsAddress;
        /// <summary>
        /// Holding the timer in a field keeps it reachable, so its checks go on; it stays null when
        /// status is not watched.
        /// </summary>
        private Timer _statusTimer;
        /// <summary>
        /// Null both before the first check and after a failed status read, so the first successful
        /// read always raises the event.
        /// </summary>
        private LocalServerStatus? _lastStatus;

        public LocalServerManager(bool watchStatus)
        {
            UpdateWebServiceReference();
            // A due time of 0 runs the first check at once; the later ones follow on pool threads
            // every 3000 ms, and the event is raised on those threads.
            if (watchStatus)
                _statusTimer = new Timer(state => CheckStatusChanged(), null, 0, MainWindow.DEFAULT_UPDATE_STATUS_TIMEOUT);
        }

        /// <summary>
        /// Адрес веб-сервиса главного сервера по текущим настройкам (после смены порта). Пока служба отвечает по
        /// прежнему адресу, она работает с прежним портом: новый адрес действует с её следующего запуска.
        /// </summary>
        public void UpdateWebServiceReference()
        {
            MainServerSettings settings = MainServerSettings.Current;
            _settingsAddress = string.Format("http://{0}:{1}/", settings.HostName, settings.Port);
            // Example: with the port changed from 80 to 8080 while the service still answers at
            // port 80, commands keep going to port 80; the new address is taken once the old one
            // stops answering or the service is started.
            if (_webServiceAddress == null || WebServerProbe.Probe(_webServiceAddress) != WebServerStatus.StatusCode.STARTED)
                _webServiceAddress = _settingsAddress;
        }

        public LocalServerStatus WinServiceStatus
        {
            get
            {
                using (var service = new ServiceController(WinServiceName))
                {
                    ServiceControllerStatus status;
                    try
                    {
                        // Reading Status throws InvalidOperationException when no service by this
                        // name exists, which is reported as NotInstalled.
                        status = service.Status;
                    }
                    catch (InvalidOperationException)
                    {
                        return LocalServerStatus.NotInstalled;
                    }
                    if (status == ServiceControllerStatus.Stopped)
                        return LocalServerStatus.Stoped;
                    // Pending and paused states, and a running service whose web server does not
                    // answer, all fall through to WebServiceError.
                    if (status == ServiceControllerStatus.Running && WebServerProbe.Probe(_webServiceAddress) == WebServerStatus.StatusCode.STARTED)
                        return LocalServerStatus.Started;
                    return LocalServerStatus.WebServiceError;
                }
            }
        }

        public string WinServiceStatusDescription
        {
            get
            {
                switch (WinServiceStatus)
                {
                    case LocalServerStatus.NotInstalled:
                        return "служба не установлена";
                    case LocalServerStatus.Stoped:
                        return "остановлена";
                    case LocalServerStatus.Started:
                        return "работает";
                    default:
                        return "веб-сервис не отвечает";
                }
            }
        }

        public void StartWinService()
        {
            using (var service = new ServiceController(WinServiceName))
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
            // A freshly started service listens on the port from the current settings, so the
            // address built from them is adopted here.
            _webServiceAddress = _settingsAddress;
            CheckStatusChanged();
        }

        public void StopWinService()
        {
            using (var service = new ServiceController(WinServiceName))
            {
                // Stopping is skipped when the service is already stopped, so no stop request is
                // sent in that case.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            }
            CheckStatusChanged();
        }

        /// <summary>Базы, серверы которых работают на этом компьютере (как их отбирает проверка требований).</summary>
        public AppInstanceCollection GetServerApps()
        {
            return ProblemsFactory.GetServerApps(null);
        }

        public void StartDataService(AppInstance instance)
        {
            SendCommand("StartDataService", instance);
        }

        public void StopDataService(AppInstance instance)
        {
            SendCommand("StopDataService", instance);
        }

        public void StartPrintService(AppInstance instance)
        {
            SendCommand("StartPrintService", instance);
        }

        public void StopPrintService(AppInstance instance)
        {
            SendCommand("StopPrintService", instance);
        }

        public WebServerStatus GetDataServerStatus(AppInstance instance)
        {
            return new WebServerStatus { Code = WebServerProbe.Probe(instance.CacheSettings.GetDataServerAddress()) };
        }

        public WebServerStatus GetPrintServerStatus(AppInstance instance)
        {
            return new WebServerStatus { Code = WebServerProbe.Probe(instance.CacheSettings.GetPrintServerAddress()) };
        }

        private void SendCommand(string command, AppInstance instance)
        {
            // UploadString sends a POST with an empty body; the id is escaped for the query
            // string, and a failing request throws to the caller.
            using (var client = new WebClient())
                client.UploadString(_webServiceAddress + "ServerAdmin/" + command + "?id=" + Uri.EscapeDataString(instance.Id), "");
        }

        /// <summary>
        /// Runs on the timer thread and on whichever thread called StartWinService or
        /// StopWinService, so handlers must not assume the UI thread.
        /// </summary>
        private void CheckStatusChanged()
        {
            LocalServerStatus? status;
            try
            {
                status = WinServiceStatus;
            }
            catch
            {
                // Any failed read becomes null, a distinct state, so the event fires once when
                // reading starts to fail and again when it recovers.
                status = null;
            }
            if (status == _lastStatus)
                return;
            _lastStatus = status;
            if (WinServerStatusChanged != null)
                WinServerStatusChanged(EventArgs.Empty);
        }
    }
}
