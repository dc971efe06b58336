using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Коннектор - подключаемый модуль, настройки которого редактируются в списке коннекторов (PropertyGrid),
    /// а методы вызываются действиями InvokeMethodAction.
    /// </summary>
    public interface IConnector
    {
        bool Enabled { get; set; }

        string Id { get; set; }

        /// <summary>Тайм-аут в миллисекундах, 0 - без тайм-аута.</summary>
        int Timeout { get; set; }

        /// <summary>Имя значения TimeoutBehavaior.</summary>
        string TimeoutBehavaior { get; set; }

        string GetDisplayTextForAction(InvokeMethodAction action);

        Type GetResultType(InvokeMethodAction action);
    }

    /// <summary>Действие, вызывающее метод коннектора.</summary>
    public class InvokeMethodAction
    {
        public string ConnectorId { get; set; }

        public string MethodName { get; set; }
    }

    /// <summary>Что делать, если коннектор не ответил за тайм-аут.</summary>
    public enum TimeoutBehavaior
    {
        Error,
        Ignore
    }

    /// <summary>Имя типа коннектора в списке и адрес его справки.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayTypeNameAttribute : Attribute
    {
        public DisplayTypeNameAttribute(string displayName, string helpUrl)
        {
            DisplayName = displayName;
            HelpUrl = helpUrl;
        }

        public string DisplayName { get; private set; }

        public string HelpUrl { get; private set; }
    }
}
