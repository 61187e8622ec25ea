using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Thin vertical line between two columns of a page (e.g. the two halves of the I/O lists).
    /// </summary>
    public class VerticalSeparatorControl : UserControl
    {
        public VerticalSeparatorControl()
        {
            Border line = new Border();
            line.Width = 1;
            line.Margin = new Thickness(4, 2, 4, 2);
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.SetResourceReference(Border.BackgroundProperty, "GrayBrush6");
            Content = line;
        }
    }

    /// <summary>
    /// Thin horizontal line between two rows of a page.
    /// </summary>
    public class HorizontalSeparatorControl : UserControl
    {
        public HorizontalSeparatorControl()
        {
            Border line = new Border();
            line.Height = 1;
            line.Margin = new Thickness(2, 4, 2, 4);
            line.VerticalAlignment = VerticalAlignment.Center;
            line.SetResourceReference(Border.BackgroundProperty, "GrayBrush6");
            Content = line;
        }
    }
}
