/*
 * Hosts the input/output view defined in XAML and adds no behavior beyond loading it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for InputOutputControl.xaml
    /// </summary>
    public partial class InputOutputControl : UserControl
    {
        public InputOutputControl()
        {
            InitializeComponent();
        }
    }
}
