/*
 * Declares a handler type for button events raised by a user control.
 */
using DravaLix;
using DravaLix.PkgUserInterface;

namespace DravaLix.PkgUserInterface.Configuration
{
    public delegate void ButtonEvent(System.Windows.Controls.UserControl sender);
}
