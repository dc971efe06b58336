using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alnotor.Windows.Controls
{
    /// <summary>Кнопка со своим контекстным меню, которое можно раскрыть под ней из кода.</summary>
    public class PopupToolboxButton : Button
    {
        public void OpenContextMenu()
        {
            if (ContextMenu == null)
                return;
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = PlacementMode.Bottom;
            ContextMenu.IsOpen = true;
        }
    }
}
