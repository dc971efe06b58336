/*
 * Checks by reflection whether a named property of a model type carries an ApiNonSerializable
 * attribute of a given kind.
 */
using System;
using System.Reflection;
using Alnotor.Common.API;

namespace Alnotor.MobileSMARTS.API.V1.Serializer
{
    /// <summary>
    /// Запреты [ApiNonSerializable] на свойства моделей продукта при выдаче и приёме через API.
    /// </summary>
    public static class ApiNonSerializable
    {
        public static bool Is(Type type, string propertyName, ApiNonSerializableAttribute.ApiNonSerializableType kind)
        {
            // The lookup ignores case and considers only public instance properties. An unknown
            // name means no restriction, and inherited attributes also count.
            PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                return false;
            foreach (ApiNonSerializableAttribute attribute in property.GetCustomAttributes(typeof(ApiNonSerializableAttribute), true))
                if (attribute.NonSerializableType == kind)
                    return true;
            return false;
        }
    }
}
