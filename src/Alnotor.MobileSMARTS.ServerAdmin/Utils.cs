/*
 * Static helpers that start an executable or open a path in Explorer, find another running
 * instance of this program, and bring a window with the admin title to the front through user32
 * calls. FindRunningProcess finds the other instance by module name, and OpenStartedMainWindow
 * finds the window by its exact title and maximizes it. A per-thread window enumeration passes
 * each window to a callback, which stores its match in a shared static handle; once that handle is
 * set, the search stops.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Alnotor.MobileSMARTS.ServerAdmin {
    public class Utils {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);


        /// <summary>
        /// Set by EnumCheckProc when a window title matches. It is shared across calls, and
        /// EnumerateProcessWindowHandles reads it to stop early.
        /// </summary>
        private static IntPtr _foundedMainWindowPtr = IntPtr.Zero;
        
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Открывает окно проводника в указанной папке
        /// </summary>
        public static void OpenPage(string url, string args = "") {
            try {
                ProcessStartInfo info = null;

                // Paths ending in exe are started directly with args. Anything else goes to
                // explorer.exe, and args are ignored.
                if (url.EndsWith("exe")) {
                    info = new ProcessStartInfo(url, args);
                } else {
                    //открываем в проводнике
                    if (!url.StartsWith("\"")) {
                        // Wraps the path in quotes so a path with spaces reaches explorer as one
                        // argument: C:\My Data becomes "C:\My Data".
                        url = "\"" + url;
                    }

                    if (!url.EndsWith("\"")) {
                        url = url + "\"";
                    }

                    info = new ProcessStartInfo("explorer.exe", url);
                }

                // Start failures, such as a missing file, are swallowed, and the call returns
                // without a message.
                Process.Start(info);
            } catch {
                return;
            }
        }

        /// <summary>
        /// Возвращает другой запущенный процесс этого приложения, если таковой найден, или null в противном случае
        /// </summary>
        /// <returns></returns>
        public static Process FindRunningProcess() {
            var allProcess = Process.GetProcesses();
            var current = Process.GetCurrentProcess();
            string name = typeof(Utils).Assembly.GetName().Name;

            foreach (var proc in allProcess) {
                try {
                    // Reading MainModule throws for processes this one cannot inspect; the catch
                    // below skips those.
                    if (proc.MainModule == null) {
                        continue;
                    }

                    if (proc.Id == current.Id) {
                        continue;
                    }

                    // Matching is by substring, so any module whose name contains this assembly's
                    // name counts. The first such process other than the current one is returned.
                    if (!string.IsNullOrEmpty(proc.MainModule.ModuleName) && proc.MainModule.ModuleName.IndexOf(name) >= 0) {
                        return proc;
                    }
                }
                catch (Exception) {//remove "access denided" errors
                }
            }

            return null;
        }

        private static void EnumerateProcessWindowHandles(Process proc, EnumThreadDelegate visitFunc) {
            foreach (ProcessThread thread in proc.Threads) {
                EnumThreadWindows(thread.Id, visitFunc, IntPtr.Zero);

                // Stops walking the remaining threads once a callback has recorded a match.
                if (_foundedMainWindowPtr != IntPtr.Zero) {
                    return;
                }
            }
        }

        private static bool EnumCheckProc(IntPtr hWnd, IntPtr lParam) {
            Log.Write(hWnd.ToString());

            //search main window
            var sb = new StringBuilder(128);
            GetWindowText(hWnd, sb, sb.Capacity);

            if (sb.ToString().IndexOf("Администрирование серверов Mobile SMARTS") >= 0) {
                _foundedMainWindowPtr = hWnd;
                // Returning false tells EnumThreadWindows to stop enumerating this thread's
                // windows.
                return false;
            }

            return true;
        }

        public static bool OpenStartedMainWindow(Process proc) {
            // With a null class name, FindWindow matches any top-level window whose title equals
            // this text exactly, whichever process owns it.
            var hWnd = FindWindow(null, "Администрирование серверов Mobile SMARTS");
            if (hWnd == IntPtr.Zero) {
                return false;
            }

            const int SW_SHOWMAXIMIZED = 3;

            //делаем свернутое главное окно видимым
            ShowWindow(hWnd, SW_SHOWMAXIMIZED);

            //поднимаем окно на передний план
            SetForegroundWindow(hWnd);

            return true;
        }
    }
}
