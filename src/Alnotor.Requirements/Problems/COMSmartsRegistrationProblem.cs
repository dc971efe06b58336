/*
 * Checks and repairs the COM registration of three connector assemblies found in the Connectivity
 * subfolder of the platform install folder. Check only looks up two ProgIDs and warns when either
 * one is missing. Fix ignores the current state and runs regasm for every assembly in four passes:
 * 32-bit unregister, 32-bit register, 64-bit unregister, 64-bit register. When regasm cannot be
 * started, an error is added to the one shared result.
 */
using System.IO;
using System;

namespace Alnotor.Requirements.Problems
{
    public class COMSmartsRegistrationProblem : IProblem
    {
        public CheckResult Check(System.Collections.Generic.Dictionary<string, object> param)
        {
            return ProcessInternal(param, true);
        }

        public CheckResult Fix(System.Collections.Generic.Dictionary<string, object> param)
        {
            return ProcessInternal(param, false);
        }

        /// <summary>
        /// In check mode, a registered component gives an empty result and a missing one gives a
        /// warning. In fix mode, registration always runs, even when the component is already
        /// registered.
        /// </summary>
        private CheckResult ProcessInternal(System.Collections.Generic.Dictionary<string, object> param, bool onlyCheck)
        {
            CheckResult res = new CheckResult();
            // With the non-short-circuit &, IsRegisteredCom runs in both modes, but only a check
            // run can return early here.
            if (IsRegisteredCom() & onlyCheck) return res;
            if (onlyCheck)
            {
                res.ProcessMessage("Com-компонента Mobile SMARTS еще не зарегистрирована в системе!", CheckResult.MessageType.Warning);
                return res;
            }
            try
            {
                // An exception while finding the install folder ends up in the catch below as an
                // error.
                string connectDir = Path.Combine(Alnotor.Infrastructure.FolderInfo.GetPlatformInstallDir(), "Connectivity");

                string infrastructureDll = Path.Combine(connectDir, "Alnotor.Infrastructure.dll");
                string comDll = Path.Combine(connectDir, "Alnotor.MobileSMARTS.ComConnector.dll");
                string terminalDll = Path.Combine(connectDir, "Alnotor.Warehouse.TerminalConnector.dll");

                // In each bitness, every assembly is unregistered before it is registered again.
                Register(infrastructureDll, res, true, false);
                Register(comDll, res, true, false);
                Register(terminalDll, res, true, false);

                Register(infrastructureDll, res, false, false);
                Register(comDll, res, false, false);
                Register(terminalDll, res, false, false);


                // The same two passes are repeated with the 64-bit regasm, so registrations are
                // made for both 32-bit and 64-bit COM clients.
                Register(infrastructureDll, res, true, true);
                Register(comDll, res, true, true);
                Register(terminalDll, res, true, true);

                Register(infrastructureDll, res, false, true);
                Register(comDll, res, false, true);
                Register(terminalDll, res, false, true);
            }
            catch (Exception ex)
            {
                res.ProcessMessage(ex.Message, CheckResult.MessageType.Error);
            }

            return res;
        }

        /// <summary>
        /// True only when both ProgIDs resolve. GetTypeFromProgID returns null for an unregistered
        /// ProgID, and that null is turned into an exception so both misses share the single false
        /// path.
        /// </summary>
        private bool IsRegisteredCom()
        {
            try
            {
                var comType = Type.GetTypeFromProgID("AddIn.Cl.TerminalConnector");
                if (comType == null)
                    throw new NullReferenceException();
                comType = Type.GetTypeFromProgID("Alnotor.Warehouse.StorageConnector");
                if (comType == null)
                    throw new NullReferenceException();
            }
            catch
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Builds the regasm path under %windir%\Microsoft.NET\Framework, or Framework64 when is64
        /// is true, trying the newer framework folder first and then the older one. When neither
        /// exists it returns false without adding a message. For example, isdel false, is64 true
        /// and C:\X\a.dll give the Framework64 regasm with the arguments /codebase  /tlb
        /// "C:\X\a.dll".
        /// </summary>
        private bool Register(string dll, CheckResult res, bool isdel, bool is64)
        {
            string regasmpath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework" + (is64 ? "64" : "") + @"\v4.0.30319\regasm.exe";
            if (!File.Exists(regasmpath))
            {
                regasmpath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework" + (is64 ? "64" : "") + @"\v2.0.50727\regasm.exe";
            }
            if (!File.Exists(regasmpath))
            {
                // проблема какая то
                return false;
            }
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
            processStartInfo.FileName = regasmpath;
            var paramsCmd = "/codebase  /tlb ";
            if (isdel)
            {
                // "/u" unregisters. Otherwise /codebase registers the assembly by its file
                // location and /tlb exports a type library.
                paramsCmd = "/u ";
            }

            // The path is quoted so that a folder name containing spaces stays a single argument.
            processStartInfo.Arguments = paramsCmd + "\"" + dll + "\"";

            // Redirected output and no window keep regasm hidden from the user.
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            System.Diagnostics.Process regasm = new System.Diagnostics.Process();
            regasm.StartInfo = processStartInfo;
            regasm.EnableRaisingEvents = true;
            //регестрация
            try
            {
                // True means only that regasm ran to its end; its exit code is not read. A start
                // failure is recorded as an error naming the assembly.
                regasm.Start();
                regasm.StandardOutput.ReadToEnd();
                regasm.WaitForExit();
            }
            catch (System.Exception ex)
            {
                // проблема какая то
                res.ProcessMessage("Не удалось зарегистрировать библиотеку:" + dll + " - " + ex.Message, CheckResult.MessageType.Error);
                return false;
            }
            finally
            {
                regasm.Dispose();
            }
            return true;
        }



        public bool NeedFix()
        {
            return true;
        }
    }
}
