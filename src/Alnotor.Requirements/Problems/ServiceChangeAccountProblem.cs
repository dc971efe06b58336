/*
 * On Windows 10 or later, Fix reconfigures two named services. For each one it stops the service,
 * sets its logon account to LocalSystem through WMI's Win32_Service.Change, writes
 * SvcHostSplitDisable = 1 under the service's registry key, and starts the service again. Check
 * always returns an empty result, so this problem never reports anything on its own. Each step
 * catches its own exceptions, so a failed stop, account change or registry write does not prevent
 * the later steps.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;

namespace Alnotor.Requirements.Problems
{
    public class ServiceChangeAccountProblem : IProblem
    {
        string _serviceName;

        public ServiceChangeAccountProblem()
        {
        }

        public CheckResult Check(System.Collections.Generic.Dictionary<string, object> param)
        {
            return new CheckResult();
        }

        public CheckResult Fix(System.Collections.Generic.Dictionary<string, object> param)
        {
            CheckResult res = new CheckResult();

            try
            {
                // On earlier Windows versions nothing is changed and the result stays empty.
                if (IsWin10())
                {
                    ChangeService("RapiMgr", res);
                    ChangeService("WcesComm", res);
                }
            }
            catch (Exception ex)
            {
                res.ProcessMessage(@"Не удалось поправить службу " + ex.Message, CheckResult.MessageType.Error);
            }

            return res;
        }


        private void ChangeService(string serviceName, CheckResult res)
        {
            try
            {
                // The service is stopped first so that the new account and registry value take
                // effect when it starts again.
                StopService(serviceName);
                ChangeAccount(serviceName);
                ChangeReg(serviceName);
                StartService(serviceName);
            }
            catch (Exception ex)
            {
                res.ProcessMessage(@"Не удалось поправить службу "+ serviceName + ": " + ex.Message, CheckResult.MessageType.Error);
            }
        }

        private bool IsWin10()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10)
            {
                return true;
            }

            return false;
        }

        private void StopService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

                sc.Stop();
                // Waits up to 5 seconds for the service to stop. A timeout, or a service that is
                // already stopped or missing, is swallowed.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }
            finally
            {
                sc.Dispose();
            }
        }

        private void ChangeAccount(string serviceName)
        {
            try
            {
                ManagementBaseObject inParams = null;
                // The WMI object path names the service in quotes. Only StartName is set among the
                // Change parameters.
                ManagementObject service = new ManagementObject("Win32_Service.Name='"+ serviceName + "'");
                inParams = service.GetMethodParameters("Change");
                inParams["StartName"] = @".\LocalSystem";
                service.InvokeMethod("Change", inParams, null);
            }
            catch
            {
            }
        }

        private void ChangeReg(string serviceName)
        {
            try
            {
                // Registry.SetValue creates the key if it is missing. A value of 1 tells Windows
                // to keep this service in a shared svchost process rather than a separate one.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + serviceName, "SvcHostSplitDisable", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch
            {
            }
            
        }

        private void StartService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

                sc.Start();
                // Waits up to 5 seconds for the service to report Running, and ignores failures.
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
            finally
            {
                sc.Dispose();
            }
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
