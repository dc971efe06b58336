/*
 * Adds property-grid support for string properties that hold the name of an enum member. Both
 * classes take the enum type in their constructor, and the property value stays a string.
 * StringEnumConverter offers the member names as a fixed list and normalizes typed text.
 * EnumTypeEditor shows the same names in a drop-down list box.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Alnotor.Warehouse.Design
{
    /// <summary>
    /// Конвертер строкового свойства, значение которого - имя элемента перечисления: список имён и проверка
    /// введённого текста (без учёта регистра, результат - имя как в перечислении).
    /// </summary>
    public class StringEnumConverter : EnumConverter
    {
        public StringEnumConverter(Type enumType)
            : base(enumType)
        {
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive values make the grid offer only the listed names.
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(Enum.GetNames(EnumType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text == null)
                return base.ConvertFrom(context, culture, value);
            // The text is trimmed and parsed ignoring case, and the member's own spelling is
            // returned; for a member Red, " red " becomes "Red". An unknown name makes Enum.Parse
            // throw ArgumentException.
            return Enum.Parse(EnumType, text.Trim(), true).ToString();
        }
    }

    /// <summary>Редактор строкового свойства-имени элемента перечисления: выпадающий список имён.</summary>
    public class EnumTypeEditor : UITypeEditor
    {
        private readonly Type _enumType;

        public EnumTypeEditor(Type enumType)
        {
            _enumType = enumType;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            // Without the Windows Forms editor service, no list can be shown and the value is
            // returned unchanged.
            if (service == null)
                return value;
            var list = new ListBox { BorderStyle = BorderStyle.None };
            list.Items.AddRange(Enum.GetNames(_enumType).Cast<object>().ToArray());
            // Preselects the current name; a value that is not in the list leaves nothing
            // selected.
            list.SelectedItem = value;
            list.Click += (s, e) => service.CloseDropDown();
            // DropDownControl returns only after the drop-down closes, for example after a click
            // in the list.
            service.DropDownControl(list);
            // If nothing was picked, the original value is kept.
            return list.SelectedItem ?? value;
        }
    }
}
