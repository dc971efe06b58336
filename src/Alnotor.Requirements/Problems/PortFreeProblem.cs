using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// The port must be free for listening: a TcpListener on all addresses must be able to bind it.
    /// Nothing can be fixed automatically, so Fix checks again.
    /// </summary>
    public class PortFreeProblem : IProblem
    {
        private readonly int _port;

        public PortFreeProblem(int port)
        {
            _port = port;
        }

        public CheckResult Check(Dictionary<string, object> param)
        {
            var result = new CheckResult();
            if (_port <= 0 || _port > IPEndPoint.MaxPort)
            {
                result.ProcessMessage("Неверный номер порта: " + _port, CheckResult.MessageType.Error);
                return result;
            }
            var listener = new TcpListener(IPAddress.Any, _port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                result.ProcessMessage("Порт " + _port + " занят: " + ex.Message, CheckResult.MessageType.Error);
            }
            finally
            {
                listener.Stop();
            }
            return result;
        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            return Check(param);
        }

        public bool NeedFix()
        {
            return false;
        }
    }
}
