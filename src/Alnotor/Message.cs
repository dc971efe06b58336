namespace Alnotor
{
    /// <summary>
    /// Сообщение канала обмена (например, "#clinternal"): идентификатор и текст.
    /// </summary>
    public class Message
    {
        public string Id { get; set; }

        public string Text { get; set; }

        public bool Delivered { get; set; }

        public bool Read { get; set; }
    }
}
