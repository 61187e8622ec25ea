/*
 * Lists and manages the files on the active robot's remote controller through its CRI client
 * interface. The constructor throws unless the active robot is valid and uses that protocol, then
 * fills the list by polling the controller for each file name in turn. Selection changes decide
 * which action buttons are enabled: entries ending in "/" are treated as directories, and "../"
 * entries cannot be deleted. Selecting a program, opening a directory, deleting and downloading
 * each pass the entry text to the client; opening and deleting then reload the list.
 */
using Fluent;
using Hardware;
using Kinematic;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for RemoteProgramsWindow.xaml
    /// </summary>
    public partial class RemoteProgramsWindow : RibbonWindow
    {
        /// <summary>
        /// Assigned only in the constructor; every action below relies on it being set, which
        /// construction ensures by throwing otherwise.
        /// </summary>
        private readonly HardwareProtocolCRIClient itf = null;
        public RemoteProgramsWindow()
        {
            InitializeComponent();

            int activeRobot = DataTypes.Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(activeRobot))
            {
                RobotMaster master = KinematicsManager.Instance.Robot(activeRobot);
                // The is check picks out the CRI client; any other interface, including a null
                // one, leads to the exception below.
                if (master.HardwareInterface is HardwareProtocolCRIClient)
                {
                    itf = (HardwareProtocolCRIClient)master.HardwareInterface;
                    UpdateProgramsList();
                }
                else
                {
                    throw new Exception(App.LoadString("RemoteProgramsExceptionNotConnected"));
                }
            }
            else
            {
                throw new Exception(App.LoadString("RemoteProgramsExceptionInvalidRobot"));
            }
        }

        /// <summary>
        /// QueryProgramsList does not change selected, so after each reload the first entry is
        /// selected.
        /// </summary>
        private void UpdateProgramsList()
        {
            int selected = 0;
            List<string> programs = QueryProgramsList(ref selected);
            ListPrograms.Items.Clear();
            foreach (string program in programs)
            {
                // Each name is wrapped in a TextBlock, and the selection handlers cast items back
                // to TextBlock to read the name.
                TextBlock tb = new TextBlock
                {
                    Text = program
                };
                ListPrograms.Items.Add(tb);
            }
            ListPrograms.SelectedIndex = selected;
        }

        /// <summary>
        /// Requests names one index at a time and polls for each answer, making up to 100 tries
        /// with 2 ms sleeps (roughly 200 ms per file) until the reply's index matches the request.
        /// The list length comes from the replies, so the loop starts with listLen at 0 and always
        /// runs once; if the first reply reports 3 files, indices 0, 1 and 2 are fetched. A name
        /// whose reply never arrives is skipped.
        /// </summary>
        private List<string> QueryProgramsList(ref int currentProgram)
        {
            List<string> result = new List<string>();
            int listLen = 0;
            // Starting at -1, which matches no file index, makes sure the first poll is always
            // made.
            int requestIndex = -1;
            int fileIndex = 0;
            do
            {
                itf.RequestProgramName(fileIndex);
                string programName = "";
                for (int tries = 0; tries < 100 && requestIndex != fileIndex; tries++)
                {
                    // This sleep runs on the calling thread, which is the UI thread for the
                    // constructor and the button handlers, so the window stops responding while a
                    // long listing loads.
                    System.Threading.Thread.Sleep(2);
                    itf.GetProgramName(ref programName, ref requestIndex, ref listLen);
                }
                if (requestIndex == fileIndex)
                {
                    result.Add(programName);
                }
            } while (++fileIndex < listLen);
            return result;
        }

        /// <summary>
        /// No selection disables every action. One directory entry offers Open Directory in place
        /// of Select. One file offers Select and Download. Several entries allow Download and
        /// Delete but not Select. Delete is refused whenever a selected entry ends in "../".
        /// </summary>
        private void UpdateSelection()
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            if (items.Count == 0)
            {
                ButtonSelectProgram.IsEnabled = false;
                ButtonSelectProgram.Visibility = Visibility.Visible;
                ButtonOpenDirectory.IsEnabled = false;
                ButtonOpenDirectory.Visibility = Visibility.Collapsed;
                ButtonDownloadProgram.IsEnabled = false;
                ButtonDelete.IsEnabled = false;
            }
            if (items.Count == 1)
            {
                string item = ((TextBlock)items[0]).Text;
                if (item.EndsWith("/"))
                {
                    ButtonSelectProgram.IsEnabled = false;
                    ButtonSelectProgram.Visibility = Visibility.Collapsed;
                    ButtonOpenDirectory.IsEnabled = true;                   
                    ButtonOpenDirectory.Visibility = Visibility.Visible;
                    ButtonDownloadProgram.IsEnabled = false;
                }
                else
                {
                    ButtonSelectProgram.IsEnabled = true;
                    ButtonSelectProgram.Visibility = Visibility.Visible;
                    ButtonOpenDirectory.IsEnabled = false;
                    ButtonOpenDirectory.Visibility = Visibility.Collapsed;
                    ButtonDownloadProgram.IsEnabled = true;
                }
                ButtonDelete.IsEnabled = !item.EndsWith("../");
                return;
            }
            else if (items.Count > 1)
            {
                ButtonSelectProgram.IsEnabled = false;
                ButtonSelectProgram.Visibility = Visibility.Visible;
                ButtonOpenDirectory.IsEnabled = false;
                ButtonOpenDirectory.Visibility = Visibility.Collapsed;
                // With several entries, Download stays enabled even if some of them are
                // directories, because DownloadPrograms drops those itself.
                ButtonDownloadProgram.IsEnabled = true;
                ButtonDelete.IsEnabled = true;
                foreach (TextBlock selectedItem in items)
                    if (selectedItem.Text.EndsWith("../"))
                        ButtonDelete.IsEnabled = false;
            }
        }
        /// <summary>
        /// Passes the file name to the controller to load it as the current program; the list is
        /// not reloaded afterward.
        /// </summary>
        private void SelectProgram()
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            if (items.Count != 1)
                return;

            string item = ((TextBlock)items[0]).Text;
            itf.LoadCurrentProgramIntoRemoteController(item);
        }

        /// <summary>
        /// Uses the same controller call as SelectProgram, here with a directory entry, then
        /// reloads the list so it shows the names the controller now reports.
        /// </summary>
        private void OpenDirectory()
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            if (items.Count != 1)
                return;

            string item = ((TextBlock)items[0]).Text;
            itf.LoadCurrentProgramIntoRemoteController(item);
            UpdateProgramsList();
        }

        private void DeleteItems()
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            if (items.Count == 0)
                return;

            // The confirmation text names the single entry, or carries the count when several
            // entries are selected.
            string message = "";
            if (items.Count == 1)
            {
                message = App.LoadString("RemoteProgramsDeleteSingle", ((TextBlock)items[0]).Text);
            }
            else if (items.Count > 1)
            {
                message = App.LoadString("RemoteProgramsDeleteMultiple", items.Count.ToString());
            }
            if (MessageBox.Show(message,
                                App.LoadString("RemoteProgramsMessageBoxTitle"),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                // Files are deleted one at a time with a 2 ms pause between requests, and the list
                // is reloaded only after all of them are done.
                foreach (TextBlock item in items)
                {
                    itf.DeleteFileFromRemoteSystem(item.Text);
                    System.Threading.Thread.Sleep(2);
                }
                UpdateProgramsList();
            }
        }

        private void DownloadPrograms()
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            // Iterates over a copy because removing from SelectedItems while enumerating it would
            // throw. Removing an item also deselects it in the list, which raises
            // SelectionChanged.
            foreach (TextBlock item in new System.Collections.ArrayList(items))
                if (item.Text.EndsWith("/"))
                    items.Remove(item);

            if (items.Count == 0)
                return;

            // A single file downloads without asking, and only several files bring up a
            // confirmation; for example, three selected files and one directory ask about 3.
            bool downLoadAll = true;
            if (items.Count > 1)
            {
                downLoadAll = (MessageBox.Show(App.LoadString("RemoteProgramsDownload", items.Count.ToString()),
                                              App.LoadString("RemoteProgramsMessageBoxTitle"),
                                              MessageBoxButton.YesNo,
                                              MessageBoxImage.Exclamation)
                                              == MessageBoxResult.Yes);
            }
            if (downLoadAll)
            {
                foreach (TextBlock item in items)
                {
                    itf.DownloadProgramFileFromRemoteController(item.Text, true);
                }
            }
        }
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteItems();
        }

        private void ButtonDownloadProgram_Click(object sender, RoutedEventArgs e)
        {
            DownloadPrograms();
        }

        private void ButtonOpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            OpenDirectory();
        }

        private void ButtonSelectProgram_Click(object sender, RoutedEventArgs e)
        {
            SelectProgram();
        }

        /// <summary>
        /// A double-click mirrors the buttons: a directory entry is opened and a file is loaded as
        /// the program; nothing happens when zero or several entries are selected.
        /// </summary>
        private void ListPrograms_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            System.Collections.IList items = ListPrograms.SelectedItems;
            if (items.Count != 1)
                return;

            string item = ((TextBlock)items[0]).Text;
            if (item.EndsWith("/"))
                OpenDirectory();
            else
                SelectProgram();
        }

        private void ListPrograms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelection();
        }
    }
}
