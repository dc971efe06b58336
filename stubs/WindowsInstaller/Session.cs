// Stand-in for the Windows Installer runtime (WiX DTF Microsoft.Deployment.WindowsInstaller): what a managed custom
// action uses. The program that plays msiexec builds the Session from the CustomActionData text; Log writes the line
// to the standard output, where msiexec would write its log.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        Suspend,
        NotExecuted
    }

    /// <summary>Marks a method as a custom action entry point.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>Key=value pairs separated by ';' (the CustomActionData property of a deferred action).</summary>
    public class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData(string data)
        {
            foreach (string pair in (data ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                this[equals < 0 ? pair : pair.Substring(0, equals)] = equals < 0 ? "" : pair.Substring(equals + 1);
            }
        }
    }

    public class Session
    {
        public Session(string customActionData)
        {
            CustomActionData = new CustomActionData(customActionData);
        }

        public CustomActionData CustomActionData { get; private set; }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
