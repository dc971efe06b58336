/*
 * Holds extra named string values in a list beside a settings object's own properties, so they are
 * saved together with it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Common
{
    /// <summary>
    /// Настройки с дополнительными именованными значениями (сохраняются вместе с остальными свойствами).
    /// </summary>
    public class SettingsValueBase
    {
        public SettingsValueBase()
        {
            Values = new List<SettingsValue>();
        }

        public List<SettingsValue> Values { get; set; }

        /// <summary>Значение по ключу или null.</summary>
        public object GetValue(string key)
        {
            SettingsValue item = Values.FirstOrDefault(v => v.Key == key);
            return item == null ? null : item.Value;
        }

        public void SetValue(string key, string value)
        {
            // Removing before adding leaves one entry per key, even if the list already held
            // duplicates. The new entry always goes to the end, so rewriting a key moves it last.
            Values.RemoveAll(v => v.Key == key);
            Values.Add(new SettingsValue { Key = key, Value = value });
        }
    }

    public class SettingsValue
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
