/*
 * Checks for, and on Fix adds, an inbound firewall rule for one TCP port through FirewallHelper.
 * Check and Fix share one Process routine, which differs only in whether a missing rule is
 * reported or created.
 */
using Alnotor.Common;
using System;
using System.Collections.Generic;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// Windows Firewall must have an inbound TCP rule named by the key for the port.
    /// Check runs "netsh advfirewall firewall show rule"; Fix adds the rule.
    /// </summary>
    public class FirewallProblem : IProblem
    {
        public enum PortType
        {
            MainServer,
            MainServerHttps,
            DataServer,
            PrintServer
        }

        private readonly string _ruleKey;
        private readonly int _port;
        /// <summary>
        /// Used only to label the port in the Check message; it has no effect on the rule itself.
        /// </summary>
        private readonly PortType _type;

        public FirewallProblem(string ruleKey, int port, PortType type)
        {
            _ruleKey = ruleKey;
            _port = port;
            _type = type;
        }

        public CheckResult Check(Dictionary<string, object> param)
        {
            return Process(true);
        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            return Process(false);
        }

        private CheckResult Process(bool onlyCheck)
        {
            var result = new CheckResult();
            string port = _port.ToString();
            try
            {
                // When the rule already exists, both Check and Fix return an empty result, so
                // repeated Fix runs change nothing.
                if (FirewallHelper.HasRule(_ruleKey, port))
                    return result;
                if (onlyCheck)
                    result.ProcessMessage("В файрволе нет правила " + _ruleKey + " для порта " + port + " (" + _type + ")", CheckResult.MessageType.Error);
                else
                    FirewallHelper.AllowPort(_ruleKey, port);
            }
            catch (Exception ex)
            {
                result.ProcessMessage("Не удалось настроить файрвол для порта " + port + ": " + ex.Message, CheckResult.MessageType.Error);
            }
            return result;
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
