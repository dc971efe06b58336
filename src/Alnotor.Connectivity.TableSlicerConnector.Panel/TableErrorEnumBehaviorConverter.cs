/*
 * Binds the shared StringEnumConverter to TableErrorEnumBehavior for the connector's
 * OnErrorBehaviour property.
 */
using Alnotor.Warehouse.Design;

namespace Alnotor.Connectivity.TableSlicerConnector
{
	class TableErrorEnumBehaviorConverter : StringEnumConverter
	{
		public TableErrorEnumBehaviorConverter()
			: base(typeof(TableErrorEnumBehavior))
		{
		}
	}
}
