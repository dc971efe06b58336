namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Ход обмена: накопленный процент, сообщение и признак ошибки.
    /// </summary>
    public class ProgressInfo
    {
        public ProgressInfo(int progress, string message, bool isError)
        {
            Progress = progress;
            Message = message;
            IsError = isError;
        }

        public int Progress { get; private set; }

        public string Message { get; private set; }

        public bool IsError { get; private set; }
    }
}
