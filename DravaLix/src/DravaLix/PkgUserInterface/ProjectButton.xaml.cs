/*
 * Tile for one project file. Setting Filename stores the full path, shows the name without its
 * extension, sets a tooltip with the path relative to the data directory's Projects folder, and
 * loads a same-named .png as the preview when one exists. A click raises Clicked with the stored
 * full path.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DravaLix.PkgUserInterface
{
   public partial class ProjectButton : UserControl
   {
      #region Constructor
      public ProjectButton()
      {
         InitializeComponent();
      }
      #endregion

      #region Properties
      public event FileEventHandler Clicked;

      public string Filename
      {
         get
         {
            return m_Filename;
         }
         set
         {
            if(m_Filename != value)
            {
               m_Filename = Path.GetFullPath(value);
               FilenameText.Text = Path.GetFileNameWithoutExtension(m_Filename);

               string tipBase = Path.GetFullPath( Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Projects") );
               // Assumes the file lies under that Projects folder. Example: the suffix
               // "\Cell\part.prj" becomes "\Cell\part", and Substring(1) drops the leading
               // separator to leave "Cell\part".
               string tipSuffix = m_Filename.Substring(tipBase.Length);
               MyToolTipText.Text = Path.Combine(Path.GetDirectoryName(tipSuffix),Path.GetFileNameWithoutExtension(tipSuffix)).Substring(1);

               // assign preview image if present
               string image_name = Path.ChangeExtension(m_Filename, ".png");

               if (File.Exists(image_name))
               {
                  Uri url = new Uri(image_name, UriKind.Absolute);

                  BitmapImage bmpImg = new BitmapImage();
                  bmpImg.BeginInit();
                  // OnLoad reads the whole image at EndInit, so the file is not held open, and
                  // IgnoreImageCache makes a replaced .png show its new content. When there is no
                  // .png, the previous image stays.
                  bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                  bmpImg.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                  bmpImg.UriSource = url;
                  bmpImg.EndInit();

                  PreviewImage.Source = bmpImg;
               }

            }
         }
      }

      #endregion

      #region Event Handlers
      private void Project_Clicked(object sender, System.Windows.RoutedEventArgs e)
      {
         if (Clicked != null)
            Clicked(m_Filename);
      }

      private void Grid_MouseLeave(object sender, MouseEventArgs e)
      {
         MyToolTip.IsOpen = false;
      }

      private void Grid_MouseEnter(object sender, MouseEventArgs e)
      {
      }

      #endregion

      String m_Filename;
   }
}
