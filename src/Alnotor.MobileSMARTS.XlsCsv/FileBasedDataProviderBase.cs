/*
 * Gives file-based IDataProvider implementations shared bookkeeping. InitExchange stores the file
 * name, direction and starting row, and marks the provider ready only when a non-empty name was
 * passed. CloseExchange clears that flag, and ResetExchange closes and then re-initialises with
 * the same file and direction from row zero. Disposing only closes the exchange; reading and
 * writing are left to derived classes.
 */
namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Основа поставщиков данных, работающих с одним файлом: имя файла, направление обмена и признак готовности.
    /// </summary>
    public abstract class FileBasedDataProviderBase : IDataProvider
    {
        public bool IsInited { get; protected set; }

        public string Id { get; protected set; }

        public string Filename { get; private set; }

        public ExchangeDirection Direction { get; private set; }

        public int LastDataPosition { get; protected set; }

        public virtual bool InitExchange(string initializationString, ExchangeDirection direction, int firstRow = 0)
        {
            Filename = initializationString;
            Direction = direction;
            LastDataPosition = firstRow;
            IsInited = !string.IsNullOrEmpty(initializationString);
            return IsInited;
        }

        public virtual void CloseExchange()
        {
            IsInited = false;
        }

        public abstract object RetrieveData(params object[] parameters);

        public abstract bool SendData(object data, params object[] parameters);

        public virtual bool ResetExchange()
        {
            CloseExchange();
            return InitExchange(Filename, Direction, 0);
        }

        public void Dispose()
        {
            CloseExchange();
        }
    }
}
