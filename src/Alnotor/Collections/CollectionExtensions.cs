using System;
using System.Collections.Generic;

namespace Alnotor.Collections
{
    /// <summary>
    /// Замена элементов коллекций модели по ключу.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Ставит item на место первого элемента, для которого match истинно; если такого нет - добавляет item в конец.
        /// </summary>
        public static void AddOrReplace<T>(this IList<T> list, T item, Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (match(list[i]))
                {
                    list[i] = item;
                    return;
                }
            }
            list.Add(item);
        }
    }
}
