using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Collections;

namespace Alnotor.Pipeline
{
    /// <summary>
    /// Выгрузка порциями: между началом и концом выгрузки собирает добавленные и удалённые (по ключу) элементы,
    /// в конце применяет их к коллекции - заменяет её целиком (Overwrite) или сливает по ключу.
    /// </summary>
    public class UploadSession<T>
    {
        private readonly Func<T, string> keyOf;
        private readonly List<T> items = new List<T>();
        private readonly List<string> removedKeys = new List<string>();

        public UploadSession(Func<T, string> keyOf, bool overwrite)
        {
            this.keyOf = keyOf;
            Overwrite = overwrite;
        }

        /// <summary>Заменить коллекцию собранными элементами целиком.</summary>
        public bool Overwrite { get; set; }

        /// <summary>Добавляет элемент (ранее собранный элемент с тем же ключом заменяется).</summary>
        public void Add(T item)
        {
            string key = keyOf(item);
            items.AddOrReplace(item, i => keyOf(i) == key);
            removedKeys.Remove(key);
        }

        /// <summary>Удаляет элемент с ключом key (и собранный, и имеющийся в коллекции).</summary>
        public void Remove(string key)
        {
            items.RemoveAll(i => keyOf(i) == key);
            if (!removedKeys.Contains(key))
                removedKeys.Add(key);
        }

        /// <summary>
        /// Применяет собранное к target: при Overwrite target заменяется собранными элементами, иначе удалённые
        /// ключи убираются, а собранные элементы заменяют элементы с тем же ключом или добавляются.
        /// </summary>
        public void ApplyTo(List<T> target)
        {
            if (Overwrite)
                target.Clear();
            else
                target.RemoveAll(t => removedKeys.Contains(keyOf(t)));
            foreach (T item in items)
            {
                string key = keyOf(item);
                target.AddOrReplace(item, t => keyOf(t) == key);
            }
        }
    }
}
