/*
 * One row in the program list. It shows a program's path relative to the Programs data folder,
 * without extension, and marks whether it is the active program. The Filename setter derives the
 * label from the path. IsActiveProgram swaps the background and border brush references.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ProgramControl.xaml
    /// </summary>
    public partial class ProgramControl : UserControl
    {
        /// <summary>
        /// Holds the value exactly as assigned; only the label text is derived from it.
        /// </summary>
        private string m_Filename = "";

        public string Filename
        {
            get
            {
                return m_Filename;
            }
            set
            {
                m_Filename = value;
                // Fallback used when the value is "n/a" or null, so such a row is labelled
                // "AutoGen".
                string ipoFolder = System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs");
                string fileName = System.IO.Path.Combine(ipoFolder, "AutoGen.xml");
                if (m_Filename != "n/a" && m_Filename != null)
                {
                    // GetFullPath makes a relative path absolute, so the prefix test below
                    // compares absolute paths.
                    fileName = System.IO.Path.GetFullPath(m_Filename);
                }
                // Drops only the extension and keeps the directory, so ".../Programs/sub/Weld.xml"
                // becomes ".../Programs/sub/Weld".
                fileName = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(fileName),
                        System.IO.Path.GetFileNameWithoutExtension(fileName));
                // Cut the Programs folder prefix plus its separator, so the label above reads
                // "sub/Weld"; a program outside that folder shows only its name.
                FilenameLabel.Text = fileName.StartsWith(ipoFolder + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)
                    ? fileName.Substring(ipoFolder.Length + 1)
                    : System.IO.Path.GetFileName(fileName);
            }
        }

        private bool m_bIsActive = false;

        public bool IsActiveProgram
        {
            get
            {
                return m_bIsActive;
            }
            set
            {
                m_bIsActive = value;
                // SetResourceReference keeps the brushes tied to the resource keys, so they follow
                // later resource changes. The active row gets the diagonal filling with an accent
                // border.
                if (m_bIsActive)
                {
                    Border.SetResourceReference(Border.BackgroundProperty, "DiagonalFilling");
                    Border.SetResourceReference(Border.BorderBrushProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
                else
                {
                    Border.SetResourceReference(Border.BackgroundProperty, "Fluent.Ribbon.Brushes.AccentColorBrush20");
                    Border.SetResourceReference(Border.BorderBrushProperty, "GrayBrush4");
                }
            }
        }

        public ProgramControl()
        {
            InitializeComponent();
        }
    }
}
