using System;
using System.Collections.Generic;

namespace Alnotor.Opticon.PassthroughDriver
{
    /// <summary>
    /// Records the configuration the host sends to the driver while the emulator serves it: every property written
    /// and every procedure or function called (with its arguments). A function fails when the product's terminal
    /// has gone away since emulation began.
    /// </summary>
    public class ConfigThief
    {
        private readonly Dictionary<string, object> _configuration = new Dictionary<string, object>();
        private readonly List<string> _calls = new List<string>();

        public IDictionary<string, object> Configuration
        {
            get { return _configuration; }
        }

        public IList<string> Calls
        {
            get { return _calls; }
        }

        public bool PropertyRetrieved(string propName, ref object value)
        {
            return true;
        }

        public bool PropertyWritten(string propName, ref object value)
        {
            _configuration[propName] = value;
            return true;
        }

        public void ProcedureCalled(string methodName, ref Array parameters)
        {
            Record(methodName, parameters);
        }

        public bool FunctionCalled(string methodName, ref Array parameters, ref object ret, ref string message)
        {
            Record(methodName, parameters);
            if (DevicesManager.ProductTerminalConnected())
                return true;
            message = "Терминал Mobile SMARTS отключён";
            return false;
        }

        private void Record(string methodName, Array parameters)
        {
            var values = new List<string>();
            if (parameters != null)
                foreach (object value in parameters)
                    values.Add(Convert.ToString(value));
            _calls.Add(methodName + "(" + string.Join(",", values) + ")");
            Log.Write("host called " + _calls[_calls.Count - 1]);
        }
    }
}
