using System.Windows;
using System.Windows.Controls;

namespace DravaLix
{
    /// <summary>
    /// Help on the 3D scene (how the mouse selects, pans, rotates and zooms), opened modally by
    /// DravaLixControl when the scene's help button is clicked.
    /// </summary>
    public class HelpWindow : Window
    {
        public HelpWindow()
        {
            Title = App.LoadString("HelpWindowTitle", App.SWNameShort);
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(12);

            TextBlock text = new TextBlock();
            text.TextWrapping = TextWrapping.Wrap;
            text.Text = App.LoadString("HelpWindowText");
            panel.Children.Add(text);

            Button close = new Button();
            close.Content = App.LoadString("HelpWindowClose");
            close.IsCancel = true;
            close.IsDefault = true;
            close.MinWidth = 80;
            close.Margin = new Thickness(0, 12, 0, 0);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += (sender, e) => Close();
            panel.Children.Add(close);

            Content = panel;
        }
    }
}
