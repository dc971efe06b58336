using System;

namespace Alnotor.Infrastructure
{
    /// <summary>Настройки базы записаны, но кэш настроек на сервере не обновлён.</summary>
    public class SaveSettingsProxyCacheException : Exception
    {
        public SaveSettingsProxyCacheException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
