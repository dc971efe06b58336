/*
 * Carries an extension object as an OData entity: an Id string plus a dictionary of its simple
 * property values. The constructor takes the values from an object by reflection. GetUpdatedObject
 * writes them back into a fresh entity, converting each value through an invariant-culture string
 * when its type does not match the target property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    /// <summary>
    /// OData-сущность для объектов расширений: ключ Id и свойства объекта как открытые (динамические) свойства.
    /// </summary>
    public class ObjectWrapper
    {
        public ObjectWrapper()
        {
            // Properties is never null after any constructor, so callers can add to it straight
            // away.
            Properties = new Dictionary<string, object>();
        }

        public ObjectWrapper(object obj)
            : this(obj, "Id")
        {
        }

        public ObjectWrapper(object obj, string idFieldName)
            : this()
        {
            if (obj == null)
                return;
            // Public readable properties without index parameters are read.
            foreach (PropertyInfo property in obj.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                object value = property.GetValue(obj, null);
                // The id property is matched without regard to case, and its value becomes an
                // invariant string. Example: an int 5 gives "5"; a null value gives an empty
                // string.
                if (string.Equals(property.Name, idFieldName, StringComparison.OrdinalIgnoreCase))
                    Id = Convert.ToString(value, CultureInfo.InvariantCulture);
                else if (value == null || value is string || value.GetType().IsPrimitive || value is decimal || value is DateTime || value is Guid || value.GetType().IsEnum)
                    Properties[property.Name] = value;
            }
        }

        public string Id { get; set; }

        /// <summary>Остальные свойства объекта.</summary>
        public IDictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Переносит Id и свойства в пустую сущность расширения и возвращает её.
        /// </summary>
        public object GetUpdatedObject(object blankEntity, string idFieldName)
        {
            if (blankEntity == null)
                return null;
            // The copy makes names match without regard to case. Keys in Properties that differ
            // only by case make this constructor throw ArgumentException.
            var values = new Dictionary<string, object>(Properties, StringComparer.OrdinalIgnoreCase);
            // A non-null Id overrides any property value stored under the id field name.
            if (Id != null)
                values[idFieldName] = Id;
            foreach (PropertyInfo property in blankEntity.GetType().GetProperties().Where(p => p.CanWrite))
            {
                object value;
                if (!values.TryGetValue(property.Name, out value))
                    continue;
                // Nullable<T> is unwrapped so the converter targets T. A null value is assigned as
                // it is.
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // A mismatched value is converted through its invariant string. Example: a double
                // 1.5 bound for a decimal property becomes "1.5", then 1.5m. Values with no
                // matching writable property are ignored.
                if (value != null && !type.IsInstanceOfType(value))
                    value = TypeDescriptor.GetConverter(type).ConvertFrom(null, CultureInfo.InvariantCulture, Convert.ToString(value, CultureInfo.InvariantCulture));
                property.SetValue(blankEntity, value, null);
            }
            return blankEntity;
        }
    }
}
