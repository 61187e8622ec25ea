/*
 * Shows the active robot's project settings in WPF controls and writes edited values back to the
 * shared singletons (ProjectManager, Blackboard, KinematicsManager, SceneManager,
 * GlobalSignalsSingleton). Init loads every section and runs when the control becomes visible,
 * when the init button is clicked or when the tab changes. Each Init* step clears its own flag on
 * entry and sets it on exit, and the matching Apply* step writes nothing back unless that flag is
 * set. Apply decides first whether a remote CRI client interface also gets the I/O module setup,
 * then runs the Apply* steps in a fixed order, closes the backstage and reports a status line.
 * SaveFile runs Apply and then saves the project, and the global-signal label and textbox controls
 * built in InitIO are kept in two lists that UpdateGSig places into a two-column grid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using log4net;

using DataTypes;
using Kinematic;
using Scene;
using Programs;
using Hardware;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for ProjectConfigurationControl.xaml
    /// </summary>
    public partial class ProjectConfigurationControl : UserControl
    {
        /// <summary>
        /// One log4net logger per class, keyed by the declaring type; it takes the warnings and
        /// errors logged when no active robot or no scene robot exists.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each section flag is false while its Init* step runs and true only once that step
        /// finishes, so an exception partway through (for example a missing Tools folder in
        /// InitTool) leaves the flag false and the matching Apply* step skips that section.
        /// </summary>
        bool generalInitialized = false;
        bool programInitialized = false;
        bool toolInitialized = false;
        bool ioInitilized = false;
        bool virtualBoxInitialized = false;
        bool externalAxesInitialized = false;

        /// <summary>
        /// Parallel lists where index i holds the label and textbox for global signal channel i;
        /// InitIO refills both with ChannelCount fresh controls, UpdateGSig and ApplyIO read them
        /// by index, so any index used must be below the number of entries InitIO created.
        /// </summary>
        List<Label> GSigLabels = new List<Label>();
        List<TextBox> GSigTextBoxes = new List<TextBox>();

        //
        // Public methods
        //

        // Constructror
        public ProjectConfigurationControl()
        {
            // Builds the XAML-declared controls; the Init* and Apply* methods use those named
            // fields, so nothing may touch them before this call.
            InitializeComponent();
            // add a handler, in case control is not visible at inititialization
            IsVisibleChanged += IsVisibleChangedHandler;
        }

        //
        // GUI management
        //

        // Refresh config if control is shown
        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue carries the new IsVisible value; only the change to visible reloads, so
            // edits that were never applied are replaced by the stored values the next time the
            // control is shown.
            if ((bool)e.NewValue == true)
            {
                // Reloading on every show means the form always reflects the singletons' current
                // state, including changes made elsewhere while the control was hidden.
                Init();
            }
        }
        // Init button clicked
        public void Init(object sender, RoutedEventArgs e)
        {
            // Handler for the init button: event arguments are ignored and the full reload runs.
            Init();
        }
        // Tab selection changed = init button overload
        public void Init(int value)
        {
            // Tab selection callback; the passed value is ignored and the full reload runs.
            Init();
        }

        // Init functions
        public void Init()
        {
            // Each section reads its own source independently; the order matters only in that
            // every section resets and then sets its own flag before Apply can use it.
            InitGeneral();
            InitProgram();
            InitTool();
            InitIO();
            InitVirtualBox();
            InitExternalAxes();
        }

        //
        // Button handlers
        //
        // file open dialogs
        private void BSelectProgram_Click(object sender, RoutedEventArgs e)
        {
            // Open file dialog
            OpenFileDialog dlg = new OpenFileDialog();
            // The file filter text comes from the application's string resources.
            dlg.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            // Select current program
            string initialDir = Blackboard.Instance.DataDirectory;
            // Path.Combine yields "<DataDirectory>\Programs", the same folder whose prefix is
            // stripped after selection.
            initialDir = Path.Combine(initialDir, "Programs");
            dlg.InitialDirectory = initialDir;
            // Show
            dlg.RestoreDirectory = true;
            // ShowDialog returns a nullable bool that is true only when the user confirms a file.
            bool? result = dlg.ShowDialog();
            // On cancel the textbox keeps its text; on confirm the "<DataDirectory>\Programs\"
            // prefix is removed, e.g. "<DataDirectory>\Programs\pick.xml" becomes "pick.xml",
            // while a file outside that folder keeps its full path; ApplyProgram later prefixes
            // the box text with the same folder.
            if (result != null && result == true)
            {
                // Set program to textbox
                tbProgramFile.Text = dlg.FileName.Replace(Blackboard.Instance.DataDirectory + "\\Programs\\", "");
            }
        }
        /// <summary>
        /// Same dialog flow as the main program picker, but the result goes into the logic program
        /// box that ApplyProgram uses for the second interpolator (Ipo2).
        /// </summary>
        private void BSelectFileLogic_Click(object sender, RoutedEventArgs e)
        {
            // Open file dialog
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            // Select current program
            string initialDir = Blackboard.Instance.DataDirectory;
            initialDir = Path.Combine(initialDir, "Programs");
            dlg.InitialDirectory = initialDir;
            // Show
            dlg.RestoreDirectory = true;
            bool? result = dlg.ShowDialog();
            if (result != null && result == true)
            {
                // Set program to textbox
                tbProgramFileLogic.Text = dlg.FileName.Replace(Blackboard.Instance.DataDirectory + "\\Programs\\", "");
            }
        }

        // number of rail modules has changed, draw rail complement of modules
        private void CbRailModulesNum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // All three module group boxes are collapsed first so that lowering the count hides
            // boxes that were shown before.
            gbRailModule1.Visibility = Visibility.Collapsed;
            gbRailModule2.Visibility = Visibility.Collapsed;
            gbRailModule3.Visibility = Visibility.Collapsed;

            // The selected index is the module count and shows that many boxes from the first one
            // up, e.g. index 2 shows modules 1 and 2 and leaves module 3 collapsed; index 0, or -1
            // when nothing is selected, shows none.
            switch (cbRailModulesNum.SelectedIndex)
            {
                case 3:
                    gbRailModule1.Visibility = Visibility.Visible;
                    gbRailModule2.Visibility = Visibility.Visible;
                    gbRailModule3.Visibility = Visibility.Visible;
                    break;
                case 2:
                    gbRailModule1.Visibility = Visibility.Visible;
                    gbRailModule2.Visibility = Visibility.Visible;
                    break;
                case 1:
                    gbRailModule1.Visibility = Visibility.Visible;
                    break;
                case 0:
                default:
                    break;
            }
        }

        //
        // Init from Singleton Objects
        //

        private void InitGeneral() 
        {
            // Cleared first so ApplyGeneral skips this section if the copy below does not
            // complete.
            generalInitialized = false;

            // Author and project name are copied as they are from ProjectManager; ApplyGeneral
            // writes the two boxes back unchanged.
            tbInfoAuthor.Text = ProjectManager.Instance.author;
            tbInfoName.Text = ProjectManager.Instance.projectName;

            generalInitialized = true;
        }
        private void InitProgram()
        {
            // Cleared first so ApplyProgram skips this section if loading fails.
            programInitialized = false;

            // The active robot number is checked with IsValidRobotNr before Robot() is called; the
            // else branch handles a missing or invalid robot.
            int robotNr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
            {
                RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

                // get program filenames
                string dataDir = Blackboard.Instance.DataDirectory + "\\Programs\\";
                // The first program's file name is used, or an empty string if Ipo holds no
                // programs; removing the Programs folder prefix shows a relative name, e.g.
                // "<DataDirectory>\Programs\a.xml" becomes "a.xml".
                string file1 = (robot.Ipo.CountPrograms > 0) ? robot.Ipo.Program(0).fileName : "";
                file1 = file1.Replace(dataDir, "");
                tbProgramFile.Text = file1;
                // The logic program takes the same path for the second interpolator (Ipo2) and
                // fills the second box.
                string file2 = (robot.Ipo2.CountPrograms > 0) ? robot.Ipo2.Program(0).fileName : "";
                file2 = file2.Replace(dataDir, "");
                tbProgramFileLogic.Text = file2;

                // get override value
                double val = robot.GetOverride();
                // The override goes into the numeric control's Value; ApplyProgram reads the same
                // Value back as a nullable number.
                tbProgramOverride.Value = val;

                // get replay mode
                ReplayMode replayMode = robot.Ipo.GetReplayMode();
                // Both radio buttons are set explicitly, so a replay mode that is neither Single
                // nor Repeat leaves both unchecked.
                rbReplayModeSingle.IsChecked = (replayMode == ReplayMode.Single);
                rbReplayModeRepeat.IsChecked = (replayMode == ReplayMode.Repeat);

            }
            else
            {
                // robot not valid
                log.Warn("Configuration: Could not set program, no active robot");
                // Without a valid robot the boxes are emptied and Single is checked, giving the
                // form a defined state; ApplyProgram also skips writing when no robot is valid.
                tbProgramFile.Text = "";
                tbProgramFileLogic.Text = "";
                tbProgramOverride.Text = "";
                rbReplayModeSingle.IsChecked = true;
                rbReplayModeRepeat.IsChecked = false;

            }


            // Set even in the no-robot branch, so ApplyProgram runs, but its own robot check then
            // stops it.
            programInitialized = true;
        }

        /// <summary>
        /// Builds the tool choices: "none" always sits at index 0, followed by the file names (text
        /// after the last backslash) of the ".xml" files in "&lt;DataDirectory&gt;\Tools", e.g.
        /// "&lt;DataDirectory&gt;\Tools\gripper.xml" gives "gripper.xml"; EndsWith is
        /// case-sensitive, so ".XML" files are left out, and a missing Tools folder makes
        /// Directory.GetFiles throw.
        /// </summary>
        private List<string> GetAvailableTools()
        {
            List<string> tools = new List<string>();
            // first element should be "none"
            tools.Add("none");
            // add all xml tools from the directory
            foreach (string file in Directory.GetFiles(Path.Combine(Blackboard.Instance.DataDirectory, "Tools")))
            {
                // Only names ending in ".xml" count, so other files in the folder never appear in
                // the tool list.
                if (file.EndsWith(".xml"))
                {
                    tools.Add(file.Substring(file.LastIndexOf("\\") + 1));
                }
            }
            // The list is rebuilt on every call, so tool files added or removed on disk show up on
            // the next Init.
            return tools;
        }

        // tool init
        private void InitTool()
        {
            // Cleared first so ApplyTool skips this section if reading the Tools folder throws.
            toolInitialized = false;

            int robotInSceneNr = -1;
            // Finds the first scene element flagged as a robot; the index stays -1 when none
            // exists.
            for (int i = 0; i < SceneManager.Instance.sceneElements.Count; i++)
            {
                if (SceneManager.Instance.sceneElements[i].flagIsRobot)
                {
                    robotInSceneNr = i;
                    break;
                }
            }
            //get available tools
            List<string> availableTools = GetAvailableTools();

            // get current tool
            int toolIndex = 0;
            // The tool is looked up only when a scene robot was found; otherwise toolIndex stays 0
            // and "none" is selected after the error is logged.
            if (robotInSceneNr != -1)
            {
                // Robot in scene
                string currentTool = SceneManager.Instance.sceneElements[robotInSceneNr].initialTool;
                // FindIndex returns -1 when the stored tool is not in the list, for example an
                // empty initialTool or a tool whose file has been removed; the check below turns
                // that into 0, so "" is shown as "none".
                toolIndex = availableTools.FindIndex(x => x.Equals(currentTool));
            }
            else
            {
                // no robot in scene
                log.Error("Configuration: Could not get tool information, no robot in scene");
            }
            // Maps a tool that was not found to index 0, the "none" entry, so the combo box always
            // has a valid selection.
            if (toolIndex == -1)
            {
                toolIndex = 0;
            }
            // update ui item
            cbToolType.ItemsSource = availableTools;
            cbToolType.SelectedIndex = toolIndex;


            // Set once the tool list and selection are in place, allowing ApplyTool to write the
            // chosen tool back.
            toolInitialized = true;
        }

        // Input/Output init 
        private void InitIO()
        {
            // Cleared first so ApplyIO skips this section if this method does not complete.
            ioInitilized = false;

            // The base I/O option and the rail module count come from the Blackboard, not from the
            // robot, so they load even without a valid robot.
            cbBaseDIO.IsChecked = Blackboard.Instance.InteractionElementBaseDIO;
            // Setting the index raises CbRailModulesNum_SelectionChanged when the value changes,
            // which shows the group boxes for that many modules.
            cbRailModulesNum.SelectedIndex = Blackboard.Instance.nrOfDINRailDigitalIOModules;

            int robotNr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
            {
                RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

                #region DIO
                // Port numbers follow fixed groups: outputs 0–3 and 10–11 and inputs 0–3 for the
                // base I/O, then 20–26, 30–36 and 40–46 for rail modules 1, 2 and 3, matching the
                // groups ApplyIO writes back.
                tbDOut0Name.Text = robot.GetOutputPortName(0);
                tbDOut1Name.Text = robot.GetOutputPortName(1);
                tbDOut2Name.Text = robot.GetOutputPortName(2);
                tbDOut3Name.Text = robot.GetOutputPortName(3);
                tbDOut10Name.Text = robot.GetOutputPortName(10);
                tbDOut11Name.Text = robot.GetOutputPortName(11);
                tbDIn0Name.Text = robot.GetInputPortName(0);
                tbDIn1Name.Text = robot.GetInputPortName(1);
                tbDIn2Name.Text = robot.GetInputPortName(2);
                tbDIn3Name.Text = robot.GetInputPortName(3);

                // Names for every rail module group are loaded even when fewer modules are
                // selected; the boxes of hidden modules simply stay collapsed.
                tbDOut20Name.Text = robot.GetOutputPortName(20);
                tbDOut21Name.Text = robot.GetOutputPortName(21);
                tbDOut22Name.Text = robot.GetOutputPortName(22);
                tbDOut23Name.Text = robot.GetOutputPortName(23);
                tbDOut24Name.Text = robot.GetOutputPortName(24);
                tbDOut25Name.Text = robot.GetOutputPortName(25);
                tbDOut26Name.Text = robot.GetOutputPortName(26);
                tbDOut30Name.Text = robot.GetOutputPortName(30);
                tbDOut31Name.Text = robot.GetOutputPortName(31);
                tbDOut32Name.Text = robot.GetOutputPortName(32);
                tbDOut33Name.Text = robot.GetOutputPortName(33);
                tbDOut34Name.Text = robot.GetOutputPortName(34);
                tbDOut35Name.Text = robot.GetOutputPortName(35);
                tbDOut36Name.Text = robot.GetOutputPortName(36);
                tbDOut40Name.Text = robot.GetOutputPortName(40);
                tbDOut41Name.Text = robot.GetOutputPortName(41);
                tbDOut42Name.Text = robot.GetOutputPortName(42);
                tbDOut43Name.Text = robot.GetOutputPortName(43);
                tbDOut44Name.Text = robot.GetOutputPortName(44);
                tbDOut45Name.Text = robot.GetOutputPortName(45);
                tbDOut46Name.Text = robot.GetOutputPortName(46);
                tbDIn20Name.Text = robot.GetInputPortName(20);
                tbDIn21Name.Text = robot.GetInputPortName(21);
                tbDIn22Name.Text = robot.GetInputPortName(22);
                tbDIn23Name.Text = robot.GetInputPortName(23);
                tbDIn24Name.Text = robot.GetInputPortName(24);
                tbDIn25Name.Text = robot.GetInputPortName(25);
                tbDIn26Name.Text = robot.GetInputPortName(26);
                tbDIn30Name.Text = robot.GetInputPortName(30);
                tbDIn31Name.Text = robot.GetInputPortName(31);
                tbDIn32Name.Text = robot.GetInputPortName(32);
                tbDIn33Name.Text = robot.GetInputPortName(33);
                tbDIn34Name.Text = robot.GetInputPortName(34);
                tbDIn35Name.Text = robot.GetInputPortName(35);
                tbDIn36Name.Text = robot.GetInputPortName(36);
                tbDIn40Name.Text = robot.GetInputPortName(40);
                tbDIn41Name.Text = robot.GetInputPortName(41);
                tbDIn42Name.Text = robot.GetInputPortName(42);
                tbDIn43Name.Text = robot.GetInputPortName(43);
                tbDIn44Name.Text = robot.GetInputPortName(44);
                tbDIn45Name.Text = robot.GetInputPortName(45);
                tbDIn46Name.Text = robot.GetInputPortName(46);
                #endregion
            }
            else
            {
                // no robot(s) defined
                log.Warn("Configuration: Could not set DIO names: No robot");

                // Placeholder names fill the boxes when no robot is valid; ApplyIO stores no port
                // names in that case, so these placeholders are never written to a robot.
                tbDOut0Name.Text = "DOut";
                tbDOut1Name.Text = "DOut";
                tbDOut2Name.Text = "DOut";
                tbDOut3Name.Text = "DOut";
                tbDOut10Name.Text = "DOut";
                tbDOut11Name.Text = "DOut";
                tbDIn0Name.Text = "Din";
                tbDIn1Name.Text = "Din";
                tbDIn2Name.Text = "Din";
                tbDIn3Name.Text = "Din";

                tbDOut20Name.Text = "DOut";
                tbDOut21Name.Text = "DOut";
                tbDOut22Name.Text = "DOut";
                tbDOut23Name.Text = "DOut";
                tbDOut24Name.Text = "DOut";
                tbDOut25Name.Text = "DOut";
                tbDOut26Name.Text = "DOut";
                tbDOut30Name.Text = "DOut";
                tbDOut31Name.Text = "DOut";
                tbDOut32Name.Text = "DOut";
                tbDOut33Name.Text = "DOut";
                tbDOut34Name.Text = "DOut";
                tbDOut35Name.Text = "DOut";
                tbDOut36Name.Text = "DOut";
                tbDOut40Name.Text = "DOut";
                tbDOut41Name.Text = "DOut";
                tbDOut42Name.Text = "DOut";
                tbDOut43Name.Text = "DOut";
                tbDOut44Name.Text = "DOut";
                tbDOut45Name.Text = "DOut";
                tbDOut46Name.Text = "DOut";
                tbDIn20Name.Text = "Din";
                tbDIn21Name.Text = "Din";
                tbDIn22Name.Text = "Din";
                tbDIn23Name.Text = "Din";
                tbDIn24Name.Text = "Din";
                tbDIn25Name.Text = "Din";
                tbDIn26Name.Text = "Din";
                tbDIn30Name.Text = "Din";
                tbDIn31Name.Text = "Din";
                tbDIn32Name.Text = "Din";
                tbDIn33Name.Text = "Din";
                tbDIn34Name.Text = "Din";
                tbDIn35Name.Text = "Din";
                tbDIn36Name.Text = "Din";
                tbDIn40Name.Text = "Din";
                tbDIn41Name.Text = "Din";
                tbDIn42Name.Text = "Din";
                tbDIn43Name.Text = "Din";
                tbDIn44Name.Text = "Din";
                tbDIn45Name.Text = "Din";
                tbDIn46Name.Text = "Din";
            }
            #region GSig
            // ChannelCount is read from the type, not from the instance, and also caps the count
            // control; grid rows are only ever added, never removed, until there are at least
            // ChannelCount rows, which covers the row i/2 used by UpdateGSig.
            int maxChannelCount = GlobalSignalsSingleton.ChannelCount;
            tbGSigCnt.Maximum = maxChannelCount;
            while (gridGSig.RowDefinitions.Count < maxChannelCount)
            {
                gridGSig.RowDefinitions.Add(new RowDefinition());
            }
            // calculate current number of signals
            int cntSigNames = 0;
            // Counts channels with a name from channel 0 and stops at the first null, e.g. names
            // on channels 0, 1 and 3 with 2 unnamed give a count of 2; channel 3's name is still
            // loaded into its textbox but is not shown.
            while (cntSigNames < maxChannelCount && GlobalSignalsSingleton.Instance.GetSignalName(cntSigNames) != null)
            {
                cntSigNames++;
            }
            // update textboxes and labels
            GSigLabels.Clear();
            GSigTextBoxes.Clear();
            for (int i = 0; i < maxChannelCount; i++)
            {
                // Create label
                Label label = new Label();
                label.Margin = new Thickness(5);
                // The label text is a resource string formatted with the 1-based channel number,
                // so channel index 0 is shown as 1.
                label.Content = App.LoadString("ProjectConfigurationControl_GSigName", (i + 1).ToString());
                GSigLabels.Add(label);

                // Create Textbox
                TextBox textBox = new TextBox();
                textBox.Margin = new Thickness(5);
                // An unnamed channel shows the "GSig" placeholder, which ApplyIO stores as a real
                // name if that channel falls within the chosen count.
                textBox.Text = GlobalSignalsSingleton.Instance.GetSignalName(i) ?? "GSig";
                GSigTextBoxes.Add(textBox);
            }
            // adapt gui
            tbGSigCnt.Value = cntSigNames;
            UpdateGSig();
            #endregion

            // Set after the signal controls exist, so ApplyIO can index GSigTextBoxes up to the
            // chosen count.
            ioInitilized = true;
        }
        /// <summary>
        /// Shows the first Value channels as label/textbox pairs in two side-by-side columns,
        /// reusing the controls InitIO created.
        /// </summary>
        private void UpdateGSig()
        {
            // A null value counts as 0 and leaves the grid empty.
            int count = tbGSigCnt.Value ?? 0;
            // Clearing first is required because a WPF element can have only one parent; adding a
            // label or textbox that is still in the grid would throw.
            gridGSig.Children.Clear();
            for (int i = 0; i < count; i++)
            {
                Label label = GSigLabels[i];
                TextBox textBox = GSigTextBoxes[i];
                // check if having two columns by i%2 and two lines with i/2 division
                if (i <= count)
                {
                    // add elements to grid
                    int col = (i % 2) * 2;
                    int row = i / 2;
                    gridGSig.Children.Add(label);
                    gridGSig.Children.Add(textBox);
                    Grid.SetColumn(label, col);
                    Grid.SetRow(label, row);
                    Grid.SetColumn(textBox, col + 1);
                    Grid.SetRow(textBox, row);
                }
            }

        }

        // virtual box init
        private void InitVirtualBox()
        {
            // Cleared first so ApplyVirtualBox skips this section if this method does not
            // complete.
            virtualBoxInitialized = false;

            int robotNr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
            {
                RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);
                // The enable flag and both corner points come from the robot's kinematic; ToString
                // uses the current culture, the same culture float.TryParse uses when
                // ApplyVirtualBox reads the text back.
                cbVirtualBox.IsChecked = robot.kinematic.flagVirtualBoxActive;
                tbVBoxXMax.Text = robot.kinematic.virtualBoxMax.x.ToString();
                tbVBoxYMax.Text = robot.kinematic.virtualBoxMax.y.ToString();
                tbVBoxZMax.Text = robot.kinematic.virtualBoxMax.z.ToString();
                tbVBoxXMin.Text = robot.kinematic.virtualBoxMin.x.ToString();
                tbVBoxYMin.Text = robot.kinematic.virtualBoxMin.y.ToString();
                tbVBoxZMin.Text = robot.kinematic.virtualBoxMin.z.ToString();
            }
            else
            { 
                // With no valid robot the box is shown as disabled with corners at plus and minus
                // 1000 on each axis.
                cbVirtualBox.IsChecked = false;
                tbVBoxXMax.Text = "1000";
                tbVBoxYMax.Text = "1000";
                tbVBoxZMax.Text = "1000";
                tbVBoxXMin.Text = "-1000";
                tbVBoxYMin.Text = "-1000";
                tbVBoxZMin.Text = "-1000";
            }

            // Set even in the no-robot branch; ApplyVirtualBox then checks the robot again and
            // only logs an error.
            virtualBoxInitialized = true;

        }

        // external axes init
        private void InitExternalAxes()
        {
            // Only the flag is toggled; no control is read or filled for external axes.
            externalAxesInitialized = false;

            externalAxesInitialized = true;
        }


        //
        // Save and load
        //
        public void SaveFile(object sender, RoutedEventArgs e)
        {
            // apply all 
            Apply();
            // Save 
            ProjectManager.Instance.SaveProject();
        }
        public void Apply(object sender, RoutedEventArgs e)
        {
            // Button handler that runs the full Apply without saving the project file.
            Apply();
        }
        public void Apply()
        {
            // The remote interface stays null unless the robot's hardware interface is a
            // HardwareProtocolCRIClient with ProtocolVersion of at least 16; e.g. version 15 shows
            // a blocking message box first and then only the direct interface gets the I/O module
            // setup.
            RobotMaster robot = null;
            HardwareProtocolCRIClient remoteInterface = null;

            int robotNr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
            {
                robot = KinematicsManager.Instance.Robot(robotNr);
                if (robot.HardwareInterface is HardwareProtocolCRIClient)
                { 
                    remoteInterface = (HardwareProtocolCRIClient)robot.HardwareInterface;
                    if (remoteInterface.ProtocolVersion < 16)
                    {
                        remoteInterface = null;
                        MessageBox.Show(App.LoadString("ConfigurationControl_OutdatedSWMsg"), App.LoadString("ConfigurationControl_OutdatedSWMsg"));
                    }
                }
            }

            // The sections are written in a fixed order, each guarded by its own Init flag, so a
            // section that was never loaded keeps its stored values.
            ApplyGeneral();
            ApplyProgram();
            ApplyTool();
            ApplyIO(remoteInterface);
            ApplyVirtualBox();
            ApplyExternalAxes();
            // close backstage
            DravaLixControl.BackstageOpen(false);

            // The status text reports whether the remote interface was also updated, chosen by
            // whether remoteInterface survived the version check.
            MainWindow.SetInformationStatus((remoteInterface != null) ? App.LoadString("ProjectConfigurationControl_DirectRemoteIFUpdated") : App.LoadString("ProjectConfigurationControl_DirectIFUpdated"));
        }



        // Applies changes
        private void ApplyGeneral()
        {
            // The form values are written back only after InitGeneral has filled them, so empty
            // boxes from a control that was never shown do not clear the project name.
            if (generalInitialized)
            {
                ProjectManager.Instance.author = tbInfoAuthor.Text;
                ProjectManager.Instance.projectName = tbInfoName.Text;
            }
        }

        private void ApplyProgram()
        {

            if (programInitialized)
            {
                // The active robot is looked up again, so the form values go to whichever robot is
                // active now, even if it changed after Init; after both program blocks an empty
                // override keeps the current value, and an unchecked or null Repeat button selects
                // Single.
                int robotNr = Blackboard.Instance.ActiveRobot;
                if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
                {
                    RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

                    // set program

                    // first program 
                    string dataDir = Blackboard.Instance.DataDirectory + "\\Programs\\";
                    // The text "n/a" is treated the same as an empty box.
                    string textBoxProgramFile = tbProgramFile.Text;
                    if (textBoxProgramFile == "n/a") textBoxProgramFile = "";
                    // Reload rule: with no program loaded, only a non-empty name triggers a load;
                    // otherwise the full path is compared with the first program's fileName, e.g.
                    // "a.xml" against "<DataDirectory>\Programs\a.xml" means no reload, while an
                    // emptied box gives "<DataDirectory>\Programs\", which differs, so programs
                    // are removed and nothing is loaded.
                    string newIpoFilename = dataDir + textBoxProgramFile;
                    // update if new
                    if ((robot.Ipo.CountPrograms == 0) ? textBoxProgramFile.Length > 0 : newIpoFilename != robot.Ipo.Program(0).fileName)
                    {
                        // The file name is written to the current first program, if any, before all
                        // programs are removed, and the new file is loaded only for a non-empty
                        // name.
                        if (robot.Ipo.CountPrograms > 0) robot.Ipo.Program(0).fileName = newIpoFilename;
                        // All programs are dropped before loading, so the new file replaces the
                        // old one instead of being added to it.
                        robot.Ipo.RemoveAllPrograms();
                        if (textBoxProgramFile.Length > 0) robot.LoadProgram(newIpoFilename);
                        // update TestRun (SceneBlocks) as well
                        KinematicsManager.Instance.TestRunForAllRobots(true);
                        // The test run refresh and the hardware position read happen only when the
                        // main program changed, and only after the new program is loaded.
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReadHWPosition();
                    }
                    // second (logic) program
                    string textBoxProgramFileLogic = tbProgramFileLogic.Text;
                    if (textBoxProgramFileLogic == "n/a") textBoxProgramFileLogic = "";
                    // The logic program follows the same reload rule on Ipo2, but its change
                    // triggers no test run refresh or position read.
                    string newIpoFilenameLogic = dataDir + textBoxProgramFileLogic;
                    // update if new
                    if ((robot.Ipo2.CountPrograms == 0) ? textBoxProgramFileLogic.Length > 0 : newIpoFilenameLogic != robot.Ipo2.Program(0).fileName)
                    {
                        // As with the main program, the new path is stored on the current first
                        // program before all programs are removed.
                        if (robot.Ipo2.CountPrograms > 0) robot.Ipo2.Program(0).fileName = newIpoFilenameLogic;
                        robot.Ipo2.RemoveAllPrograms();
                        // Loading is skipped for an empty name, which leaves Ipo2 with no program.
                        if (textBoxProgramFileLogic.Length > 0) robot.LoadLogicProgram(newIpoFilenameLogic);
                    }


                    // set override, if invalid (=null), then current value is kept
                    robot.SetOverride(tbProgramOverride.Value ?? robot.GetOverride());

                    // set replay mode
                    robot.Ipo.SetReplayMode((rbReplayModeRepeat.IsChecked??false)?ReplayMode.Repeat:ReplayMode.Single);
                }
                else
                {
                    // robot not valid
                    log.Warn("Configuration: Could not save program configuration, no active robot");
                }
            }
        }

        private void ApplyTool()
        {
            // Runs only after InitTool has filled the tool combo box.
            if (toolInitialized)
            {
                // Uses the same first-flagged-robot search as InitTool, so both methods target the
                // same scene element.
                int robotInSceneNr = -1;
                for (int i = 0; i < SceneManager.Instance.sceneElements.Count; i++)
                {
                    if (SceneManager.Instance.sceneElements[i].flagIsRobot)
                    {
                        robotInSceneNr = i;
                        break;
                    }
                }
                // Apply changes
                if (robotInSceneNr != -1)
                {
                    // Robot in scene
                    string newToolTypeFile = cbToolType.Text;
                    // The "none" choice is stored as an empty initialTool; InitTool later maps
                    // that empty name back to index 0.
                    if (newToolTypeFile == "none") newToolTypeFile = "";
                    SceneManager.Instance.sceneElements[robotInSceneNr].initialTool = newToolTypeFile;

                    // The blackboard tool name is updated even for "none", while the attach steps
                    // below run only for a non-empty name.
                    int robotNr = Blackboard.Instance.ActiveRobot;
                    if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
                    {
                        var robot = KinematicsManager.Instance.Robot(robotNr);
                        // update blackboard
                        Blackboard.Instance.toolNames[robotNr] = newToolTypeFile;

                        // set tool
                        if (newToolTypeFile.Length > 0)
                        {
                            // set changes - use fullpath name for loading
                            string name = "", fileName = "";
                            Vector3 toolPos = new Vector3(), toolOri = new Vector3();
                            bool flipToolMesh = false;
                            // GetToolInfo fills the display name, mesh file, position, orientation
                            // and mesh flip flag through ref parameters from the chosen tool file;
                            // the hardware, scene and kinematic steps below all use these values.
                            robot.kinematic.tool.GetToolInfo(newToolTypeFile, ref name, ref fileName, ref toolPos, ref toolOri, ref flipToolMesh);

                            // update hardware tool
                            robot.AttachTool();
                            robot.HardwareInterface.InitTool();

                            // update visual
                            SceneManager.Instance.AttachToolToRobot(robotNr, "", toolPos, toolOri, fileName, name);
                            // The scene element used here is index robotNr * 2, e.g. robot 1 uses
                            // element 2, which is computed separately from robotInSceneNr found
                            // above.
                            SceneManager.Instance.sceneElements[robotNr * 2].vis.FlipMeshesTool(flipToolMesh);
                            // The kinematic tool gets the same position and orientation as the
                            // scene, and toolAttached is then set to true.
                            robot.kinematic.tool.ToolInit(toolPos, toolOri);
                            robot.kinematic.toolAttached = true;

                            // link scene
                            SceneManager.Instance.sceneElements[robotNr * 2].vis.toolLink = robot.kinematic.tool;
                        }
                    }
                }
                else
                {
                    // no robot in scene
                    log.Error("Configuration: Could not get tool information, no robot in scene");
                }
            }
        }

        private void ApplyIO(HardwareProtocolCRIClient remoteInterface)
        {

            // Runs only after InitIO has created the signal textboxes and filled the name boxes.
            if (ioInitilized)
            {
                // The rail module count (0 to 3, or -1 with nothing selected) and the base I/O
                // option are stored before the robot check, so they are saved even without a valid
                // robot; a null checkbox state counts as true.
                int drm = cbRailModulesNum.SelectedIndex;
                Blackboard.Instance.InteractionElementBaseDIO = cbBaseDIO.IsChecked ?? true;
                Blackboard.Instance.nrOfDINRailDigitalIOModules = drm;


                int robotNr = Blackboard.Instance.ActiveRobot;
                if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
                {
                    RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

                    #region DIO

                    // One type byte per rail module slot, 0 for an absent module; e.g. two modules
                    // give {0x70, 0x80, 0}; slots of DINRailDigitalIOModuleCANIDs above the count
                    // keep their earlier values.
                    byte[] modulesTypeArray = new byte[] { 0, 0, 0 };

                    if (drm >= 1)
                    {

                        // The same byte goes into the Blackboard slot and into the type array that
                        // is sent to the hardware interfaces below.
                        Blackboard.Instance.DINRailDigitalIOModuleCANIDs[0] = (byte)0x70;
                        modulesTypeArray[0] = (byte)0x70;


                        // Module 1 owns ports 20–26; its names are written from the boxes, or
                        // cleared with null in the else branch when fewer modules are selected.
                        robot.SetOutputPortName(20, tbDOut20Name.Text);
                        robot.SetOutputPortName(21, tbDOut21Name.Text);
                        robot.SetOutputPortName(22, tbDOut22Name.Text);
                        robot.SetOutputPortName(23, tbDOut23Name.Text);
                        robot.SetOutputPortName(24, tbDOut24Name.Text);
                        robot.SetOutputPortName(25, tbDOut25Name.Text);
                        robot.SetOutputPortName(26, tbDOut26Name.Text);
                        robot.SetInputPortName(20, tbDIn20Name.Text);
                        robot.SetInputPortName(21, tbDIn21Name.Text);
                        robot.SetInputPortName(22, tbDIn22Name.Text);
                        robot.SetInputPortName(23, tbDIn23Name.Text);
                        robot.SetInputPortName(24, tbDIn24Name.Text);
                        robot.SetInputPortName(25, tbDIn25Name.Text);
                        robot.SetInputPortName(26, tbDIn26Name.Text);
                    }
                    else
                    {
                        // remove names
                        robot.SetOutputPortName(20, null);
                        robot.SetOutputPortName(21, null);
                        robot.SetOutputPortName(22, null);
                        robot.SetOutputPortName(23, null);
                        robot.SetOutputPortName(24, null);
                        robot.SetOutputPortName(25, null);
                        robot.SetOutputPortName(26, null);
                        robot.SetInputPortName(20, null);
                        robot.SetInputPortName(21, null);
                        robot.SetInputPortName(22, null);
                        robot.SetInputPortName(23, null);
                        robot.SetInputPortName(24, null);
                        robot.SetInputPortName(25, null);
                        robot.SetInputPortName(26, null);
                    }

                    if (drm >= 2)
                    {
                        Blackboard.Instance.DINRailDigitalIOModuleCANIDs[1] = (byte)0x80;
                        modulesTypeArray[1] = (byte)0x80;

                        // Module 2 owns ports 30–36 and follows the same write-or-clear rule,
                        // based on a count of at least 2.
                        robot.SetOutputPortName(30, tbDOut30Name.Text);
                        robot.SetOutputPortName(31, tbDOut31Name.Text);
                        robot.SetOutputPortName(32, tbDOut32Name.Text);
                        robot.SetOutputPortName(33, tbDOut33Name.Text);
                        robot.SetOutputPortName(34, tbDOut34Name.Text);
                        robot.SetOutputPortName(35, tbDOut35Name.Text);
                        robot.SetOutputPortName(36, tbDOut36Name.Text);
                        robot.SetInputPortName(30, tbDIn30Name.Text);
                        robot.SetInputPortName(31, tbDIn31Name.Text);
                        robot.SetInputPortName(32, tbDIn32Name.Text);
                        robot.SetInputPortName(33, tbDIn33Name.Text);
                        robot.SetInputPortName(34, tbDIn34Name.Text);
                        robot.SetInputPortName(35, tbDIn35Name.Text);
                        robot.SetInputPortName(36, tbDIn36Name.Text);
                    }
                    else
                    {
                        robot.SetOutputPortName(30, null);
                        robot.SetOutputPortName(31, null);
                        robot.SetOutputPortName(32, null);
                        robot.SetOutputPortName(33, null);
                        robot.SetOutputPortName(34, null);
                        robot.SetOutputPortName(35, null);
                        robot.SetOutputPortName(36, null);
                        robot.SetInputPortName(30, null);
                        robot.SetInputPortName(31, null);
                        robot.SetInputPortName(32, null);
                        robot.SetInputPortName(33, null);
                        robot.SetInputPortName(34, null);
                        robot.SetInputPortName(35, null);
                        robot.SetInputPortName(36, null);
                    }

                    if (drm >= 3)
                    {
                        Blackboard.Instance.DINRailDigitalIOModuleCANIDs[2] = (byte)0x90;
                        modulesTypeArray[2] = (byte)0x90;

                        // Module 3 owns ports 40–46 and follows the same rule, based on a count of
                        // 3.
                        robot.SetOutputPortName(40, tbDOut40Name.Text);
                        robot.SetOutputPortName(41, tbDOut41Name.Text);
                        robot.SetOutputPortName(42, tbDOut42Name.Text);
                        robot.SetOutputPortName(43, tbDOut43Name.Text);
                        robot.SetOutputPortName(44, tbDOut44Name.Text);
                        robot.SetOutputPortName(45, tbDOut45Name.Text);
                        robot.SetOutputPortName(46, tbDOut46Name.Text);
                        robot.SetInputPortName(40, tbDIn40Name.Text);
                        robot.SetInputPortName(41, tbDIn41Name.Text);
                        robot.SetInputPortName(42, tbDIn42Name.Text);
                        robot.SetInputPortName(43, tbDIn43Name.Text);
                        robot.SetInputPortName(44, tbDIn44Name.Text);
                        robot.SetInputPortName(45, tbDIn45Name.Text);
                        robot.SetInputPortName(46, tbDIn46Name.Text);
                    }
                    else
                    {
                        robot.SetOutputPortName(40, null);
                        robot.SetOutputPortName(41, null);
                        robot.SetOutputPortName(42, null);
                        robot.SetOutputPortName(43, null);
                        robot.SetOutputPortName(44, null);
                        robot.SetOutputPortName(45, null);
                        robot.SetOutputPortName(46, null);
                        robot.SetInputPortName(40, null);
                        robot.SetInputPortName(41, null);
                        robot.SetInputPortName(42, null);
                        robot.SetInputPortName(43, null);
                        robot.SetInputPortName(44, null);
                        robot.SetInputPortName(45, null);
                        robot.SetInputPortName(46, null);
                    }

                    // The direct interface always gets the module array; the remote client gets it
                    // first, but only when Apply kept it after the protocol version check.
                    HardwareProtocol hardInt = robot.HardwareInterfaceDirect;

                    if (remoteInterface != null)
                    {
                        remoteInterface.SetDIOModules(modulesTypeArray);
                    }
                    hardInt.SetDIOModules(modulesTypeArray);

                    // Reads back the Blackboard value stored at the start of this method, so the
                    // base port names are written or cleared to match the checkbox.
                    if(Blackboard.Instance.InteractionElementBaseDIO)
                    { 
                        robot.SetOutputPortName(0, tbDOut0Name.Text);
                        robot.SetOutputPortName(1, tbDOut1Name.Text);
                        robot.SetOutputPortName(2, tbDOut2Name.Text);
                        robot.SetOutputPortName(3, tbDOut3Name.Text);
                        robot.SetOutputPortName(10, tbDOut10Name.Text);
                        robot.SetOutputPortName(11, tbDOut11Name.Text);
                        robot.SetInputPortName(0, tbDIn0Name.Text);
                        robot.SetInputPortName(1, tbDIn1Name.Text);
                        robot.SetInputPortName(2, tbDIn2Name.Text);
                        robot.SetInputPortName(3, tbDIn3Name.Text);
                    }
                    else
                    {
                        robot.SetOutputPortName(0, null);
                        robot.SetOutputPortName(1, null);
                        robot.SetOutputPortName(2, null);
                        robot.SetOutputPortName(3, null);
                        robot.SetOutputPortName(10, null);
                        robot.SetOutputPortName(11, null);
                        robot.SetInputPortName(0, null);
                        robot.SetInputPortName(1, null);
                        robot.SetInputPortName(2, null);
                        robot.SetInputPortName(3, null);
                    }

                    #endregion
                }
                else
                {
                    // robot not valid
                    log.Warn("Configuration: Could not save DIO names: No robot");


                }

                #region GSig
                // Names are written for channels below the chosen count and cleared with null for
                // the rest, e.g. ChannelCount 8 with Value 3 names channels 0–2 and clears 3–7;
                // this block runs even without a valid robot.
                int maxChannelCount = GlobalSignalsSingleton.ChannelCount;
                int cntSigNames = tbGSigCnt.Value ?? 0;

                // update textboxes and labels
                for (int i = 0; i < maxChannelCount; i++)
                {
                    if (i < cntSigNames)
                    {
                        // Update
                        GlobalSignalsSingleton.Instance.SetSignalName(i, GSigTextBoxes[i].Text);
                    }
                    else
                    {
                        // Remove
                        GlobalSignalsSingleton.Instance.SetSignalName(i, null);
                    }
                }
                #endregion

            }
        }



        private void ApplyVirtualBox()
        {
            bool valid = true;

            // Runs only after InitVirtualBox has filled the six bound boxes.
            if (virtualBoxInitialized)
            {
                int robotNr = Blackboard.Instance.ActiveRobot;
                if (KinematicsManager.Instance.IsValidRobotNr(robotNr))
                {
                    RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

                    // The enable flag is stored before parsing, independently of whether the
                    // bounds parse.
                    robot.kinematic.flagVirtualBoxActive = cbVirtualBox.IsChecked ?? false;


                    // parse box boundaries, check if valid since it only contains numbers

                    // use bitwise & to invoke both parse functions!
                    float xMax, yMax, zMax, xMin, yMin, zMin;
                    // The non-short-circuit & makes all six TryParse calls run, so every out
                    // variable is definitely assigned as C# requires before the assignments below;
                    // if any one fails, none of the bounds change, e.g. "12a" in XMax keeps all
                    // six old values.
                    if (!(valid &
                        float.TryParse(tbVBoxXMax.Text, out xMax) &
                        float.TryParse(tbVBoxYMax.Text, out yMax) &
                        float.TryParse(tbVBoxZMax.Text, out zMax) &
                        float.TryParse(tbVBoxXMin.Text, out xMin) &
                        float.TryParse(tbVBoxYMin.Text, out yMin) &
                        float.TryParse(tbVBoxZMin.Text, out zMin)))
                    {
                        // By this point the flag is already stored on the robot; only the
                        // error is logged.
                        log.Error("Configuration: VirtualBox: Could not parse number(s)");
                        return;

                    }
                    // All six bounds are replaced together, only after every one of them has
                    // parsed.
                    robot.kinematic.virtualBoxMax.x = xMax;
                    robot.kinematic.virtualBoxMax.y = yMax;
                    robot.kinematic.virtualBoxMax.z = zMax;
                    robot.kinematic.virtualBoxMin.x = xMin;
                    robot.kinematic.virtualBoxMin.y = yMin;
                    robot.kinematic.virtualBoxMin.z = zMin;

                }
                else
                {
                    // robot not valid
                    log.Error("Configuration: Could not save virtual box: no robot");
                }
            }
        }

        private void ApplyExternalAxes()
        {
            if (externalAxesInitialized)
            {
            }
        }

        /// <summary>
        /// Rebuilds the grid whenever the signal count changes; UpdateGSig indexes the control
        /// lists up to the new Value, so it relies on InitIO having filled them.
        /// </summary>
        private void GSigCnt_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // update textbox numbers
            UpdateGSig();
        }
    }
}
