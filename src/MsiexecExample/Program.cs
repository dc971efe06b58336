// Plays msiexec for the installer's custom actions: builds the Session with CustomActionData "source=<source>",
// calls the named action and exits with 0 for Success, 1 otherwise (the session log goes to the standard output).
//   windir=<Windows folder> MONO_IOMAP=all mono MsiexecExample.exe <action> [source]
using System;
using Microsoft.Deployment.WindowsInstaller;
using SetupProject.Addition.Wix;

namespace MsiexecExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var action = args.Length < 1 ? null
                : (Func<Session, ActionResult>)Delegate.CreateDelegate(typeof(Func<Session, ActionResult>), typeof(CustomActions), args[0], false, false);
            if (action == null)
            {
                Console.Error.WriteLine("usage: mono MsiexecExample.exe <action> [source]");
                return 2;
            }
            // Present on every Windows; Mono's registry starts without it (CheckWeekEnd reads it).
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            ActionResult result = action(new Session("source=" + (args.Length > 1 ? args[1] : "")));
            Console.WriteLine(args[0] + ": " + result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
