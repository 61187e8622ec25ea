/*
 * Binding converter that takes a ListView with a GridView and returns its ActualWidth minus the
 * set Width of every column except the last, which is the room left for that column; it converts
 * one way only.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace DravaLix.PkgUserInterface
{
   public class WidthConverter : IValueConverter
   {
      public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
      {
         ListView lv = o as ListView;
         GridView v = lv.View as GridView;

         double oldWidth = 0;
         for (int i = 0; i < v.Columns.Count - 1; ++i)
         {
            oldWidth += v.Columns[i].Width;
         }

         return lv.ActualWidth - oldWidth;
      }

      public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
