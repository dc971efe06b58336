/*
 * Binds the shared EnumTypeEditor to TableErrorEnumBehavior so OnErrorBehaviour gets its
 * design-time editor.
 */
using Alnotor.Warehouse.Design;

namespace Alnotor.Connectivity.TableSlicerConnector
{
	class TableErrorEnumBehaviorEditor : EnumTypeEditor
	{
		public TableErrorEnumBehaviorEditor()
			: base(typeof(TableErrorEnumBehavior))
		{
		}
	}
}
