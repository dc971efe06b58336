using System;

namespace Alnotor.Common.API
{
    /// <summary>
    /// Свойство модели, которое API не отдаёт (OUTPUT_DISABLED), отдаёт только для чтения (OUTPUT_READONLY) или не принимает (INPUT_DISABLED).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ApiNonSerializableAttribute : Attribute
    {
        public enum ApiNonSerializableType
        {
            OUTPUT_DISABLED,
            OUTPUT_READONLY,
            INPUT_DISABLED
        }

        public ApiNonSerializableAttribute(ApiNonSerializableType nonSerializableType)
        {
            NonSerializableType = nonSerializableType;
        }

        public ApiNonSerializableType NonSerializableType { get; private set; }
    }
}
