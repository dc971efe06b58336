using System;
using System.Globalization;

namespace Alnotor.DataCollection
{
    /// <summary>
    /// Значения модели в текст файлов обмена: числа и даты в текущей культуре, null - пустая строка.
    /// </summary>
    public static class Convertion
    {
        public static string ToString(object value)
        {
            if (value == null)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString(CultureInfo.CurrentCulture);
            var formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
        }
    }
}
