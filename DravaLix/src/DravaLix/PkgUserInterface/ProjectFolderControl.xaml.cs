/*
 * Lists the .prj files directly inside Folder as ProjectButton tiles and re-raises any tile's
 * click as ProjectSelected with that file's path. Setting Folder to a new value updates the
 * caption and rebuilds the tiles. Unloading detaches the tile handlers and empties the panel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
   public partial class ProjectFolderControl : UserControl
   {
      #region Constructor
      public ProjectFolderControl()
      {
         InitializeComponent();
         Unloaded += ProjectFolderControl_Unloaded;
      }

      private void ProjectFolderControl_Unloaded(object sender, RoutedEventArgs e)
      {
         foreach (ProjectButton button in ContentPanel.Children)
         {
            button.Clicked -= Control_Clicked;
         }
         ContentPanel.Children.Clear();
      }
      #endregion

      #region Event Handlers
      /// <summary>
      /// Handlers are detached before Clear, so discarded tiles keep no delegate pointing back at
      /// this control. A folder that does not exist makes EnumerateFiles throw.
      /// </summary>
      private void RefreshProjects()
      {
         // unsubscribe button clicks
         foreach (ProjectButton button in ContentPanel.Children)
         {
            button.Clicked -= Control_Clicked;
         }
         ContentPanel.Children.Clear();

         // build the buttons
         foreach (string filename in Directory.EnumerateFiles(m_Folder, "*.prj", System.IO.SearchOption.TopDirectoryOnly))
         {
            ProjectButton button = new ProjectButton();
            button.Filename = filename;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A NaN Width means automatic size, which lets Stretch fill the panel's width.
            button.Width = Double.NaN;
            button.Clicked += Control_Clicked;
            ContentPanel.Children.Add(button);
         }
      }

      private void Control_Clicked(string filename)
      {
         if (ProjectSelected != null)
            ProjectSelected(filename);
      }

      #endregion

      #region Public Properties
      public string Folder
      {
         get
         {
            return m_Folder;
         }
         set
         {
            if (value != m_Folder)
            {
               m_Folder = value;
               // Every occurrence of DataDirectory is removed and the first character dropped, so
               // the folder "<data>\Projects\Cell" gets the caption "Projects\Cell".
               Caption.Text = m_Folder.Replace(DataTypes.Blackboard.Instance.DataDirectory, "").Substring(1);
               RefreshProjects();
            }
         }
      }

      public event FileEventHandler ProjectSelected;

      #endregion

      String m_Folder = ".";
   }
}
