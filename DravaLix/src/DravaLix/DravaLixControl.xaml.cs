/*
 * Connects a WPF ribbon, status bar and joystick to the robots held by KinematicsManager. User and
 * joystick actions act on the robot that Blackboard.Instance.ActiveRobot names, each first checked
 * with IsValidRobotNr, and robot, Blackboard and SceneManager change events redraw the matching
 * widgets. Each Update* method runs its Invoke* partner at once on the UI thread, or queues it
 * with Dispatcher.BeginInvoke from any other thread. InitializeProject must run after construction
 * to read start-up settings and open a project. The program editor window reports back through two
 * callbacks, which reload programs or set the start command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using log4net;
using System.Windows.Input;
using Fluent;
using System.Xml;
using Scene;
using DravaLix.PkgTextEdit;
using DataTypes;
using Hardware;
using Microsoft.Win32;
using DravaLix.PkgUserInterface;
using System.Reflection;
using Kinematic;
using Programs;

namespace DravaLix
{
    public partial class DravaLixControl : System.Windows.Controls.UserControl
    {
        #region Attributes

        /// <summary>
        /// Shared logger named after this class; every instance writes through it.
        /// </summary>
        private static readonly ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created with the control; its PositionUpdated and ConnectedChanged events drive jogging,
        /// tool toggling, motion type cycling and override steps, and ConnectGamepadButton_Click
        /// toggles its connection.
        /// </summary>
        private Joystick m_Joystick = new Joystick();

        /// <summary>
        /// One editor window for the control's lifetime; EditButton_Clicked shows or reactivates it
        /// instead of creating another, and UpdateProgramEditor pushes the current command into it.
        /// </summary>
        private ProgramEditor m_ProgramEditor = null;
        /// <summary>
        /// Static so that the static BackstageOpen can reach a Backstage; every constructor
        /// overwrites it, so the most recently built control owns it, and it stays null until a
        /// constructor has run.
        /// </summary>
        private static Fluent.Backstage backstage = null;

        #endregion Attributes

        #region Constructor

        /// <summary>
        /// Joystick and editor handlers are attached before InitializeComponent, while every
        /// Update* call below writes to named XAML elements and so needs InitializeComponent to
        /// have run first.
        /// </summary>
        public DravaLixControl()
        {
            m_Joystick.PositionUpdated += new ChangedHandler(Joystick_PositionUpdated);
            m_Joystick.ConnectedChanged += new ChangedHandler(Joystick_ConnectedChanged);

            m_ProgramEditor = new ProgramEditor();
            m_ProgramEditor.SetCmdCallbackEvent += new ProgramEditor.SetCommandCallback(ProgramEditor_SetCmdCallbackEvent);
            m_ProgramEditor.SyncCallbackEvent += new ProgramEditor.SyncCallback(ProgramEditor_SyncCallbackEvent);

            InitializeComponent();
            // Passing false keeps a missing gamepad silent at startup; an exception thrown while
            // connecting still opens an error box.
            ConnectJoystick(false);
            // At this point ActiveRobot may not name a valid robot, in which case the Invoke
            // methods return early or show their "not available" texts.
            UpdateConnection();
            UpdatePreferences();
            UpdateController();
            UpdateExpertStuff();
            OnLeftClickFuncChanged();

            // The motion tab is selected from the ribbon's Loaded handler, once the ribbon exists
            // in the visual tree.
            RibbonBar.Loaded += RibbonBar_Loaded;

            // Handlers for most of these events ignore robot numbers other than
            // Blackboard.Instance.ActiveRobot. The exceptions are OnConnectionChanged and
            // OnHardwareInterfaceChanged, which redraw the controller label for any robot, and the
            // two parameter file handlers, which report for any robot.
            KinematicsManager.Instance.OverrideChanged += new RobotChangedHandler(OnOverrideChanged);
            KinematicsManager.Instance.MotionTypeChanged += new RobotChangedHandler(OnMotionTypeChanged);
            KinematicsManager.Instance.ConnectionChanged += new RobotChangedHandler(OnConnectionChanged);
            KinematicsManager.Instance.MotionEnabledChanged += new RobotChangedHandler(OnMotionEnabledChanged);
            KinematicsManager.Instance.ReplayModeChanged += new RobotChangedHandler(OnReplayModeChanged);
            KinematicsManager.Instance.ActiveProgramChanged += new RobotChangedHandler(OnActiveProgramChanged);
            KinematicsManager.Instance.ProgramListChanged += new RobotChangedHandler(OnProgramListChanged);
            KinematicsManager.Instance.RunStateChanged += new RobotChangedHandler(OnRunStateChanged);
            KinematicsManager.Instance.CommandListChanged += new RobotChangedHandler(OnCommandListChanged);
            KinematicsManager.Instance.CurrentCommandNrChanged += new RobotChangedHandler(OnCurrentCommandNrChanged);
            KinematicsManager.Instance.ErrorMessageChanged += new RobotChangedHandler(OnErrorMessageChanged);
            KinematicsManager.Instance.ParameterFileWritten += new RobotParameterFileWrittenHandler(OnParameterFileWritten);
            KinematicsManager.Instance.ParameterFileError += new RobotParameterFileErrorHandler(OnParameterFileError);
            KinematicsManager.Instance.ActiveProgramNameChanged += new RobotChangedHandler(OnActiveProgramNameChanged);
            KinematicsManager.Instance.NumberOfCommandsChanged += new RobotChangedHandler(OnNumberOfCommandsChanged);
            KinematicsManager.Instance.IsRunStateAwareChanged += new RobotChangedHandler(OnIsRunStateAwareChanged);
            KinematicsManager.Instance.HardwareInterfaceChanged += new RobotChangedHandler(OnHardwareInterfaceChanged);

            // SelectedRobotChanged and ActiveRobotChanged redraw the same widgets, except that
            // only ActiveRobotChanged also redraws the controller label.
            Blackboard.Instance.SelectedRobotChanged += new ChangedHandler(OnSelectedRobotChanged);
            Blackboard.Instance.ActiveRobotChanged += new ChangedHandler(OnActiveRobotChanged);
            Blackboard.Instance.ExpertModeChanged += OnExpertModeChanged;

            SceneManager.Instance.ShowCollisionShapesChanged += new ChangedHandler(OnShowCollisionShapesChanged);
            SceneManager.Instance.ShowSelectionChanged += new ChangedHandler(OnShowSelectionChanged);
            SceneManager.Instance.ShowTrailChanged += new ChangedHandler(OnShowTrailChanged);

            SceneManager.Instance.HelpButtonClicked += new ChangedHandler(OnHelpButtonClicked);

            // The four navigation toggles follow SceneManager.LeftClickFunc through this event, so
            // a click on one of them is reflected only once the scene reports the change.
            SceneManager.Instance.LeftClickFuncChanged += new ChangedHandler(OnLeftClickFuncChanged);

            // These buttons are collapsed after UpdateExpertStuff has already run, so they stay
            // hidden until an ExpertModeChanged event arrives with expert mode on.
            RemoteButton.Visibility = Visibility.Collapsed;
            UploadButton.Visibility = Visibility.Collapsed;

            this.Unloaded += new RoutedEventHandler(OnUnloaded);
            this.Loaded += new RoutedEventHandler(OnLoaded);
            // Publishes this instance's Backstage for BackstageOpen.
            DravaLixControl.backstage = this.Backstage;
        }

        /// <summary>
        /// Expert mode only controls whether the Remote and Upload buttons are visible.
        /// </summary>
        private void OnExpertModeChanged()
        {
            UpdateExpertStuff();
        }

        /// <summary>
        /// ShowDialog blocks until the help window closes; with MainWindow as owner the help window
        /// stays above the main window.
        /// </summary>
        private void InvokeShowHelp()
        {
            Window helpWindow = new HelpWindow();
            helpWindow.Owner = MainWindow.Instance;
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// WPF windows must be created on the dispatcher thread, so a call from another thread is
        /// queued with BeginInvoke and returns before the window opens.
        /// </summary>
        private void ShowHelp()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeShowHelp));
                return;
            }
            InvokeShowHelp();
        }

        private void OnHelpButtonClicked()
        {
            ShowHelp();
        }

        /// <summary>
        /// Rereads the two texts that embed the software name; all other messages go through
        /// App.LoadString each time they are built, so they pick up the current culture on their
        /// next update.
        /// </summary>
        public void UpdateCulture()
        {
            WelcomeText.Text = App.LoadString("WelcomeText", App.SWName);
            AboutButton.Header = App.LoadString("AboutButtonHeader", App.SWNameShort);
        }

        /// <summary>
        /// Not filtered by robot number: a change on any robot redraws the label from the active
        /// robot's interface.
        /// </summary>
        private void OnHardwareInterfaceChanged(int robotNr)
        {
            UpdateController();
        }

        /// <summary>
        /// Acts only when the number is the active robot and still valid. The program name is
        /// redrawn only when the robot is now run-state aware, while the run state, the current
        /// command and the controller label are redrawn either way.
        /// </summary>
        private void OnIsRunStateAwareChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot && KinematicsManager.Instance.IsValidRobotNr(robotNr))
            {
                if (KinematicsManager.Instance.Robot(robotNr).IsRunStateAware)
                {
                    UpdateActiveProgram();
                }
                UpdateRunState();
                UpdateCurrentCommand();
                UpdateController();
            }
        }

        /// <summary>
        /// The command count is part of the "current of total" label, so only that label and the
        /// editor position are redrawn.
        /// </summary>
        private void OnNumberOfCommandsChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateCurrentCommand();
            }
        }

        private void OnActiveProgramNameChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateActiveProgram();
            }
        }

        private void OnRemoteReplayModeChanged()
        {
            UpdateReplayMode();
        }

        private void OnRemoteRunStateChanged()
        {
            UpdateRunState();
        }

        private void OnRemoteProgramNameChanged()
        {
            UpdateActiveProgram();
        }

        private void OnRemoteProgramLengthChanged()
        {
            UpdateCurrentCommand();
        }

        private void OnRemoteCurrentCommandChanged()
        {
            UpdateCurrentCommand();
        }

        /// <summary>
        /// Both the button redraw and the status messages marshal to the UI thread themselves, so
        /// this handler may be raised from any thread.
        /// </summary>
        private void Joystick_ConnectedChanged()
        {
            UpdateJoystickButton();
            if (m_Joystick.Connected2Joystick)
            {
                SetInformationStatus(App.LoadString("JoystickConnectedMsg"));
            }
            else
            {
                SetInformationStatus(App.LoadString("JoystickDisconnectedMsg"));
            }
        }

        /// <summary>
        /// Runs on each joystick position update and does nothing while GetConnectionStatus is
        /// false. It reads both jog vectors, handles the four buttons below in a fixed order and
        /// then publishes the vectors to Blackboard.
        /// </summary>
        private void Joystick_PositionUpdated()
        {
            if (m_Joystick.GetConnectionStatus() == true)
            {
                double[] jVal;
                double[] cVal;
                // Buffers of 9 joint values and 6 Cartesian values are passed by reference to the
                // joystick getters.
                jVal = new double[9];
                cVal = new double[6];

                m_Joystick.GetValuesCart(ref cVal);
                m_Joystick.GetValuesJoint(ref jVal);

                // Button 1 toggles the tool with 50 as the threshold: a CurrentState below 50
                // requests 100 and anything from 50 up requests 0, so 30 becomes 100 and 75
                // becomes 0.
                if (m_Joystick.GetEdgeButton(1))
                {
                    // change tool status
                    if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
                    {
                        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.CurrentState < 50)
                        {
                            KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 100;
                        }
                        else
                        {
                            KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 0;
                        }
                    }
                }

                // Button 5 cycles the motion type. Joint goes to CartBase and Platform goes to
                // Joint, while any other mode goes to Platform if the platform kinematic is
                // initialized and to Joint otherwise. With a platform the cycle is Joint,
                // CartBase, Platform, Joint; without one it is Joint, CartBase, Joint.
                if (m_Joystick.GetEdgeButton(5))
                {
                    if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
                    {
                        // change motion type
                        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMode() == MotionType.Joint)
                        {
                            ChangeMotionType(MotionType.CartBase);
                        }
                        else
                        {
                            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMode() == MotionType.Platform)
                            {
                                ChangeMotionType(MotionType.Joint);
                            }
                            else
                            {
                                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).platformKinematic.IsInitialized)
                                {
                                    ChangeMotionType(MotionType.Platform);
                                }
                                else
                                {
                                    ChangeMotionType(MotionType.Joint);
                                }
                            }
                        }
                    }
                }

                // Buttons 11 and 10 reuse the ribbon's override handlers, so joystick steps follow
                // the same step table. The checks against 100 and 0 skip the call when the
                // override is already at a limit, which also avoids a status message for an
                // unchanged value.
                if (m_Joystick.GetEdgeButton(11))
                {
                    // increase override
                    if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
                    {
                        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOverride() < 100)
                        {
                            OverrideIncrease_Clicked(this, new RoutedEventArgs());
                        }
                    }
                }
                if (m_Joystick.GetEdgeButton(10))
                {
                    // decrease override
                    if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
                    {
                        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOverride() > 0)
                        {
                            OverrideDecrease_Clicked(this, new RoutedEventArgs());
                        }
                    }
                }

                // The jog vectors are published on every connected update, including updates where
                // a button was handled, so Blackboard holds the latest stick values.
                Blackboard.Instance.SetJogValuesCart(cVal);
                Blackboard.Instance.SetJogValuesJoint(jVal);
            }
        }

        /// <summary>
        /// Each of the three scene display flags resyncs all three toggle buttons through
        /// UpdatePreferences.
        /// </summary>
        private void OnShowTrailChanged()
        {
            UpdatePreferences();
        }

        private void OnShowSelectionChanged()
        {
            UpdatePreferences();
        }

        private void OnShowCollisionShapesChanged()
        {
            UpdatePreferences();
        }

        /// <summary>
        /// Parameter file results are reported in the status bar for any robot number, not only for
        /// the active robot.
        /// </summary>
        private void OnParameterFileError(int robotNr, String fileName, String errorMsg)
        {
            SetErrorStatus(App.LoadString("FailedSaveParametersMsg", fileName, errorMsg));
        }

        private void OnParameterFileWritten(int robotNr, String fileName)
        {
            SetSuccessStatus(App.LoadString("SavedParametersMsg", fileName));
        }

        /// <summary>
        /// Error messages are shown through the connection widgets, so only a change on the active
        /// robot redraws them.
        /// </summary>
        private void OnErrorMessageChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateConnection();
            }
        }

        /// <summary>
        /// Reads start-up settings from BELBEFENFrontend.xml in the root directory, opens the
        /// project named there, and marks the main window as loaded whether or not any of this
        /// succeeded.
        /// </summary>
        public void InitializeProject()
        {
            // From here on the main window owns the editor; EditButton_Clicked may later set the
            // window that hosts this control as its owner.
            m_ProgramEditor.Owner = MainWindow.Instance;

            // Opens the third bottom tab, since SelectedIndex counts from zero.
            BottomTabs.SelectedIndex = 2;

            // read xml file BELBEFENFrontend.xml
            String project = "";
            // A missing file, malformed XML or an attribute rejected by Boolean.Parse or
            // Int32.Parse all land in the catch below. Settings applied before the failure stay,
            // later elements are skipped, and project keeps whatever value was read before the
            // failure.
            try
            {
                using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(Path.Combine(Blackboard.Instance.RootDirectory, "BELBEFENFrontend.xml")))
                {
                    // With no resolver, the reader does not fetch external entities or DTD
                    // references.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            // StartsWith matches every element whose name begins with "StartUp",
                            // and each match overwrites project and the start screen flag, so the
                            // last one read wins. A missing Project attribute yields "", which
                            // later selects the no-project branch.
                            if (reader.Name.StartsWith("StartUp"))
                            {
                                project = reader.GetAttribute("Project") ?? "";
                                string StartScreen = reader.GetAttribute("StartScreen");
                                if (StartScreen != null)
                                {
                                    // Boolean.Parse accepts only "True" or "False" in any letter
                                    // case, with optional surrounding whitespace; a value such as
                                    // "1" or "yes" throws into the catch.
                                    this.StartScreen.IsOpen = Boolean.Parse(StartScreen);
                                }
                                else
                                {
                                    // When the attribute is absent, the start screen opens.
                                    this.StartScreen.IsOpen = true;
                                }
                                m_Log.Info(App.LoadString("StartScreenLog", this.StartScreen.IsOpen ? App.LoadString("EnabledText") : App.LoadString("DisabledText")));
                            }

                            if (reader.Name == "Graphics")
                            {
                                // The defaults of 4 for AntiAliasing and 15 for FPS apply only
                                // when a Graphics element exists but lacks the attribute. If no
                                // Graphics element is present, these SceneManager properties are
                                // not set here. Both values are parsed with the invariant culture,
                                // so "8" gives 8.
                                string AntiAliasing = reader.GetAttribute("AntiAliasing");
                                if( AntiAliasing != null)
                                {
                                    SceneManager.Instance.AntiAliasing = Int32.Parse(AntiAliasing, CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    SceneManager.Instance.AntiAliasing = 4;
                                }

                                string FPS = reader.GetAttribute("FPS");
                                if (FPS != null)
                                {
                                    SceneManager.Instance.FPS = Int32.Parse(FPS, CultureInfo.InvariantCulture); ;
                                }
                                else
                                {
                                    SceneManager.Instance.FPS = 15;
                                }

                                m_Log.Info(App.LoadString("AntiAliasingLog", SceneManager.Instance.AntiAliasing.ToString()));
                            }

                            if (reader.Name == "Program")
                            {
                                // ExpertMode changes only when the attribute is present; otherwise
                                // Blackboard keeps and logs its current value.
                                string expert = reader.GetAttribute("ExpertMode");
                                if (expert != null)
                                {
                                    Blackboard.Instance.ExpertMode = Boolean.Parse(expert);
                                }
                                m_Log.Info(App.LoadString("ExpertModeLog", Blackboard.Instance.ExpertMode ? App.LoadString("EnabledText") : App.LoadString("DisabledText")));
                            }
                        }
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // A read error is only logged and startup continues. A broken or missing file
                // therefore leads to the no-project branch, unless a Project attribute was read
                // before the failure.
                m_Log.Error(App.LoadString("FailedReadFile", "BELBEFENFrontend.xml", ex.Message));
            }

            // OpenProject does its own full refresh. Without a project the same refresh runs here,
            // so the ribbon reflects whatever robots exist and a warning says that no project is
            // loaded.
            if (project != "")
            {
                OpenProject(project);
            }
            else
            {

                UpdateMotionType();
                UpdateReplayMode();
                UpdateOverride();
                UpdateWindowHeader();
                UpdateActiveProgram();
                UpdateRunState();
                UpdateCurrentCommand();
                UpdateController();
                // On the UI thread this message comes last, so it replaces the messages that
                // UpdateMotionType and UpdateReplayMode also write to the status bar.
                SetWarningStatus(App.LoadString("NoProjectMsg"));
            }

            // Set after either branch, including after a read error.
            MainWindow.Instance.FinishedLoading = true;
        }

        /// <summary>
        /// Only visibility changes here; whether the two buttons are enabled is decided separately
        /// by InvokeUpdateConnection.
        /// </summary>
        private void InvokeUpdateExpertStuff()
        {
            if (Blackboard.Instance.ExpertMode)
            {
                RemoteButton.Visibility = Visibility.Visible;
                UploadButton.Visibility = Visibility.Visible;
            }
            else
            {
                RemoteButton.Visibility = Visibility.Collapsed;
                UploadButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This marshalling pattern is shared by every Update* and Set*Status method. CheckAccess
        /// is true only on the control's dispatcher thread, and from any other thread BeginInvoke
        /// queues the Invoke method and returns at once. The widgets then change later in queue
        /// order, so callers must not expect them to be updated when the call returns.
        /// </summary>
        private void UpdateExpertStuff()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateExpertStuff));
                return;
            }
            InvokeUpdateExpertStuff();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Receives file names from the program editor. KinematicsManager.StopExecution runs first,
        /// and then each program slot j of the active robot is reloaded from every name that
        /// matches it. A null, empty or "n/a" name stands for Programs/autoGen.xml under
        /// DataDirectory, and a slot holding "n/a" counts as a match when it is slot 0. Afterwards
        /// the programs go to a remote controller without asking, all robots get a test run, and
        /// the status bar reports the sync.
        /// </summary>
        void ProgramEditor_SyncCallbackEvent(IEnumerable<string> fn)
        {
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
                return;
            KinematicsManager.Instance.StopExecution();
            // cnt is read once, so the loop uses the slot count from before any reload.
            int cnt = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.CountPrograms;
            for (int j = 0; j < cnt; j++)
            {
                string loaded = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.Program(j).fileName;

                foreach (var myFn1 in fn)
                {
                    var myFn = myFn1;
                    // For example, with fn holding "C:\Data\Programs\a.xml" and slot 1 holding the
                    // same path, slot 1 is reloaded. The match is exact, case-sensitive string
                    // equality, so "c:\data\programs\a.xml" would not match.
                    if (myFn == null || myFn.Length == 0 || myFn == "n/a")
                        myFn = Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "Programs"), "autoGen.xml");
                    if (myFn == loaded || (loaded == "n/a" && j == 0))
                    {
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).LoadProgram(j, myFn);
                    }
                }
            }
            // false skips the upload question, so every slot is sent to a connected remote
            // controller unless a placeholder name stops the upload loop.
            SyncProgramsToRemote(false);
            KinematicsManager.Instance.TestRunForAllRobots(true);
            m_Log.Info(App.LoadString("ProgramsSynchedLog"));

            SetInformationStatus(App.LoadString("ProgramsSynchedMsg"));
        }

        /// <summary>
        /// Receives a chosen start command from the editor. For each slot of the active robot whose
        /// file name equals fileName, the interpolator's start index is set to nr and logged. The
        /// editor is then told the current command whether or not any slot matched.
        /// </summary>
        void ProgramEditor_SetCmdCallbackEvent(string fileName, int nr)
        {
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
                return;
            for (int j = 0; j < KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.CountPrograms; j++)
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.Program(j).fileName == fileName)
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.SetStartIndex(nr);
                    m_Log.InfoFormat(App.LoadString("StartCommandLog", nr.ToString(), Blackboard.Instance.ActiveRobot.ToString()));
                }
            }
            m_ProgramEditor.SetCurrentCommand(fileName, nr);
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Every robot-dependent widget reads Blackboard.Instance.ActiveRobot, so all of them are
        /// redrawn.
        /// </summary>
        private void OnActiveRobotChanged()
        {
            UpdateMotionType();
            UpdateReplayMode();
            UpdateOverride();
            UpdateConnection();
            UpdateActiveProgram();
            UpdateCurrentCommand();
            UpdateRunState();
            UpdateController();
        }

        /// <summary>
        /// Only the "current of total" label and the editor position depend on the command number.
        /// </summary>
        private void OnCurrentCommandNrChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateCurrentCommand();
            }
        }

        private void OnCommandListChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateCurrentCommand();
            }
        }

        /// <summary>
        /// The status message is chosen from Ipo.RunState before the buttons are redrawn; a value
        /// other than the three listed cases gives no message but still redraws the buttons.
        /// </summary>
        private void OnRunStateChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
                    return;
                switch (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.RunState)
                {
                    case RunState.NotRunning:
                        SetInformationStatus(App.LoadString("ProgramStoppedMsg"));
                        break;
                    case RunState.Paused:
                        SetInformationStatus(App.LoadString("ProgramPausedMsg"));
                        break;
                    case RunState.Running:
                        SetInformationStatus(App.LoadString("ProgramStartedMsg"));
                        break;
                }
                UpdateRunState();
            }
        }

        /// <summary>
        /// A changed program list affects both the active program name and the command count.
        /// </summary>
        private void OnProgramListChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateActiveProgram();
                UpdateCurrentCommand();
            }
        }

        private void OnActiveProgramChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateActiveProgram();
            }
        }

        private void OnReplayModeChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateReplayMode();
            }
        }

        private void OnMotionEnabledChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateConnection();
                UpdateRunState();
            }
        }

        /// <summary>
        /// The connection widgets, run state, replay mode and command label are redrawn only for
        /// the active robot. The controller label is redrawn for any robot number.
        /// </summary>
        private void OnConnectionChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateConnection();
                UpdateRunState();
                UpdateReplayMode();
                UpdateCurrentCommand();
            }
            UpdateController();
        }

        private void OnMotionTypeChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateMotionType();
            }
        }

        /// <summary>
        /// Redraws from Blackboard.Instance.ActiveRobot, not from the selected robot number, and
        /// unlike OnActiveRobotChanged it leaves the controller label unchanged.
        /// </summary>
        private void OnSelectedRobotChanged()
        {
             UpdateMotionType();
             UpdateReplayMode();
             UpdateOverride();
             UpdateConnection();
             UpdateActiveProgram();
             UpdateCurrentCommand();
             UpdateRunState();
        }

        private void OnOverrideChanged(int robotNr)
        {
            if (robotNr == Blackboard.Instance.ActiveRobot)
            {
                UpdateOverride();
            }
        }

        /// <summary>
        /// Rebuilt on every read from the software name, the version and the file name part of the
        /// project path; for example, "C:\Data\Projects\cell.xml" contributes "cell.xml".
        /// </summary>
        public string WindowHeader
        {
            get
            {
                return App.LoadString("WindowHeader", App.SWName, App.SWVersion, Path.GetFileName(ProjectManager.Instance.filename));
            }
        }

        public delegate void WindowHeaderUpdatedandler();

        // event that is fired.
        public event WindowHeaderUpdatedandler WindowHeaderUpdated;

        /// <summary>
        /// The event is raised synchronously on the calling thread, and its subscribers read
        /// WindowHeader to get the new text.
        /// </summary>
        private void UpdateWindowHeader()
        {
            // check if event is currently being listened to
            if (WindowHeaderUpdated != null)
            {
                WindowHeaderUpdated();
            }
        }

        /// <summary>
        /// Lets Dispatcher.BeginInvoke pass the message string through to the status Invoke
        /// methods.
        /// </summary>
        private delegate void StatusInvoker(string msg);

        /// <summary>
        /// Parameterless delegate used to queue the Invoke refresh methods on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// All four status levels work the same way: the text replaces the previous message and a
        /// new BitmapImage is loaded from that level's pack URI for the icon. Whichever Set*Status
        /// call the UI thread processes last decides what is shown.
        /// </summary>
        private void InvokeSetSuccessStatus(string msg)
        {
            StatusBarText.Text = msg;
            BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/StatusBar/Success_16.png", UriKind.Absolute));
            StatusBarIcon.Source = image;
        }

        public void SetSuccessStatus(string msg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new StatusInvoker(InvokeSetSuccessStatus), msg);
                return;
            }
            InvokeSetSuccessStatus(msg);
        }

        private void InvokeSetErrorStatus(string msg)
        {
            StatusBarText.Text = msg;
            BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/StatusBar/Error_16.png", UriKind.Absolute));
            StatusBarIcon.Source = image;
        }

        public void SetErrorStatus(string msg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new StatusInvoker(InvokeSetErrorStatus), msg);
                return;
            }
            InvokeSetErrorStatus(msg);
        }

        private void InvokeSetWarningStatus(string msg)
        {
            StatusBarText.Text = msg;
            BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/StatusBar/Warning_16.png", UriKind.Absolute));
            StatusBarIcon.Source = image;
        }

        public void SetWarningStatus(string msg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new StatusInvoker(InvokeSetWarningStatus), msg);
                return;
            }
            InvokeSetWarningStatus(msg);
        }

        private void InvokeSetInformationStatus(string msg)
        {
            StatusBarText.Text = msg;
            BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/StatusBar/Information_16.png", UriKind.Absolute));
            StatusBarIcon.Source = image;
        }

        public void SetInformationStatus(string msg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new StatusInvoker(InvokeSetInformationStatus), msg);
                return;
            }
            InvokeSetInformationStatus(msg);
        }

        /// <summary>
        /// Robots are shut down before ProjectManager loads the file. On success the path is handed
        /// to ComCentral, and when at least one robot exists robot 0 becomes both active and
        /// selected and starts in Joint mode. On failure ActiveRobot is reset to 0 and the
        /// selection info is cleared, so widgets fall back to their not-available states wherever
        /// robot 0 is not valid.
        /// </summary>
        private void OpenProject(String projectFile)
        {
            // shutdown existing robots:
            KinematicsManager.Instance.ShutdownRobot();

            // Load project
            if (ProjectManager.Instance.OpenProject(projectFile) == true)
            {
                ComCentral.Instance.UpdateProjectInStartupXMLFile(projectFile);

                if (KinematicsManager.Instance.CountRobots > 0)
                {
                    KinematicsManager.Instance.Robot(0).LogRobotData();
                    // set current robot to robot 0
                    Blackboard.Instance.ActiveRobot = 0;
                    ChangeMotionType(MotionType.Joint);
                    Blackboard.Instance.SelectedRobotNr = 0;
                }

                // The same refresh runs in both branches, and the final status message comes last
                // so it replaces the motion type and replay mode messages written during the
                // refresh.
                UpdateMotionType();
                UpdateReplayMode();
                UpdateConnection();
                UpdateOverride();
                UpdateWindowHeader();
                UpdateActiveProgram();
                UpdateRunState();
                UpdateCurrentCommand();
                UpdateController();
                SetSuccessStatus(App.LoadString("LoadedProjectMsg", projectFile));
            }
            else
            {
                Blackboard.Instance.ActiveRobot = 0;
                Blackboard.Instance.ResetSelectionInfo();
                UpdateMotionType();
                UpdateReplayMode();
                UpdateConnection();
                UpdateOverride();
                UpdateWindowHeader();
                UpdateActiveProgram();
                UpdateRunState();
                UpdateCurrentCommand();
                UpdateController();
                SetErrorStatus(App.LoadString("FailedLoadProjectMsg", projectFile));
            }
        }


        /// <summary>
        /// WPF can raise Loaded more than once, and each time the motion tab is selected again.
        /// </summary>
        private void RibbonBar_Loaded(object sender, RoutedEventArgs e)
        {
            RibbonBar.SelectedTabItem = MotionRibbon;
		}

        /// <summary>
        /// Sets the enabled state and headers of the connection widgets for three cases. With no
        /// valid robot everything is off; with a connected robot most controls are on; with a valid
        /// but unconnected robot only Connect, Remote and the referencing tab stay usable.
        /// </summary>
        private void InvokeUpdateConnection()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                // No robot available:
                ReferencingTab.IsEnabled = false;
                SetZeroButton.IsEnabled = false;
                ConnectButton.IsEnabled = false;
                EnableButton.IsEnabled = false;
                ResetButton.IsEnabled = false;
                RemoteButton.IsEnabled = false;
                ConnectButton.Header = App.LoadString("ConnectButtonHeader");
                EnableButton.Header = App.LoadString("EnableButtonHeader");
                GetAmpConfigButton.IsEnabled = false;
                SetAmpConfigButton.IsEnabled = false;
                UploadButton.IsEnabled = false;
                RemoteProgramsButton.IsEnabled = false;
            }
            else
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected)
                {
                    // Robot is connected
                    ReferencingTab.IsEnabled = true;
                    SetZeroButton.IsEnabled = true;
                    ConnectButton.IsEnabled = true;
                    int errorID = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode();
                    String shortErrorMessage = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ShortErrorMessage;
                    if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.IsRemote)
                    {
                        // On a remote interface, either of these two short messages disables
                        // Enable and Reset while Connect still offers Disconnect.
                        if (shortErrorMessage == "Not connected" || shortErrorMessage == "Not_Connected")
                        {
                            EnableButton.IsEnabled = false;
                            ResetButton.IsEnabled = false;
                            ConnectButton.Header = App.LoadString("DisconnectButtonHeader");
                            EnableButton.Header = App.LoadString("EnableButtonHeader");
                        }
                        else
                        {
                            // Enable is available when the error code equals 4 or motion is
                            // already enabled, so the same button can also switch motion off; its
                            // header follows IsMotionEnabled.
                            EnableButton.IsEnabled = ((errorID == 4) || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsMotionEnabled);
                            ResetButton.IsEnabled = true;
                            ConnectButton.Header = App.LoadString("DisconnectButtonHeader");
                            EnableButton.Header = (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsMotionEnabled) ? App.LoadString("DisableButtonHeader") : App.LoadString("EnableButtonHeader");
                         }

                    }
                    else
                    {
                        EnableButton.IsEnabled = ((errorID == 4) || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsMotionEnabled);
                        ResetButton.IsEnabled = true;
                        ConnectButton.Header = App.LoadString("DisconnectButtonHeader");
                        EnableButton.Header = (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsMotionEnabled) ? App.LoadString("DisableButtonHeader") : App.LoadString("EnableButtonHeader");
                    }
                    // While connected, Remote is disabled, and Upload and RemotePrograms are
                    // enabled only for a remote interface; a local connection leaves both greyed
                    // out.
                    RemoteButton.IsEnabled = false;
                    GetAmpConfigButton.IsEnabled = true;
                    SetAmpConfigButton.IsEnabled = true;
                    UploadButton.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.IsRemote;
                    RemoteProgramsButton.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.IsRemote;
                }
                else
                {
                    // Robot is not connected
                    ReferencingTab.IsEnabled = true;
                    SetZeroButton.IsEnabled = false;
                    EnableButton.IsEnabled = false;
                    ResetButton.IsEnabled = false;
                    RemoteButton.IsEnabled = true;
                    ConnectButton.IsEnabled = true;
                    ConnectButton.Header = App.LoadString("ConnectButtonHeader");
                    EnableButton.Header = App.LoadString("EnableButtonHeader");
                    GetAmpConfigButton.IsEnabled = false;
                    SetAmpConfigButton.IsEnabled = false;
                    UploadButton.IsEnabled = false;
                    RemoteProgramsButton.IsEnabled = false;
                }
            }
        }

        private void UpdateConnection()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateConnection));
                return;
            }
            InvokeUpdateConnection();
        }

        /// <summary>
        /// Changing IsChecked raises the buttons' Checked or Unchecked events, whose handlers write
        /// the same value back to SceneManager.
        /// </summary>
        private void InvokeUpdatePreferences()
        {
            ShowCollisionShapesButton.IsChecked = SceneManager.Instance.ShowCollisionShapes;
            ShowSelectionButton.IsChecked = SceneManager.Instance.ShowSelection;
            ShowTrailButton.IsChecked = SceneManager.Instance.ShowTrail;
        }

        private void UpdatePreferences()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdatePreferences));
                return;
            }
            InvokeUpdatePreferences();
        }

        /// <summary>
        /// Exactly one of the three sub-buttons ends up checked, the main button takes that mode's
        /// icon, and a status message names the mode. Nothing changes when no valid robot exists.
        /// </summary>
        private void InvokeUpdateReplayMode()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                return;
            }
            ReplayMode type = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReplayMode;
            switch (type)
            {
                case ReplayMode.Single:
                    SetInformationStatus(App.LoadString("ReplayModeSingleMsg"));
                    BitmapImage imageSingle = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/ReplayMode_Single_32.png", UriKind.Absolute));
                    ReplayModeButton.Icon = imageSingle;
                    ReplayModeButton.LargeIcon = imageSingle;
                    ReplayModeButton_Single.IsChecked = true;
                    ReplayModeButton_Repeat.IsChecked = false;
                    ReplayModeButton_Step.IsChecked = false;
                    break;
                case ReplayMode.Repeat:
                    SetInformationStatus(App.LoadString("ReplayModeRepeatMsg"));
                    BitmapImage imageRepeat = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/ReplayMode_Repeat_32.png", UriKind.Absolute));
                    ReplayModeButton.Icon = imageRepeat;
                    ReplayModeButton.LargeIcon = imageRepeat;
                    ReplayModeButton_Single.IsChecked = false;
                    ReplayModeButton_Repeat.IsChecked = true;
                    ReplayModeButton_Step.IsChecked = false;
                    break;
                case ReplayMode.Step:
                    SetInformationStatus(App.LoadString("ReplayModeStepMsg"));
                    BitmapImage imageStep = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/ReplayMode_Step_32.png", UriKind.Absolute));
                    ReplayModeButton.Icon = imageStep;
                    ReplayModeButton.LargeIcon = imageStep;
                    ReplayModeButton_Single.IsChecked = false;
                    ReplayModeButton_Repeat.IsChecked = false;
                    ReplayModeButton_Step.IsChecked = true;
                    break;
            }
        }

        private void UpdateReplayMode()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateReplayMode));
                return;
            }
            InvokeUpdateReplayMode();
        }

        /// <summary>
        /// The Platform sub-button is visible only when the active robot's platform kinematic is
        /// initialized. For each of the four handled modes exactly one sub-button is checked and
        /// the main button takes that mode's icon.
        /// </summary>
        private void InvokeUpdateMotionType()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                return;
            }
            MotionTypeButton_Platform.Visibility = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).platformKinematic.IsInitialized ? Visibility.Visible : Visibility.Collapsed;
            MotionType type = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMode();
            switch (type)
            {
                case MotionType.CartBase:
                    SetInformationStatus(App.LoadString("MotionTypeBaseMsg"));
                    BitmapImage imageBase = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Cart_32.png", UriKind.Absolute));
                    MotionTypeButton.Icon = imageBase;
                    MotionTypeButton.LargeIcon = imageBase;
                    MotionTypeButton_Cart.IsChecked = true;
                    MotionTypeButton_Joint.IsChecked = false;
                    MotionTypeButton_Tool.IsChecked = false;
                    MotionTypeButton_Platform.IsChecked = false;
                    break;
                case MotionType.Joint:
                    SetInformationStatus(App.LoadString("MotionTypeJointMsg"));
                    BitmapImage imageJoint = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Joint_32.png", UriKind.Absolute));
                    MotionTypeButton.Icon = imageJoint;
                    MotionTypeButton.LargeIcon = imageJoint;
                    MotionTypeButton_Cart.IsChecked = false;
                    MotionTypeButton_Joint.IsChecked = true;
                    MotionTypeButton_Tool.IsChecked = false;
                    MotionTypeButton_Platform.IsChecked = false;
                    break;
                case MotionType.CartTool:
                    SetInformationStatus(App.LoadString("MotionTypeToolMsg"));
                    BitmapImage imageTool = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Tool_32.png", UriKind.Absolute));
                    MotionTypeButton.Icon = imageTool;
                    MotionTypeButton.LargeIcon = imageTool;
                    MotionTypeButton_Cart.IsChecked = false;
                    MotionTypeButton_Joint.IsChecked = false;
                    MotionTypeButton_Tool.IsChecked = true;
                    MotionTypeButton_Platform.IsChecked = false;
                    break;
                case MotionType.Platform:
                    SetInformationStatus(App.LoadString("MotionTypePlatformMsg"));
                    BitmapImage imagePlatform = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Platform_32.png", UriKind.Absolute));
                    MotionTypeButton.Icon = imagePlatform;
                    MotionTypeButton.LargeIcon = imagePlatform;
                    MotionTypeButton_Cart.IsChecked = false;
                    MotionTypeButton_Joint.IsChecked = false;
                    MotionTypeButton_Tool.IsChecked = false;
                    MotionTypeButton_Platform.IsChecked = true;
                    break;
            }
        }

        private void UpdateMotionType()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateMotionType));
                return;
            }
            InvokeUpdateMotionType();
        }

        private void ChangeMotionType(MotionType motionType)
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                SetWarningStatus(App.LoadString("ChangeMotionTypeNoRobotMsg"));
                return;
            }
            KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetMode(motionType);

            // UpdateMotionType is already called from OnMotionTypeChanged
        }

        /// <summary>
        /// Unlike ChangeMotionType, this redraws the replay widgets directly, without the
        /// dispatcher check, right after setting the property; it is called from the click handlers
        /// below.
        /// </summary>
        private void ChangeReplayMode(ReplayMode replayMode)
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                SetWarningStatus(App.LoadString("ChangeReplayModeNoRobotMsg"));
                return;
            }
            KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReplayMode = replayMode;
            InvokeUpdateReplayMode();
        }

        /// <summary>
        /// The label shows the rounded override and the progress bar the exact value, so 42.6 shows
        /// "43" with the bar at 42.6. Math.Round rounds halves to even, so 2.5 shows "2".
        /// </summary>
        private void InvokeUpdateOverride()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                return;
            }
            double ov = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOverride();
            int overrideValue = (int)Math.Round(ov);
            OverrideText.Text = App.LoadString("OverrideLabel", overrideValue.ToString());
            OverrideProgressBar.Value = ov;
        }

        private void UpdateOverride()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateOverride));
                return;
            }
            InvokeUpdateOverride();
        }

        /// <summary>
        /// Play, Stop and Pause availability and the run state text come from RunState and
        /// IsRunStateAware. Play is enabled when the robot is not connected or its motor is
        /// enabled, except while a run-state-aware robot is running. For a robot that is not
        /// run-state aware, Stop and Pause stay enabled and the label reads not available. Without
        /// a valid robot only the label changes and the buttons keep their previous state.
        /// </summary>
        private void InvokeUpdateRunState()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                RunStateLabel.Text = App.LoadString("RunStateNotAvailable");
                return;
            }
            RobotMaster robot = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
            switch (robot.RunState)
            {
                case RunState.NotRunning:
                    if (robot.IsRunStateAware)
                    {
                        // Start: always available if robot is connected and motor is enabled
                        PlayButton.IsEnabled = ((robot.IsConnected == false) ||
                                                (robot.HardwareInterface.GetMotorEnabled() == true));
                        // Stop: not available if robot is connected
                        StopButton.IsEnabled = false;
                        // Pause: not available if robot is connected
                        PauseButton.IsEnabled = false;
                        // show run state
                        RunStateLabel.Text = App.LoadString("RunStateStopped");
                    }
                    else
                    {
                        // Start: always available if robot is connected and motor is enabled
                        PlayButton.IsEnabled = ((robot.IsConnected == false) ||
                                                (robot.HardwareInterface.GetMotorEnabled() == true));
                        // Stop: available if robot observer
                        StopButton.IsEnabled = true;
                        // Pause: available if robot observer
                        PauseButton.IsEnabled = true;
                        // show no run state available
                        RunStateLabel.Text = App.LoadString("RunStateNotAvailable");
                    }
                    break;
                case RunState.Paused:
                    if (robot.IsRunStateAware)
                    {
                        // Start: always available if robot is connected and motor is enabled
                        PlayButton.IsEnabled = ((robot.IsConnected == false) ||
                                                (robot.HardwareInterface.GetMotorEnabled() == true));
                        // Stop: available if robot is connected
                        StopButton.IsEnabled = true;
                        // Pause: not available if robot is connected
                        PauseButton.IsEnabled = false;
                        // show run state
                        RunStateLabel.Text = App.LoadString("RunStatePaused");
                    }
                    else
                    {
                        // Start: always available if robot is connected and motor is enabled
                        PlayButton.IsEnabled = ((robot.IsConnected == false) ||
                                                (robot.HardwareInterface.GetMotorEnabled() == true));
                        // Stop: available if robot observer
                        StopButton.IsEnabled = true;
                        // Pause: available if robot observer
                        PauseButton.IsEnabled = true;
                        // show no run state available
                        RunStateLabel.Text = App.LoadString("RunStateNotAvailable");
                    }
                    break;
                case RunState.Running:
                    if (robot.IsRunStateAware)
                    {
                        // Start: not available if robot is connected
                        PlayButton.IsEnabled = false;
                        // Stop: available if robot is connected
                        StopButton.IsEnabled = true;
                        // Pause: available if robot is connected
                        PauseButton.IsEnabled = true;
                        // show run state
                        RunStateLabel.Text = App.LoadString("RunStateRunning");
                    }
                    else
                    {
                        // Start: always available if robot is connected and motor is enabled
                        PlayButton.IsEnabled = ((robot.IsConnected == false) ||
                                                (robot.HardwareInterface.GetMotorEnabled() == true));
                        // Stop: available if robot observer
                        StopButton.IsEnabled = true;
                        // Pause: available if robot observer
                        PauseButton.IsEnabled = true;
                        // show no run state available
                        RunStateLabel.Text = App.LoadString("RunStateNotAvailable");
                    }
                    break;
            }
        }


        private void UpdateRunState()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateRunState));
                return;
            }
            InvokeUpdateRunState();
        }

        /// <summary>
        /// Label priority: a remote interface comes first, then a connected local interface with
        /// its protocol name, and otherwise the simulation text. A local interface whose
        /// GetConnectionStatus is false therefore shows the local label with "ProtocolSimulation".
        /// </summary>
        private void InvokeUpdateController()
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                ControllerLabel.Text = App.LoadString("ControllerNotAvailable");
                return;
            }

            RobotMaster robot = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
            if (robot.HardwareInterface.IsRemote)
            {
                ControllerLabel.Text = App.LoadString("ControllerRemote", robot.HardwareInterface.ProtocolName);
                return;
            }

            if (robot.HardwareInterface.GetConnectionStatus())
            {
                ControllerLabel.Text = App.LoadString("ControllerLocal", robot.HardwareInterface.ProtocolName);
                return;
            }

            ControllerLabel.Text = App.LoadString("ControllerLocal", App.LoadString("ProtocolSimulation"));
        }

        private void UpdateController()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateController));
                return;
            }
            InvokeUpdateController();
        }


        /// <summary>
        /// The editor position is refreshed first, even without a valid robot.
        /// </summary>
        private void InvokeUpdateCurrentCommand()
        {
            UpdateProgramEditor();

            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                CommandLabel.Text = App.LoadString("CurrentCommandNotAvailable");
                return;
            }
            RobotMaster robot = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
            // The label counts from 1: CurrentCommand 0 of 12 reads "1" and "12", while 12 or -1
            // lies outside 0 to NumberOfCommands-1 and shows the "none" text.
            string currentCommandNr = ((robot.CurrentCommand < robot.NumberOfCommands) && (robot.CurrentCommand >= 0)) ? (1 + robot.CurrentCommand).ToString() : App.LoadString("CurrentCommandNone");

            String msg = App.LoadString("CurrentCommand", currentCommandNr, robot.NumberOfCommands.ToString());
            CommandLabel.Text = msg;
        }
        private void UpdateCurrentCommand()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateCurrentCommand));
                return;
            }
            InvokeUpdateCurrentCommand();
        }

        private void InvokeUpdateActiveProgram()
        {
            UpdateProgramEditor();
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                ActiveProgramLabel.Text = App.LoadString("ActiveProgramNotAvailable");
                return;
            }
            String progname = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ActiveProgramName;
            // The string "n\\a" holds a backslash and is rewritten to "n/a", the spelling compared
            // against elsewhere for slots without a file.
            if( progname.Equals("n\\a"))
            {
                progname = "n/a";
            }
            ActiveProgramLabel.Text = progname;
        }
        private void UpdateActiveProgram()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateActiveProgram));
                return;
            }
            InvokeUpdateActiveProgram();
        }

        /// <summary>
        /// Has no dispatcher check; its callers are the Invoke methods and the Edit click handler.
        /// It forwards the command only when ActiveProgram is below CountPrograms and
        /// CurrentCommandNr is below that program's CountCommands, so CurrentCommandNr 5 with 5
        /// commands is skipped.
        /// </summary>
        private void UpdateProgramEditor()
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                RobotMaster robot = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
                if ((robot.Ipo.ActiveProgram < robot.Ipo.CountPrograms) && (robot.Ipo.CurrentCommandNr < robot.Ipo.Program(robot.Ipo.ActiveProgram).CountCommands))
                {
                    m_ProgramEditor.SetCurrentCommand(robot.Ipo.Program(robot.Ipo.ActiveProgram).fileName, robot.Ipo.CurrentCommandNr);
                }
            }
        }

        /// <summary>
        /// The header offers the opposite action, so a connected gamepad shows the Disconnect text.
        /// </summary>
        private void InvokeUpdateJoystickButton()
        {
            if (m_Joystick.Connected2Joystick)
            {
                BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Joystick_Connected_32.png", UriKind.Absolute));
                ConnectGamepadButton.Icon = image;
                ConnectGamepadButton.LargeIcon = image;
                ConnectGamepadButton.Header = App.LoadString("DisconnectGamepadButtonHeader");
            }
            else
            {
                BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RibbonBar/Joystick_Disconnected_32.png", UriKind.Absolute));
                ConnectGamepadButton.Icon = image;
                ConnectGamepadButton.LargeIcon = image;
                ConnectGamepadButton.Header = App.LoadString("ConnectGamepadButtonHeader");
            }
        }

        private void UpdateJoystickButton()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new UpdateInvoker(InvokeUpdateJoystickButton));
                return;
            }
            InvokeUpdateJoystickButton();
        }

#endregion Private Functions

        /// <summary>
        /// The message box and error status appear only when the connection fails and showFailBox
        /// is true, as on a user click, so a startup failure is silent. An exception from
        /// InitJoystick or Connect always opens an error box, whatever showFailBox is.
        /// </summary>
        private void ConnectJoystick(Boolean showFailBox)
        {
            try
            {
                m_Joystick.InitJoystick();
                m_Joystick.Connect();
                if (!m_Joystick.Connected2Joystick & showFailBox)
                {
                    MainWindow.ShowErrorMessage(App.LoadString("GamePadNotFoundError"), App.LoadString("ErrorMsgBoxTitle"));
                    SetErrorStatus(App.LoadString("GamePadConnectionErrorMsg"));
                }
                else if (m_Joystick.Connected2Joystick)
                {
                    SetSuccessStatus(App.LoadString("GamePadConnectedMsg"));
                }
            }
            catch (Exception ex)
            {
                MainWindow.ShowErrorMessage(ex.Message, App.LoadString("ErrorMsgBoxTitle"));
            }
            
        }

        /// <summary>
        /// If Disconnect throws, an error box is shown and the information status is not set.
        /// </summary>
        private void DisonnectJoystick()
        {
            try
            {
                m_Joystick.Disconnect();
                SetInformationStatus(App.LoadString("GamePadDisconnectedMsg"));
            }
            catch (Exception ex)
            {
                MainWindow.ShowErrorMessage(ex.Message, App.LoadString("ErrorMsgBoxTitle"));
            }
        }

        #region Button Actions
        /// <summary>
        /// Toggles based on the current connection; the connect path passes true so that a missing
        /// gamepad is reported.
        /// </summary>
        private void ConnectGamepadButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_Joystick.Connected2Joystick)
            {
                DisonnectJoystick();
            }
            else
            {
                ConnectJoystick(true);
            }
        }

        private void ReplayMode_Single_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeReplayMode(ReplayMode.Single);
        }

        private void ReplayMode_Repeat_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeReplayMode(ReplayMode.Repeat);
        }

        private void ReplayMode_Step_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeReplayMode(ReplayMode.Step);
        }

        /// <summary>
        /// Steps the override down by 10 from 30 up, by 5 from 10 up and by 1 from 1 up, then
        /// floors the result at 0. For example 35 becomes 25, 30 becomes 20, 12 becomes 7 and 3
        /// becomes 2, while a value below 1 is kept. A remote controller also receives the new
        /// value, and the status shows it rounded.
        /// </summary>
        private void OverrideDecrease_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                double ov = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOverride();
                if (ov >= 30)
                {
                    ov = ov - 10;
                }
                else
                {
                    if (ov >= 10)
                    {
                        ov = ov - 5;
                    }
                    else
                    {
                        if (ov >= 1)
                        {
                            ov = ov - 1;
                        }
                    }
                }
                if (ov < 0)
                {
                    ov = 0;
                }
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetOverride(ov);
                // The cast requires that IsRemoteController() is true only when HardwareInterface
                // is a HardwareProtocolCRIClient; any other type would throw InvalidCastException
                // here, and the same holds for the Stop, Pause, zeroing and upload paths.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRemoteController())
                {
                    ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).SetOverride((float)ov);
                }

                int overrideValue = (int)Math.Round(ov);
                SetInformationStatus(App.LoadString("SetOverrideMsg", overrideValue.ToString()));
            }
            else
            {
                SetWarningStatus(App.LoadString("SetOverrideNotRobotMsg"));
            }
        }

        /// <summary>
        /// Steps the override up by 10 from 20 up, by 5 from 5 up and by 1 below 5, capped at 100.
        /// For example 95 becomes 100, 20 becomes 30, 18 becomes 23, 4 becomes 5 and 0 becomes 1.
        /// </summary>
        private void OverrideIncrease_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                double ov = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOverride();
                if (ov >= 20)
                {
                    ov = ov + 10;
                }
                else
                {
                    if (ov >= 5)
                    {
                        ov = ov + 5;
                    }
                    else
                    {
                        ov = ov + 1;
                    }
                }
                if (ov > 100)
                {
                    ov = 100;
                }
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetOverride(ov);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRemoteController())
                {
                    ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).SetOverride((float)ov);
                }

                int overrideValue = (int)Math.Round(ov);
                SetInformationStatus(App.LoadString("SetOverrideMsg", overrideValue.ToString()));
            }
            else
            {
                SetWarningStatus(App.LoadString("SetOverrideNotRobotMsg"));
            }
        }

        /// <summary>
        /// The navigation buttons only set SceneManager.LeftClickFunc; their checked states are
        /// redrawn by OnLeftClickFuncChanged.
        /// </summary>
        private void NavigationSelect_Clicked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunc = NavigationFunction.NAV_SELECT;
        }

        private void NavigationPan_Clicked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunc = NavigationFunction.NAV_PAN;
        }

        private void NavigationRotate_Clicked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunc = NavigationFunction.NAV_ROTATE;
        }

        private void NavigationZoom_Clicked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunc = NavigationFunction.NAV_ZOOM;
        }

        /// <summary>
        /// All four toggles are cleared first, so exactly one stays checked for the four handled
        /// functions and none for any other value. There is no dispatcher check, so the event has
        /// to arrive on the UI thread.
        /// </summary>
        private void OnLeftClickFuncChanged()
        {
            NavigationPan.IsChecked = false;
            NavigationRotate.IsChecked = false;
            NavigationSelect.IsChecked = false;
            NavigationZoom.IsChecked = false;

            switch (SceneManager.Instance.LeftClickFunc)
            {
                case NavigationFunction.NAV_SELECT:
                    NavigationSelect.IsChecked = true;
                    break;
                case NavigationFunction.NAV_PAN:
                    NavigationPan.IsChecked = true;
                    break;
                case NavigationFunction.NAV_ROTATE:
                    NavigationRotate.IsChecked = true;
                    break;
                case NavigationFunction.NAV_ZOOM:
                    NavigationZoom.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Restores the camera translation and the X and Y rotation from Blackboard's initial
        /// values, then refreshes the scene control so the view redraws; the Z component of the
        /// initial rotation is not applied.
        /// </summary>
        private void NavigationReset_Clicked(object sender, RoutedEventArgs e)
        {
            var initialPosition = new Vector3(Blackboard.Instance.CameraPositionInitial);
            var initialRotation = new Vector3(Blackboard.Instance.CameraRotationInitial);

            SceneManager.Instance.graphics.CamTrans = new Vector3(initialPosition);
            SceneManager.Instance.graphics.CamRotX = initialRotation.x;
            SceneManager.Instance.graphics.CamRotY = initialRotation.y;

            m_SceneControl.Refresh();
        }

        private void NavigationResetObjects_Clicked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ResetObjectPositions();
        }

        /// <summary>
        /// When not connected, ConnectToHardwareDirect is tried first; if GetHWConnection is still
        /// false, the robot is disconnected and ConnectToHardwareRemote is tried. The status bar
        /// reports which path succeeded or that both failed. When already connected the robot is
        /// disconnected. All calls run synchronously, with the button disabled and a wait cursor
        /// shown until the end.
        /// </summary>
        private void ConnectionConnect_Clicked(object sender, RoutedEventArgs e)
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            ConnectButton.IsEnabled = false;
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                {
                    m_Log.Info(App.LoadString("ConnectingByUSBLog"));
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ConnectToHardwareDirect();
                    if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                    {
                        m_Log.Info(App.LoadString("ConnectingByEthernetLog"));
                        // Disconnecting between attempts makes the remote attempt start from a
                        // disconnected state after the failed direct one.
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DisconnectFromHardware();
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ConnectToHardwareRemote();
                        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                        {
                            SetErrorStatus(App.LoadString("FailedToConnectMsg"));
                        }
                        else
                        {
                            SetSuccessStatus(App.LoadString("ConnectedByEthernetMsg"));
                        }
                    }
                    else
                    {
                        SetSuccessStatus(App.LoadString("ConnectedByUSBMsg"));
                    }
                }
                else
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DisconnectFromHardware();
                    SetInformationStatus(App.LoadString("DisconnectedMsg"));
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("ConnectingNoRobotMsg"));
            }
            ConnectButton.IsEnabled = true;
            this.Cursor = cursor;
        }

        /// <summary>
        /// A reset requires a hardware connection. A running interpolation is paused before
        /// referencing, errors and the hardware position are reset and reread. An exception from
        /// any of these three steps is logged and reported, and a program paused here stays paused
        /// either way.
        /// </summary>
        private void ConnectionReset_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                {
                    SetWarningStatus(App.LoadString("ResetNotConnectedMsg"));
                    return;
                }
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.IsRunning() == true)
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.PauseInterpolation();
                }
                try
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ResetReferencingInProgress();
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ResetError();
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReadHWPosition();
                    SetInformationStatus(App.LoadString("ResetMsg"));
                }
                catch (Exception ex)
                {
                    m_Log.Error(App.LoadString("ResetErrorLog", ex.Message));
                    SetErrorStatus(App.LoadString("ResetFailedMsg"));
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("ResetNoRobotMsg"));
            }
        }

        /// <summary>
        /// Rereads the hardware position and clears referencing-in-progress before toggling. The
        /// motor is then enabled when GetMotorEnabled is false and disabled otherwise, and a
        /// failure in either direction is logged and reported.
        /// </summary>
        private void ConnectionEnable_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                {
                    SetWarningStatus(App.LoadString("EnableNotConnectedMsg"));
                    return;
                }
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReadHWPosition();
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ResetReferencingInProgress();
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled() == false)
                {
                    try
                    {
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).EnableMotor();
                        SetInformationStatus(App.LoadString("EnableMsg"));
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error(App.LoadString("EnableErrorLog", ex.Message));
                        SetErrorStatus(App.LoadString("EnableFailedMsg"));
                    }
                }
                else
                {
                    try
                    {
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DisableMotor();
                        SetInformationStatus(App.LoadString("DisableMsg"));
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error(App.LoadString("DisableErrorLog", ex.Message));
                        SetErrorStatus(App.LoadString("DisableFailedMsg"));
                    }
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("EnableNoRobotMsg"));
            }
        }

        /// <summary>
        /// Saves to the current project path without showing a dialog.
        /// </summary>
        private void BackstageSave_Clicked(object sender, RoutedEventArgs e)
        {
            ProjectManager.Instance.SaveProject();
        }

        /// <summary>
        /// The dialog starts in the current project's folder with its full path as the file name.
        /// OnProjectFileOk rejects targets outside DataDirectory/Projects, and only a confirmed
        /// dialog saves.
        /// </summary>
        private void BackstageSaveAs_Clicked(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = App.LoadString("ProjectFilesFilter");
            saveFileDialog.InitialDirectory = Path.GetDirectoryName(ProjectManager.Instance.filename);
            saveFileDialog.FileName = Path.GetFullPath(ProjectManager.Instance.filename);
            saveFileDialog.FileOk += OnProjectFileOk;
            bool? result = saveFileDialog.ShowDialog();
            if ((result != null) && (result.Value == true))
            {
                ProjectManager.Instance.SaveProject(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Keeps the save dialog open with an error when the chosen file is not under
        /// DataDirectory/Projects. The trailing separator makes the parent URI a directory, so
        /// ".../Projects/a/p.xml" passes IsBaseOf while ".../ProjectsOld/p.xml" fails.
        /// </summary>
        private void OnProjectFileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var dialogEx = sender as Microsoft.Win32.FileDialog;

            var parentUri = new Uri(Path.Combine(Blackboard.Instance.DataDirectory, "Projects") + Path.DirectorySeparatorChar);
            var childUri = new Uri(dialogEx.FileName);
            if (!parentUri.IsBaseOf(childUri))
            {
                e.Cancel = true;

                MainWindow.ShowErrorMessage(App.LoadString("ProjectsFolderError", parentUri.AbsolutePath), App.LoadString("InvalidFolderMsgBoxTitle"));
                return;
            }

            e.Cancel = false;
        }

        private void MotionTypeButton_Joint_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeMotionType(MotionType.Joint);
        }

        private void MotionTypeButton_Cart_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeMotionType(MotionType.CartBase);
        }

        private void MotionTypeButton_Tool_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeMotionType(MotionType.CartTool);
        }

        private void MotionTypeButton_Platform_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeMotionType(MotionType.Platform);
        }

        /// <summary>
        /// No connection or motor check happens here; InvokeUpdateRunState decides when this button
        /// is enabled.
        /// </summary>
        private void PlayButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).StartProgram();
            }
            else
            {
                SetWarningStatus(App.LoadString("StartProgramNoRobot"));
            }
        }

        /// <summary>
        /// A remote controller receives the text command "Stop"; otherwise the local simulation is
        /// stopped with the argument 0.
        /// </summary>
        private void StopButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if( KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRemoteController() )
                {
                    ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).SendCmdToRobot("Stop");
                }
                else
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).StopSimulation(0);
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("StopProgramNoRobot"));
            }
        }

        /// <summary>
        /// A remote controller receives the text command "Pause"; otherwise the local interpolation
        /// is paused.
        /// </summary>
        private void PauseButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if( KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRemoteController() )
                {
                    ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).SendCmdToRobot("Pause");
                }
                else
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.PauseInterpolation();
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("PauseProgramNoRobot"));
            }
        }

        /// <summary>
        /// Zeroing requires a hardware connection and a Yes in the confirmation box. A remote
        /// controller receives "Zero Joints". Locally, SetToZero is followed by a 500 ms sleep on
        /// the calling thread, so ResetError and ReadHWPosition run only after that wait.
        /// </summary>
        private void SetJointsToZero_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                {
                    SetErrorStatus(App.LoadString("SetZeroNotConnectedMsg"));
                    return;
                }
                var messageBoxResult = MessageBox.Show(MainWindow.Instance, App.LoadString("SetZeroConfirmation"), App.LoadString("ConfirmationMsgBoxTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    Cursor cursor = this.Cursor;
                    this.Cursor = Cursors.Wait;
                    if(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRemoteController())
                    {
                        ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).SendCmdToRobot("Zero Joints");
                    }
                    else
                    {
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetToZero();
                        System.Threading.Thread.Sleep(500);
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ResetError();
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReadHWPosition();
                    }
                    this.Cursor = cursor;
                    SetInformationStatus(App.LoadString("SetZeroMsg"));
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("SetZeroNoRobotMsg"));
            }
        }

        /// <summary>
        /// Execution is stopped before the dialog opens and stays stopped if the dialog is
        /// cancelled. On confirmation every program slot is cleared and the chosen file is loaded.
        /// The programs then go to a connected remote controller without asking, all robots get a
        /// test run, and the hardware position is reread.
        /// </summary>
        private void OpenButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                KinematicsManager.Instance.StopExecution();

                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = App.LoadString("ProgramFilesFilter");
                string dir = Blackboard.Instance.DataDirectory;
                dir = Path.Combine(dir, "Programs");
                openFileDialog.InitialDirectory = dir;
                openFileDialog.RestoreDirectory = true;
                bool? result = openFileDialog.ShowDialog();
                if (((result != null)) && (result.Value == true))
                {
                    string filename = openFileDialog.FileName;
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.RemoveAllPrograms();
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).LoadProgram(filename);
                    SyncProgramsToRemote(false);
                    KinematicsManager.Instance.TestRunForAllRobots(true);
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ReadHWPosition();
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("LoadProgramNoRobotMsg"));
            }
        }

        /// <summary>
        /// Loads every slot of the active robot into the editor, then shows or activates the
        /// editor. A slot holding "n/a" is first written to Programs/autoGen.xml under
        /// DataDirectory so that the editor has a file to read, and paths that do not exist are
        /// skipped.
        /// </summary>
        private void EditButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                SetErrorStatus(App.LoadString("EditNoRobotMsg"));
                return;
            }
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            int cnt = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.CountPrograms;
            for (int j = 0; j < cnt; j++)
            {
                string loaded = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.Program(j).fileName;
                if (loaded == "n/a")
                {
                    loaded = Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "Programs"), "autoGen.xml");
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.WriteProgram(j, loaded, true);
                }
                if (File.Exists(loaded))
                {
                    m_ProgramEditor.FileRead(loaded);
                }
            }

            // A hidden editor is given half the width and 80% of the height of the hosting window
            // and centred on it. For a 1600 by 1000 window at Left 100, Top 50 it becomes 800 by
            // 800 at Left 500, Top 150. A maximized window is centred from 0,0, because WPF's Left
            // and Top hold the restore position while a window is maximized.
            if (m_ProgramEditor.IsVisible == false)
            {
                Window window = Window.GetWindow(this);
                double editWidth = window.ActualWidth / 2;
                double editHeight = window.ActualHeight * 0.8;

                m_ProgramEditor.WindowState = WindowState.Normal;
                m_ProgramEditor.Owner = window;
                m_ProgramEditor.Width = editWidth;
                m_ProgramEditor.Height = editHeight;
                if (window.WindowState == WindowState.Maximized)
                {
                    m_ProgramEditor.Left = window.ActualWidth * 0.5 - (editWidth * 0.5);
                    m_ProgramEditor.Top = window.ActualHeight * 0.5 - (editHeight * 0.5);
                }
                else
                {
                    m_ProgramEditor.Left = window.Left + window.ActualWidth * 0.5 - (editWidth * 0.5);
                    m_ProgramEditor.Top = window.Top + window.ActualHeight * 0.5 - (editHeight * 0.5);
                }


                UpdateProgramEditor();
                m_ProgramEditor.Show();
                m_ProgramEditor.BringIntoView();
            }
            else
            {
                // An editor that is already visible is restored from minimized, refreshed and
                // activated, without being resized or moved.
                m_ProgramEditor.WindowState = WindowState.Normal;
                UpdateProgramEditor();
                m_ProgramEditor.Activate();
            }
            this.Cursor = cursor;

        }

        /// <summary>
        /// After a Yes/No confirmation, a file chosen from DataDirectory/Backup is passed to the
        /// hardware interface's SetAllData under a wait cursor. Nothing is shown when no valid
        /// robot exists.
        /// </summary>
        private void SetAmpConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                String messageBoxText = App.LoadString("SetAmpConfigConfirmation");
                String caption = App.LoadString("ConfirmationMsgBoxTitle");
                if (MainWindow.ShowYesNoMessage(messageBoxText, caption) == MessageBoxResult.No)
                {
                    return;
                }

                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = App.LoadString("AmpConfigFilesFilter");
                
                string dir = Blackboard.Instance.DataDirectory;
                dir = Path.Combine(dir, "Backup");
                openFileDialog.InitialDirectory = dir;
                
                openFileDialog.RestoreDirectory = true;
                bool? result = openFileDialog.ShowDialog();
                if (((result != null)) && (result.Value == true))
                {
                    string filename = openFileDialog.FileName;
                    Cursor cursor = this.Cursor;
                    this.Cursor = Cursors.Wait;
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.SetAllData(filename);
                    this.Cursor = cursor;
                }
            }
        }

        /// <summary>
        /// Calls ReadAllData on the active robot's hardware interface with an empty string and true
        /// under a wait cursor; nothing happens without a valid robot.
        /// </summary>
        private void GetAmpConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                Cursor cursor = this.Cursor;
                this.Cursor = Cursors.Wait;
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ReadAllData("", true);
                this.Cursor = cursor;
            }
        }

        /// <summary>
        /// Calls DeleteProgram on the active robot; there is no message when no valid robot exists.
        /// </summary>
        private void ClearButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DeleteProgram();
            }
        }

        /// <summary>
        /// The referencing tab is selected before the backstage opens, so the backstage opens on
        /// that tab.
        /// </summary>
        private void ReferenceButton_Clicked(object sender, RoutedEventArgs e)
        {
            BackstageTabControl.SelectedItem = ReferencingTab;
            Backstage.IsOpen = true;
        }

        /// <summary>
        /// The Show* toggles write SceneManager flags, and SceneManager's change events then call
        /// UpdatePreferences to resync the buttons.
        /// </summary>
        private void ShowCollisionShapesButton_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowCollisionShapes = true;
        }

        private void ShowCollisionShapesButton_Unchecked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowCollisionShapes = false;
        }

        private void ShowSelectionButton_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowSelection = true;
        }

        private void ShowSelectionButton_Unchecked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowSelection = false;
        }

        private void ShowTrailButton_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowTrail = true;
        }

        private void ShowTrailButton_Unchecked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ShowTrail = false;
        }

        /// <summary>
        /// Closes the start screen, opens the chosen project and then passes false to ComCentral's
        /// start screen setting.
        /// </summary>
        private void OpenProjectControl2_ProjectSelected(String filename)
        {
            StartScreen.IsOpen = false;
            OpenProject(filename);
            ComCentral.Instance.UpdateStartScreenInStartupXMLFile(false);
        }

        /// <summary>
        /// Closes the backstage before the chosen project opens.
        /// </summary>
        private void OpenProjectControl_ProjectSelected(String filename)
        {
            Backstage.IsOpen = false;
            OpenProject(filename);
        }

        /// <summary>
        /// Does nothing unless the active robot is valid and its interface is remote and connected.
        /// With more than one program, bAsk true and a No answer, only program 0 is uploaded. Slots
        /// are sent from the last one down to slot 0, with each path rewritten relative to a
        /// Programs folder and a 50 ms pause between files. The last path sent is then loaded on
        /// the controller.
        /// </summary>
        private void SyncProgramsToRemote(Boolean bAsk = true)
        {
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)) &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.IsRemote &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetConnectionStatus())
             {
                string fn = "";
                int count = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.CountPrograms;
                if (count > 1)  // wenn original geladen noch ein "autoGen" dabei ist
                {
                    String messageBoxText = App.LoadString("UploadProgramsQuestion", count.ToString(), App.SWName);
                    String caption = App.LoadString("UploadProgramsMsgBoxTitle");
                    if (bAsk && (MainWindow.InvokeShowYesNoMessage(messageBoxText, caption) == MessageBoxResult.No))
                    {
                        count = 1;
                    }
                }

                m_Log.InfoFormat(App.LoadString("UploadProgramsLog", count.ToString()));

                for (int j = 0; j < count; j++)
                {
                    // count - j - 1 sends the slots in reverse, so with count 3 the order is 2, 1,
                    // 0 and fn ends on slot 0's path.
                    fn = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).Ipo.Program(count - j - 1).fileName;
                    string fnlower = fn.ToLower(CultureInfo.InvariantCulture);
                    // The names "na", "n/a" and "none", in any case, end the loop; files already
                    // sent stay sent and the remaining lower slots are skipped.
                    if (fnlower == "na" || fnlower == "n/a" || fnlower == "none")
                    {
                        m_Log.Warn(App.LoadString("UploadProgramsInvalidProgramLog", fn));
                        break;
                    }

                    // When "Programs" starts after index 4, everything up to it plus one separator
                    // is cut, backslashes become forward slashes and a "Programs/" prefix is
                    // added. For example "C:\Data\Programs\sub\a.xml" has "Programs" at index 8,
                    // Substring(17) gives "sub\a.xml", and the result is "Programs/sub/a.xml".
                    int index = fn.IndexOf("Programs");
                    if (index > 4)
                    {
                        fn = fn.Substring(index + 9);
                    }
                    fn = fn.Replace('\\', '/');

                    string fnOut = fn;

                    fnOut = "Programs/" + fnOut;

                    ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).DownloadFile(fnOut, fnOut);
                    System.Threading.Thread.Sleep(50);
                }
                ((HardwareProtocolCRIClient)(KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface)).LoadCurrentProgramIntoRemoteController(fn);
                SetSuccessStatus(App.LoadString("UploadProgramsMsg", count.ToString()));
            }
        }

        /// <summary>
        /// Unlike the internal calls, the button path asks before uploading more than one program.
        /// </summary>
        private void UploadButton_Clicked(object sender, RoutedEventArgs e)
        {
            SyncProgramsToRemote();

        }

        /// <summary>
        /// Connects only through ConnectToHardwareRemote, without the direct attempt that
        /// ConnectionConnect_Clicked makes first, or disconnects when already connected. The wait
        /// cursor and the disabled button last for the synchronous call.
        /// </summary>
        private void RemoteButton_Clicked(object sender, RoutedEventArgs e)
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            RemoteButton.IsEnabled = false;
            if (KinematicsManager.Instance.IsValidRobotNr((Blackboard.Instance.ActiveRobot)))
            {
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                {
                    m_Log.Info(App.LoadString("ConnectingByEthernetLog"));
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DisconnectFromHardware();
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).ConnectToHardwareRemote();
                    if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetHWConnection() == false)
                    {
                        SetErrorStatus(App.LoadString("FailedToConnectMsg"));
                    }
                    else
                    {
                        SetSuccessStatus(App.LoadString("ConnectedByEthernetMsg"));
                    }
                }
                else
                {
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).DisconnectFromHardware();
                    SetInformationStatus(App.LoadString("DisconnectedMsg"));
                }
            }
            else
            {
                SetWarningStatus(App.LoadString("ConnectingNoRobotMsg"));
            }
            RemoteButton.IsEnabled = true;
            this.Cursor = cursor;

        }

        /// <summary>
        /// Exceptions from creating or showing the modal window are logged as warnings and shown in
        /// a message box instead of propagating.
        /// </summary>
        private void RemoteProgramsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window remoteProgramsWindow = new RemoteProgramsWindow();
                remoteProgramsWindow.Owner = MainWindow.Instance;
                remoteProgramsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                m_Log.Warn(ex.Message);
                MessageBox.Show(ex.Message, App.LoadString("RemoteProgramsMessageBoxTitle"));
            }
        }

        /// <summary>
        /// Opens or closes the Backstage of the most recently constructed control, so at least one
        /// instance must have been constructed first.
        /// </summary>
        public static void BackstageOpen(bool open)
        {
            DravaLixControl.backstage.IsOpen = open;
        }
        #endregion Button Actions
    }
}
