/*
 * A WPF control for browsing project folders under the data directory and picking a project file
 * from them. Every navigation step goes through the CurrentFolder setter, which turns the path
 * into a full path and, if it changed, rebuilds three panels: subfolder buttons, buttons for the
 * folders beside the current one, and one button per .prj file. A separate panel lists the project
 * manager's recent projects. Clicking a folder button or the up button sets CurrentFolder again,
 * and clicking a project button raises ProjectSelected. Project manager events may arrive off the
 * UI thread, so each refresh is queued on the dispatcher in that case.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DravaLix.PkgUserInterface
{ 
    /// <summary>
    /// Interaction logic for OpenProjectControl2.xaml
    /// </summary>
    public partial class OpenProjectControl2 : UserControl
    {
        /// <summary>
        /// Parameterless delegate used to queue a refresh method on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// Subfolder buttons of the current folder, kept so their Click handlers can be detached
        /// before the panel is rebuilt.
        /// </summary>
        List<Button> m_FolderButtons = new List<Button>();
        /// <summary>
        /// Buttons for the folders under the current folder's parent, kept for the same detaching
        /// step.
        /// </summary>
        List<Button> m_ParentFolderButtons = new List<Button>();

        /// <summary>
        /// Holds the full path set by the CurrentFolder setter, so comparisons against GetFullPath
        /// results match. It starts empty, so the constructor's first assignment always differs and
        /// always triggers a refresh.
        /// </summary>
        string m_CurrentFolder = "";

        public OpenProjectControl2()
        {
            // This must run before CurrentFolder is set, because the refresh fills named elements
            // that come from the XAML.
            InitializeComponent();

            //Path to Project file folder (Project Subfolder)
            CurrentFolder = System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Projects");


            // Fills the recent list once at startup; later updates come from
            // RecentProjectsChanged.
            RefreshRecentProjects();

            Scene.ProjectManager.Instance.ProjectLoaded += OnProjectLoaded;
            Scene.ProjectManager.Instance.ProjectSaved += OnProjectSaved;
            Scene.ProjectManager.Instance.RecentProjectsChanged += OnRecentProjectsChanged;
        }

        void OnRecentProjectsChanged()
        {
            RefreshRecentProjects();
        }

        /// <summary>
        /// A save can add a new .prj file to the shown folder, so the listing is rebuilt from disk.
        /// </summary>
        private void OnProjectSaved()
        {
            RefreshFolder();
        }

        /// <summary>
        /// Assigning the loaded file's folder goes through the setter, so no refresh happens if
        /// that folder is already shown.
        /// </summary>
        private void OnProjectLoaded()
        {
            //This is triggered by Projectmanager when Project was Loaded > Update Current Folder (Project subfolder)
            CurrentFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Scene.ProjectManager.Instance.filename));
        }

        /// <summary>
        /// Called from another thread, the rebuild is queued asynchronously and this method returns
        /// at once; on the UI thread it runs inline.
        /// </summary>
        void RefreshRecentProjects()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeRefreshRecentProjects));
                return;
            }

            InvokeRefreshRecentProjects();
        }
        /// <summary>
        /// Rebuilds the recent projects panel in the order of the manager's list. The loop below
        /// casts every child to ProjectButton, so the panel must hold only those.
        /// </summary>
        void InvokeRefreshRecentProjects()
        {
            string[] recentprojects = Scene.ProjectManager.Instance.RecentProjects;

            // Old buttons are detached before the panel is cleared so they no longer forward
            // clicks.
            foreach(var obj in MyRecentProjects.Children)
            {
                (obj as ProjectButton).Clicked -= ProjBtn_Clicked;
            }

            MyRecentProjects.Children.Clear();

            // An empty list collapses both recent headers and leaves the panel empty.
            if (recentprojects.Length == 0)
            {
                MyRecent1.Visibility = Visibility.Collapsed;
                MyRecent2.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                MyRecent1.Visibility = Visibility.Visible;
                MyRecent2.Visibility = Visibility.Visible;
            }

            for (int i = 0; i < recentprojects.Length; i++)
            {
                ProjectButton btn = new ProjectButton();
                btn.Filename = recentprojects[i];
                btn.Clicked += ProjBtn_Clicked;
                btn.Margin = new Thickness(4);
                MyRecentProjects.Children.Add(btn);
            }
        }

        /// <summary>
        /// Same thread check as RefreshRecentProjects, applied to the folder view.
        /// </summary>
        void RefreshFolder()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeRefreshFolder));
                return;
            }

            InvokeRefreshFolder();
        }
        /// <summary>
        /// Rebuilds the whole folder view from disk for m_CurrentFolder.
        /// </summary>
        void InvokeRefreshFolder()
        {
            // A current folder under DataDirectory is shown relative to it; the extra 1 skips the
            // separator. With DataDirectory "C:\Data" and folder "C:\Data\Projects\A" the text
            // shown is "Projects\A". Any other path is shown in full.
            string dataDirectory = DataTypes.Blackboard.Instance.DataDirectory;
            MyCurrentFolder.Text = m_CurrentFolder.StartsWith(dataDirectory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)
                ? m_CurrentFolder.Substring(dataDirectory.Length + 1)
                : m_CurrentFolder;

            // The Projects folder acts as the navigation root, and the up button is disabled only
            // there. The test is exact string equality of full paths, so a path that differs only
            // in letter case is not treated as the root.
            bool atProjectsFolder = (m_CurrentFolder == System.IO.Path.GetFullPath(System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Projects")));
            if (atProjectsFolder)
            {
                MyFolderUp.IsEnabled = false;
                
            }
            else
            {
                MyFolderUp.IsEnabled = true;
            }

            // Handlers on all old folder buttons are removed before the lists and panels are
            // cleared below.
            foreach (Button btn in m_FolderButtons)
            {
                btn.Click -= Btn_Click;
            }
            foreach (Button btn in m_ParentFolderButtons)
            {
                btn.Click -= Btn_Click;
            }

            foreach (var obj in MyProjects.Children)
            {
                (obj as ProjectButton).Clicked -= ProjBtn_Clicked;
            }

            m_FolderButtons.Clear();
            m_ParentFolderButtons.Clear();
            MyFolderStack.Children.Clear();
            MyParentFolderStack.Children.Clear();
            MyProjects.Children.Clear();

            // Lists only direct subfolders. Each button shows the folder name, and its Tag holds
            // the full path that Btn_Click reads back.
            foreach (string folder in System.IO.Directory.EnumerateDirectories(m_CurrentFolder, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                Button btn = new Button();
                TextBlock fld = new TextBlock();

                fld.Text = System.IO.Path.GetFileName(folder);
                fld.Margin = new Thickness(8);
                fld.FontSize = 14.0;

                btn.Content = fld;
                btn.Margin = new Thickness(4, 4, 4, 4);

                m_FolderButtons.Add(btn);

                MyFolderStack.Children.Add(btn);
                btn.Tag = folder;
                btn.Click += Btn_Click;
            }

            // At the root the sibling panel stays empty, which collapses its headers further down.
            // For the folder "C:\Data\Projects\A", every folder in "C:\Data\Projects" is listed,
            // with A highlighted.
            if (!atProjectsFolder)
            {
                foreach (string folder in System.IO.Directory.EnumerateDirectories(Directory.GetParent(m_CurrentFolder).FullName, "*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    Button btn = new Button();
                    TextBlock fld = new TextBlock();

                    fld.Text = System.IO.Path.GetFileName(folder);
                    fld.Margin = new Thickness(8);
                    fld.FontSize = 14.0;

                    // Highlights the entry for the folder being shown, comparing full paths.
                    if (System.IO.Path.GetFullPath(folder) == m_CurrentFolder)
                    {
                        //Enable Fluent Theme Setting 
                        fld.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        //Make Text Semi Bold
                        fld.FontFamily = new FontFamily("Segoe UI Semibold");
                    }

                    btn.Content = fld;
                    btn.Margin = new Thickness(4, 4, 4, 4);

                    m_ParentFolderButtons.Add(btn);
                    MyParentFolderStack.Children.Add(btn);
                    btn.Tag = folder;
                    btn.Click += Btn_Click;
                }

            }

            // Only top-level files with the .prj extension get a project button.
            foreach (string file in System.IO.Directory.EnumerateFiles(m_CurrentFolder, "*.prj", System.IO.SearchOption.TopDirectoryOnly))
            {
                ProjectButton btn = new ProjectButton();

                btn.Filename = file;
                btn.Clicked += ProjBtn_Clicked;
                btn.Margin = new Thickness(4);

                MyProjects.Children.Add(btn);
            }

            // Each header pair is shown only when its panel received at least one button.
            if (m_ParentFolderButtons.Count == 0)
            {
                MyParent1.Visibility = Visibility.Collapsed;
                MyParent2.Visibility = Visibility.Collapsed;
            }
            else
            {
                MyParent1.Visibility = Visibility.Visible;
                MyParent2.Visibility = Visibility.Visible;
            }

            if (m_FolderButtons.Count == 0)
            {
                MyCurrent1.Visibility = Visibility.Collapsed;
                MyCurrent2.Visibility = Visibility.Collapsed;
            }
            else
            {
                MyCurrent1.Visibility = Visibility.Visible;
                MyCurrent2.Visibility = Visibility.Visible;
            }



        }

        /// <summary>
        /// Forwards a project button click to ProjectSelected; with no subscribers nothing happens.
        /// </summary>
        private void ProjBtn_Clicked(string filename)
        {
            if(ProjectSelected != null)
            {
                ProjectSelected(filename);
            }
        }

        /// <summary>
        /// The Tag set during the rebuild holds the folder's full path. Assigning it refreshes the
        /// view, which removes this very button from its panel.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            var s = sender as Button;
            string folder = s.Tag as string;

            CurrentFolder = folder;
        }

        /// <summary>
        /// The setter passes the value through GetFullPath, so a relative value is resolved against
        /// the process working directory. A value equal to the current folder after normalization
        /// causes no refresh.
        /// </summary>
        public string CurrentFolder
        {
            get
            {
                return m_CurrentFolder;
            }
            set
            {
                string folder = System.IO.Path.GetFullPath(value);

                if (m_CurrentFolder != folder)
                {
                    m_CurrentFolder = folder;
                    RefreshFolder();
                }
            }
        }

        private void SelectProject(string filename)
        {
            if(ProjectSelected != null)
            {
                ProjectSelected.Invoke(filename);
            }
        }
        /// <summary>
        /// Raised with the file name of the chosen project, from either the recent list or the
        /// folder listing.
        /// </summary>
        public event FileEventHandler ProjectSelected;

        /// <summary>
        /// Moves to the parent folder. RefreshFolder disables this button at the Projects root.
        /// </summary>
        private void MyFolderUp_Click(object sender, RoutedEventArgs e)
        {
            CurrentFolder = Directory.GetParent(CurrentFolder).FullName;
        }
    }
}
