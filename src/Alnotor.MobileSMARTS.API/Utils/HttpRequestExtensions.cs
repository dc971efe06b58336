using System.Web;

namespace Alnotor.MobileSMARTS.API.Utils
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Адрес клиента запроса; пустая строка, если хост его не знает.
        /// </summary>
        public static string UserHostAddressSafe(this HttpRequest request)
        {
            try
            {
                return request.UserHostAddress ?? "";
            }
            catch (HttpException)
            {
                return "";
            }
        }
    }
}
