using System.Collections.Generic;

namespace Alnotor
{
    /// <summary>
    /// Локализованные строки. Ключ-текст возвращает сам текст; ключ вида "Модуль\место" ищется в таблице строк,
    /// а отсутствующий в ней ключ не имеет текста (null).
    /// </summary>
    public static class LR
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "Synchronizer\\Alnotor.MobileSMARTS.Synchronizer\\MainForm.cs:820", "Не удалось запустить программу установки на терминал: " }
        };

        public static string Get(string key)
        {
            if (key == null || key.IndexOf('\\') < 0)
                return key;
            string text;
            return strings.TryGetValue(key, out text) ? text : null;
        }
    }
}
