// Plays the connector framework for the table slicer connector: the list shows its display name, the property grid
// reads its properties through their type converters and editors and writes a value through the converter, and
// an action asks for its display text and result type.
//   mono ConnectorExample.exe
using System;
using System.ComponentModel;
using System.Linq;
using System.Drawing.Design;
using Alnotor.Connectivity.TableSlicerConnector;
using Alnotor.Warehouse;

namespace ConnectorExample
{
    public static class Program
    {
        public static void Main()
        {
            var connector = new TableSlicerConnector { Id = "slicer", TableName = "Prices", TableColumn = "Store", OnErrorBehaviour = "FullTable", TimeoutBehavaior = "Error" };
            var name = (DisplayTypeNameAttribute)Attribute.GetCustomAttribute(typeof(TableSlicerConnector), typeof(DisplayTypeNameAttribute));
            Console.WriteLine(name.DisplayName + " (" + name.HelpUrl + ")");

            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(connector))
            {
                if (!property.IsBrowsable)
                    continue;
                TypeConverter converter = property.Converter;
                var editor = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
                Console.WriteLine("{0} = {1} [{2}{3}{4}]", property.Name, property.GetValue(connector), converter.GetType().Name,
                    converter.GetStandardValuesSupported() ? ": " + string.Join(", ", converter.GetStandardValues().Cast<object>()) : "",
                    editor == null ? "" : ", " + editor.GetType().Name + " " + editor.GetEditStyle());
            }

            PropertyDescriptor onError = TypeDescriptor.GetProperties(connector)["OnErrorBehaviour"];
            onError.SetValue(connector, onError.Converter.ConvertFromString("none"));
            Console.WriteLine("OnErrorBehaviour = " + connector.OnErrorBehaviour);

            var action = new InvokeMethodAction { ConnectorId = connector.Id, MethodName = "Slice" };
            Console.WriteLine("action text '{0}', result type {1}", connector.GetDisplayTextForAction(action), connector.GetResultType(action) == null ? "none" : "some");
        }
    }
}
