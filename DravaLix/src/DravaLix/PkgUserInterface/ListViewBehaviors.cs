/*
 * Attached property that, when set true on a ListView with a GridView, resizes the last column to
 * fill the width the other columns leave, each time the ItemsSource is replaced. The change
 * callback adds or removes a value-changed handler on ItemsSource, and that handler calls
 * UpdateColumnsWidth, which is also public for direct calls. Only ItemsSource changes trigger the
 * resize; resizing the list itself does not.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace DravaLix.PkgUserInterface
{
   public static class ListViewBehaviors
   {
      public static readonly DependencyProperty IsAutoUpdatingColumnWidthsProperty =
         DependencyProperty.RegisterAttached("IsAutoUpdatingColumnWidths",
               typeof(Boolean),
               typeof(ListViewBehaviors),
               new UIPropertyMetadata(false, OnIsAutoUpdatingColumnWidthsChanged));

      public static Boolean GetIsAutoUpdatingColumnWidths(ListView listView)
      {
         return (Boolean)listView.GetValue(IsAutoUpdatingColumnWidthsProperty);
      }

      public static void SetIsAutoUpdatingColumnWidths(ListView listView, Boolean value)
      {
         listView.SetValue(IsAutoUpdatingColumnWidthsProperty, value);
      }

      private static void OnIsAutoUpdatingColumnWidthsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
      {
         ListView listView = o as ListView;
         if (listView != null && e.NewValue is Boolean)
         {
            // ItemsSource has no public change event, so the descriptor is used to watch it on
            // this one ListView; setting false detaches the same handler.
            DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListView));
            if ((Boolean)e.NewValue)
               dependencyPropertyDescriptor.AddValueChanged(listView, OnListViewItemsSourceValueChanged);
            else
               dependencyPropertyDescriptor.RemoveValueChanged(listView, OnListViewItemsSourceValueChanged);
         }
      }

      /// <summary>
      /// Needs View to be a GridView with at least one column. Example: ActualWidth 500 and other
      /// columns of 100 and 150 give 500 - 32 - 250 = 218 for the last column; a negative result is
      /// clamped to 0.
      /// </summary>
      public static void UpdateColumnsWidth(ListView listView)
      {
         int lastColumn = ((GridView)listView.View).Columns.Count - 1;

         if (listView.ActualWidth == Double.NaN)
            listView.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

         double newWidth = listView.ActualWidth - 32; // 32 -> because of vertical scrollbar width
         for (int i = 0; i < ((GridView)listView.View).Columns.Count; ++i)
            if (i != lastColumn)
               newWidth -= ((GridView)listView.View).Columns[i].ActualWidth;

         ((GridView)listView.View).Columns[lastColumn].Width = (newWidth >= 0) ? newWidth : 0;
      }

      private static void OnListViewItemsSourceValueChanged(object sender, EventArgs e)
      {
         ListView listView = sender as ListView;
         if (listView != null)
            UpdateColumnsWidth(listView);
      }
   }
}
