/*
 * Progress dialog whose Minimum, Maximum and Value pass through to its progress bar and keep a
 * whole-number percentage label in step, while Description sets the description label's text. Once
 * loaded, it strips the system menu from its native window, so the title bar shows no close
 * button.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DravaLix.PkgUserInterface
{
   public partial class ProgressWindow : Window
   {
      #region Constructor
      public ProgressWindow()
      {
         InitializeComponent();
         Loaded += OnLoaded;
      }
      #endregion

      #region Event Handlers
      void OnLoaded(object sender, RoutedEventArgs e)
      {
         // The native handle exists only after the window source is created, which is why this
         // runs on Loaded rather than in the constructor.
         IntPtr hwnd = new WindowInteropHelper(this).Handle;
         // Clearing the WS_SYSMENU bit removes the system menu and, with it, the caption's close
         // button.
         SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
      }
      #endregion

      #region Public Properties

      // Wraps the MyProgressBar's properties

      public double Minimum
      {
         get 
         { 
            return MyProgressBar.Minimum; 
         }
         set 
         { 
            MyProgressBar.Minimum = value;
            UpdatePercent(); 
         }
      }

      public double Maximum
      {
         get 
         { 
            return MyProgressBar.Maximum; 
         }
         set 
         { 
            MyProgressBar.Maximum = value;
            UpdatePercent(); 
         }
      }

      public double Value
      {
         get 
         { 
            return MyProgressBar.Value; 
         }
         set 
         { 
            MyProgressBar.Value = value;
            UpdatePercent(); 
         }
      }

      /// <summary>
      /// Each setter calls this, so the label follows whichever of the three values changed. A zero
      /// range blanks the label instead of dividing by zero. Example: Minimum 0, Maximum 200 and
      /// Value 51 give 25.5, which the int cast truncates to "25 %".
      /// </summary>
      private void UpdatePercent()
      {
         double range = MyProgressBar.Maximum - MyProgressBar.Minimum;
         if (range == 0)
         {
            MyPercentageLabel.Text = "";
            return;
         }

         double progress = MyProgressBar.Value - MyProgressBar.Minimum;
         double percent = (int)(100.0d * progress/range);
         MyPercentageLabel.Text = string.Format("{0:F0} %", percent);
      }


      public string Description
      {
         get 
         { 
            return MyDescriptionLabel.Text; 
         }
         set
         {
            MyDescriptionLabel.Text = value;
         }
      }

      #endregion

      #region DLL Imports

      [DllImport("user32.dll", SetLastError = true)]
      static extern int GetWindowLong(IntPtr hWnd, int nIndex);

      [DllImport("user32.dll")]
      private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

      #endregion

      #region Private member variables

      /// <summary>
      /// Win32 index of the window style for Get/SetWindowLong, and the system-menu style bit.
      /// </summary>
      private const int GWL_STYLE = -16;
      private const int WS_SYSMENU = 0x80000;

      #endregion
   }
}
