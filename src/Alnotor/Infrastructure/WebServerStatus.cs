namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Состояние веб-сервера базы (сервера данных или печати), как его видно по HTTP.
    /// </summary>
    public class WebServerStatus
    {
        public enum StatusCode
        {
            Unknown,
            NOT_INSTALLED,
            STOPPED,
            STARTED
        }

        public StatusCode Code { get; set; }

        /// <summary>Сервер можно запускать: он установлен и не отвечает.</summary>
        public bool IsAllowStart
        {
            get { return Code == StatusCode.STOPPED; }
        }
    }
}
