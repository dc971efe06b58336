/*
 * Checks and repairs the http.sys certificate binding of one HTTPS port through CertMainModule and
 * reports the outcome in a CheckResult. Check only reports a missing binding or a failed lookup.
 * Fix returns an empty result when a binding already exists; otherwise it creates one or explains
 * how, then hands any error to DisableHttps.
 */
using Alnotor.Infrastructure.CertManager;
using System;
using System.Collections.Generic;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// An HTTPS port needs an SSL certificate bound to it in http.sys. Fix creates a self-signed
    /// certificate and binds it only when the parameters carry createCert=1; when there is still no
    /// binding after Fix, HTTPS is switched off through the callback so the server can start over HTTP.
    /// </summary>
    public class CertificateProblem : IProblem
    {
        private readonly string _appId;
        private readonly int _port;
        private readonly Action _disableHttps;

        /// <summary>
        /// appId must parse as a Guid once Fix creates a certificate. A bad value throws inside the
        /// try and becomes an error, which in turn switches HTTPS off. disableHttps may be null,
        /// and then nothing is switched off.
        /// </summary>
        public CertificateProblem(string appId, int port, Action disableHttps)
        {
            _appId = appId;
            _port = port;
            _disableHttps = disableHttps;
        }

        public CheckResult Check(Dictionary<string, object> param)
        {
            var result = new CheckResult();
            try
            {
                if (!CertMainModule.HasBinding(_port))
                    result.ProcessMessage("К порту " + _port + " не привязан SSL-сертификат", CheckResult.MessageType.Error);
            }
            catch (Exception ex)
            {
                result.ProcessMessage("Не удалось проверить SSL-сертификат порта " + _port + ": " + ex.Message, CheckResult.MessageType.Error);
            }
            return result;
        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            var result = new CheckResult();
            try
            {
                if (CertMainModule.HasBinding(_port))
                    return result;
                if (IsSet(param, "createCert"))
                    CertMainModule.CreateAndBind(new Guid(_appId), _port);
                else
                    result.ProcessMessage("К порту " + _port + " не привязан SSL-сертификат; создайте его: Alnotor.Requirements.exe /c port=" + _port + " app=" + _appId, CheckResult.MessageType.Error);
            }
            catch (Exception ex)
            {
                result.ProcessMessage("Не удалось создать SSL-сертификат для порта " + _port + ": " + ex.Message, CheckResult.MessageType.Error);
            }
            // Any error turns HTTPS off, whether it is the missing-certificate notice or a caught
            // exception. A successful CreateAndBind leaves the result empty, so HTTPS stays on.
            if (System.Linq.Enumerable.Any(result.Errors))
                DisableHttps(result);
            return result;
        }

        private void DisableHttps(CheckResult result)
        {
            if (_disableHttps == null)
                return;
            try
            {
                _disableHttps();
                // Critical counts among Errors, so the result still reads as failed after HTTPS is
                // off.
                result.ProcessMessage("HTTPS на порту " + _port + " отключен", CheckResult.MessageType.Critical);
            }
            catch (Exception ex)
            {
                result.ProcessMessage("Не удалось отключить HTTPS: " + ex.Message, CheckResult.MessageType.Error);
            }
        }

        private static bool IsSet(Dictionary<string, object> param, string key)
        {
            object value;
            // Only "1", or "true" in any letter case, turns the flag on. A null dictionary, a
            // missing key or a null value all read as off.
            return param != null && param.TryGetValue(key, out value) && value != null
                && (value.ToString() == "1" || string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
