/*
 * Ribbon window that cannot be minimised. It clears the minimize-box bit from the Win32 window
 * style once the handle exists, and hides and disables the ribbon's own minimize button through a
 * custom WindowCommands.
 */
using System;
using System.Runtime.InteropServices;
using Fluent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
    public class NoMinimizeRibbonWindow : RibbonWindow
    {
        private static readonly int GWL_STYLE = -16;
        private static readonly int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("User32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("User32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong);

        public NoMinimizeRibbonWindow()
        {
            // Replaces the default title-bar commands so the minimize button can be removed when
            // its template is applied.
            WindowCommands = new NoMinimizeWindowCommands();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only once the source is initialized, so the style is
            // changed here after the base call.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            var style = GetWindowLongPtr(handle, GWL_STYLE);
            // Masks out only the minimize-box bit and keeps every other style bit as it was.
            SetWindowLongPtr(handle, GWL_STYLE, style & (~WS_MINIMIZEBOX));
        }

        public class NoMinimizeWindowCommands : WindowCommands
        {
            public NoMinimizeWindowCommands()
                : base()
            {
            }

            public override void OnApplyTemplate()
            {
                base.OnApplyTemplate();
                // PART_Min exists only after the template is applied; collapsing it rather than
                // hiding it also removes its space from the title bar.
                var button = GetTemplateChild("PART_Min") as System.Windows.Controls.Button;
                button.IsEnabled = false;
                button.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
