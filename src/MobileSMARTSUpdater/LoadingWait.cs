/*
 * Builds, in code, a vertically centred panel with a 40-unit margin, stacking a centred search
 * caption above an indeterminate progress bar placed 8 units below it.
 */
using System.Windows.Controls;

namespace WPFControlsEx
{
    /// <summary>Индикатор ожидания: текст и бегущая полоса, пока список обновлений загружается.</summary>
    public class LoadingWait : StackPanel
    {
        public LoadingWait()
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Margin = new System.Windows.Thickness(40);
            Children.Add(new TextBlock { Text = "Поиск обновлений...", HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new System.Windows.Thickness(0, 8, 0, 0) });
        }
    }
}
