namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Итог операции обмена: результат (null, исключение или значение) и имя операции.
    /// </summary>
    public class WorkCompleteInfo
    {
        public WorkCompleteInfo(object result, string description)
        {
            Result = result;
            Description = description;
        }

        public object Result { get; private set; }

        public string Description { get; private set; }
    }
}
