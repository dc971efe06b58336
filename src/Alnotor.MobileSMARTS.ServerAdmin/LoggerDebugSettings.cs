/*
 * Holds the settings of the server's debug request log: a level, four flags for which parts of
 * requests and responses are written, and include and exclude lists of filters. Each filter holds
 * a regular expression matched against either the client address or the method name.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>По чему фильтр отбирает запросы сервера для журнала.</summary>
    public enum LoggerFilterType
    {
        RequestIP,
        RequestMethodsName
    }

    /// <summary>Фильтр журнала запросов: регулярное выражение для адреса клиента или имени метода.</summary>
    public class LoggerFilterSettings
    {
        public LoggerFilterType FilterType { get; set; }

        public string RegEx { get; set; }

        /// <summary>
        /// A null or empty expression counts as invalid; otherwise the expression is compiled once,
        /// and an ArgumentException, for example from an unbalanced "(", also gives false.
        /// </summary>
        public bool IsValidRegex()
        {
            if (string.IsNullOrEmpty(RegEx))
                return false;
            try
            {
                new Regex(RegEx);
                return true;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>Отладочный журнал запросов сервера: что записывать и какие запросы включать или исключать.</summary>
    public class LoggerDebugSettings
    {
        public enum DebugType
        {
            Off,
            Debug,
            Full
        }

        /// <summary>
        /// Both lists exist from construction, so code can add filters at once, as ExcludeExchange
        /// does on a fresh object.
        /// </summary>
        public LoggerDebugSettings()
        {
            FilterInclude = new List<LoggerFilterSettings>();
            FilterExclude = new List<LoggerFilterSettings>();
        }

        public DebugType LoggerDebugType { get; set; }

        public bool LogRequestHeader { get; set; }

        public bool LogRequestBody { get; set; }

        public bool LogResponseHeader { get; set; }

        public bool LogResponseBody { get; set; }

        public List<LoggerFilterSettings> FilterInclude { get; set; }

        public List<LoggerFilterSettings> FilterExclude { get; set; }
    }
}
