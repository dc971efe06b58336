using System.Net;
using Alnotor.Infrastructure;

namespace Alnotor.Requirements.Web
{
    /// <summary>
    /// Отвечает ли веб-сервер по адресу: любой ответ HTTP (с любым кодом) - работает, нет ответа - остановлен,
    /// нет адреса - не установлен.
    /// </summary>
    public static class WebServerProbe
    {
        private const int RequestTimeout = 5000;

        public static WebServerStatus.StatusCode Probe(string address)
        {
            if (string.IsNullOrEmpty(address))
                return WebServerStatus.StatusCode.NOT_INSTALLED;
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = RequestTimeout;
            try
            {
                request.GetResponse().Close();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    return WebServerStatus.StatusCode.STOPPED;
                ex.Response.Close();
            }
            return WebServerStatus.StatusCode.STARTED;
        }
    }
}
