/*
 * Describes a table-slicing connector's settings for a design-time property grid. Two choices are
 * backed by private enum fields but exposed as strings. Setters parse names into the enums and
 * getters format them back, so editors and converters work with text while the object keeps enum
 * values. The IConnector methods give no display text and no result type.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.InteropServices;

using Alnotor.Warehouse;
using Alnotor.Warehouse.Design;

namespace Alnotor.Connectivity.TableSlicerConnector
{
	[ComVisible(false)]
	[DisplayTypeName("Плагин разделения дополнительных таблиц", "https://www.docs-portal.example/support/52345/")]
	public class TableSlicerConnector : IConnector
	{
		/// <summary>
		/// Holds FullTable, the enum's zero value, until OnErrorBehaviour is set.
		/// </summary>
		TableErrorEnumBehavior _onErrorBehaviour;
		TimeoutBehavaior timeoutBehavaior;

		[Description("Наименование таблицы")]
		public string TableName { get; set; }

		[Description("Наименование столбца, по которому происходит разделение")]
		public string TableColumn { get; set; }

		[Description("Выражение, согласно которому определяется таблица для отдачи на устройство")]
		public string SliceExpression { get; set; }

		[Description("Поведение в случае каких-то ошибок соотнесения таблиц")]
		[Editor("Alnotor.Connectivity.TableSlicerConnector.TableErrorEnumBehaviorEditor, Alnotor.Connectivity.TableSlicerConnector.Panel", typeof(UITypeEditor))]
		[TypeConverter("Alnotor.Connectivity.TableSlicerConnector.TableErrorEnumBehaviorConverter, Alnotor.Connectivity.TableSlicerConnector.Panel")]
		public string OnErrorBehaviour
		{
			get { return _onErrorBehaviour.ToString(); }
			// Parsing ignores case, so "none" yields None; an unknown name or null throws.
			set { _onErrorBehaviour = (TableErrorEnumBehavior)Enum.Parse(typeof(TableErrorEnumBehavior), value, true); }
		}

		[Browsable(false)]
		public bool Enabled { get; set; }

		[Description("Идентификатор.")]
		public string Id { get; set; }

		[Description("Тайм-аут в миллисекундах, 0 - тайм-аут не используется")]
		public int Timeout { get; set; }

		[Editor("Alnotor.Warehouse.Design.TimeoutBehavaiorTypeEditor, Alnotor.MobileSMARTS.Design", typeof(UITypeEditor))]
		[TypeConverter("Alnotor.Warehouse.Design.TimeoutBehavaiorTypeConverter, Alnotor.MobileSMARTS.Design")]
		[Category("Обработка тайм-аута")]
		public string TimeoutBehavaior
		{
			get { return timeoutBehavaior.ToString(); }
			// Uses the same case-insensitive parse as OnErrorBehaviour, and invalid names throw
			// here too.
			set { timeoutBehavaior = (TimeoutBehavaior)Enum.Parse(typeof(TimeoutBehavaior), value, true); }
		}

		public string GetDisplayTextForAction(InvokeMethodAction action)
		{
			return "";
		}

		public Type GetResultType(InvokeMethodAction action)
		{
			return null;
		}
	}

	public enum TableErrorEnumBehavior
	{
		FullTable,
		None
	}
}
