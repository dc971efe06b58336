// Stand-in for the WPF Toolkit's Microsoft.Windows.Controls.DataGrid: the framework's DataGrid under the toolkit's name.
namespace Microsoft.Windows.Controls
{
    public class DataGrid : System.Windows.Controls.DataGrid
    {
    }
}
