/*
 * Displays the status of the active robot: its name and type, kinematic and virtual box status, a
 * hardware status LED and message, cycle frequency and cycle time, supply voltage, referencing
 * state, and a power supply row that appears only in expert mode. The constructor fills every
 * field once and then subscribes to change events on the Blackboard, KinematicsManager, ComCentral
 * and ProjectManager singletons. Each handler calls an UpdateX method, which runs its
 * InvokeUpdateX counterpart directly when on the UI thread, or queues it there with BeginInvoke.
 * The frequency fields are the only ones polled: a periodic timer created in the constructor is
 * started on Loaded and stopped on Unloaded.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DataTypes;


namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für RobotStatusControl.xaml
    /// </summary>
    public partial class RobotStatusControl : UserControl
    {
        /// <summary>
        /// Periodic timer that refreshes the cycle frequency and cycle time. It is created in the
        /// constructor but does not tick until the control is loaded.
        /// </summary>
        Multimedia.Timer m_RefreshTimer;


        #region Construct

        /// <summary>
        /// Builds the control and fills every displayed field once, so it shows the current state
        /// before any change event arrives.
        /// </summary>
        public RobotStatusControl()
        {
            // This must run first, because every update below writes to named elements that
            // InitializeComponent creates.
            InitializeComponent();

            UpdateRobot();

            UpdateKinematicState();
            UpdateVirtualBoxState();
            UpdateHardwareStatus();
            UpdateFrequency();
            UpdateSupplyVoltage();
            UpdateReferencing();
            UpdateExpertStuff();

            // From here on the control follows change events. The robot-specific handlers further
            // down ignore events for robots other than the active one.
            Blackboard.Instance.ActiveRobotChanged += new DataTypes.ChangedHandler(Instance_ActiveRobotChanged);
            Blackboard.Instance.ExpertModeChanged += new DataTypes.ChangedHandler(Instance_ExpertModeChanged);
            Kinematic.KinematicsManager.Instance.RobotListChanged += Instance_RobotListChanged;
            Kinematic.KinematicsManager.Instance.ErrorMessageChanged += Instance_ErrorMessageChanged;
            Kinematic.KinematicsManager.Instance.MotionEnabledChanged += Instance_MotionEnabledChanged;
            Kinematic.KinematicsManager.Instance.SupplyVoltageChanged += Instance_SupplyVoltageChanged;
            Kinematic.KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;
            Kinematic.KinematicsManager.Instance.ReferencingMandatoryChanged += Instance_ReferencingMandatoryChanged;
            Kinematic.KinematicsManager.Instance.ReferencingStateChanged += Instance_ReferencingStateChanged;
            ComCentral.Instance.KinematicStatusChanged += Instance_KinematicStatusChanged;
            ComCentral.Instance.VirtualBoxStatusChanged += Instance_VirtualBoxStatusChanged;
            Scene.ProjectManager.Instance.ProjectLoaded += Instance_ProjectLoaded;
            Loaded += RobotStatusControl_Loaded;
            Unloaded += RobotStatusControl_Unloaded;

            // The timer is only configured here. RobotStatusControl_Loaded starts it and
            // RobotStatusControl_Unloaded stops it, so the frequency is polled only while the
            // control is on screen.
            m_RefreshTimer = new Multimedia.Timer();
            m_RefreshTimer.Mode = Multimedia.TimerMode.Periodic;
            // Each tick calls UpdateFrequency, so the cycle frequency and time refresh once per
            // Period.
            m_RefreshTimer.Period = 1000;
            m_RefreshTimer.Resolution = 50;
            m_RefreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
        }

        private void Instance_ExpertModeChanged()
        {
            UpdateExpertStuff();
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the power supply row takes up no layout space when
        /// expert mode is off.
        /// </summary>
        private void InvokeUpdateExpertStuff()
        {
            if(DataTypes.Blackboard.Instance.ExpertMode)
            {
                PowerSupply.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                PowerSupply.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Uses the same pattern as the other UpdateX methods. On the UI thread it updates
        /// immediately. From any other thread it queues the update asynchronously and returns
        /// before the update has run.
        /// </summary>
        private void UpdateExpertStuff()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateExpertStuff));
                return;
            }
            InvokeUpdateExpertStuff();
        }



        private void Instance_ProjectLoaded()
        {
            UpdateRobot();
        }

        /// <summary>
        /// Refreshes regardless of which robot number changed, because InvokeUpdateReferencing
        /// always reads the current active robot.
        /// </summary>
        private void Instance_ReferencingStateChanged(int robotNr)
        {
            UpdateReferencing();
        }

        private void Instance_ReferencingMandatoryChanged(int robotNr)
        {
            UpdateReferencing();
        }

        /// <summary>
        /// A connection change affects the status message, the voltage reading and the referencing
        /// state, so all three are refreshed, but only for the active robot.
        /// </summary>
        private void Instance_ConnectionChanged(int robotNr)
        {
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot)
            {
                UpdateHardwareStatus();
                UpdateSupplyVoltage();
                UpdateReferencing();
            }
        }

        private void Instance_SupplyVoltageChanged(int robotNr)
        {
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot)
            {
                UpdateSupplyVoltage();
 
            }
        }

        private void Instance_MotionEnabledChanged(int robotNr)
        {
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot)
            {
                UpdateHardwareStatus();
            }
        }

        private void Instance_ErrorMessageChanged(int robotNr)
        {
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot)
            {
                UpdateHardwareStatus();
            }
        }







        /// <summary>
        /// Shows the active robot's cycle frequency and the derived cycle time, or "not available"
        /// texts when there is no valid active robot. The validity check guards the Robot(...)
        /// lookup.
        /// </summary>
        private void InvokeUpdateFrequency()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))  
            {
                double freq = 0.0;
                double time = 0.0;
                // GetFrequency gives the main loop frequency (and the hardware's); the cycle time
                // follows from it. Both are formatted with localised format strings.
                Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).GetFrequency(out freq, out double hwFreq);
                // The cycle time is the reciprocal scaled by 1000. For example, a frequency of 250
                // gives 4.0 and 500 gives 2.0. A frequency of zero or less gives 0 instead of
                // dividing by zero.
                time = freq > 0 ? 1000.0 / freq : 0.0;

                string cycleFeqString = String.Format(App.LoadString("RobotStatusCtrlCycleFreqFormat"), freq);
                string cycleTimeString = String.Format(App.LoadString("RobotStatusCtrlCycleTimeFormat"), time);

                // The text is assigned only when it differs, so the once-per-tick refresh does not
                // keep rewriting identical text.
                if (m_CycleFrequency.Text != cycleFeqString)
                {
                    m_CycleFrequency.Text = cycleFeqString;
                }
                if (m_CycleTime.Text != cycleTimeString)
                {
                    m_CycleTime.Text = cycleTimeString;
                }
            }
            else
            {
                if (m_CycleFrequency.Text != App.LoadString("RobotStatusCtrlCycleFreqNotAvailable"))
                {
                    m_CycleFrequency.Text = App.LoadString("RobotStatusCtrlCycleFreqNotAvailable");
                }
                if (m_CycleTime.Text != App.LoadString("RobotStatusCtrlCycleTimeNotAvailable"))
                {
                    m_CycleTime.Text = App.LoadString("RobotStatusCtrlCycleTimeNotAvailable");
                }

            }
        }

        /// <summary>
        /// There are four outcomes: referenced, unreferenced (shown in red), referencing not
        /// required, and not available (no valid robot or no hardware connection).
        /// </summary>
        private void InvokeUpdateReferencing()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                if (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).GetHWConnection())  
                {
                    if (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.ReferencingIsMandatory)
                    {
                        if (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.IsFullyReferenced)
                        {
                            // SetResourceReference restores the themed "BlackBrush" resource. This
                            // replaces the local red value set in the unreferenced branch; without
                            // it, the text would stay red after the state recovers.
                            m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                            m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateReferenced");
                        }
                        else
                        {
                            // Assigns a local brush value. Every other branch switches back to the
                            // resource reference.
                            m_Referencing.Foreground = Brushes.Red;
                            m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateUnreferenced");
                        }
                    }
                    else
                    {
                        m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotRequired");
                        m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                    }
                }
                else
                {
                    m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotAvailable");
                    m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                }
            }
            else
            {
                m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotAvailable");
                m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");

            }
        }






        /// <summary>
        /// Builds a readable, localized hardware status message from the robot's raw error text and
        /// picks the LED image from its short status text. Without a hardware connection, both
        /// texts default to "Not connected".
        /// </summary>
        private void InvokeUpdateHardwareStatus()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                string errMess = "Not connected";
                string shortMess = "Not connected";

                if (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).GetHWConnection())  
                {
                    errMess = Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).ErrorMessage;
                    shortMess = Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).ShortErrorMessage;
                }

                // The replacements run in a fixed order. Each code or spelling variant is first
                // normalized to one canonical English phrase, and that phrase is then replaced by
                // its localized resource string. The " - " separators become line breaks, and the
                // "Status: " prefix is removed whether or not a line break follows it.
                errMess = errMess.Replace(" - ", "\n");
                errMess = errMess.Replace("Status: \n", "");
                errMess = errMess.Replace("Status: ", "");
                errMess = errMess.Replace("No_Error", "no error");
                errMess = errMess.Replace("no error", "No error");
                errMess = errMess.Replace("No error", App.LoadString("KinstateNoError"));
                errMess = errMess.Replace("Not_Connected", "Not connected");
                errMess = errMess.Replace("NotConnected", "Not connected");
                errMess = errMess.Replace("Not connected", App.LoadString("KinstateNotConnected"));
                errMess = errMess.Replace("Ctrl Running", "Ctrl running");
                errMess = errMess.Replace("Ctrl running", App.LoadString("KinstateCtrlRunning"));
                errMess = errMess.Replace("Remote_disconnected", "Remote disconnected");
                errMess = errMess.Replace("Remote disconnected", App.LoadString("KinstateRemoteDisconnected"));

                // Underscores become line breaks only after the underscored tokens above
                // (No_Error, Not_Connected, Remote_disconnected) have been rewritten. Done
                // earlier, those tokens would be split instead.
                errMess = errMess.Replace("_", "\n");
                // For example, "Status: MNE_LAG" becomes "MNE_LAG" and then "MNE\nLAG". Each part
                // is then expanded and localized, giving the motor-not-enabled text and the
                // position-lag text on separate lines.
                errMess = errMess.Replace("MNE", "motor not enabled");
                errMess = errMess.Replace("motor not enabled", "Motors not enabled");
                errMess = errMess.Replace("Motors not enabled", App.LoadString("KinstateMotorNotEnabled"));
                errMess = errMess.Replace("COM", "comm watch dog");
                errMess = errMess.Replace("comm watch dog", "Comm. watchdog");
                errMess = errMess.Replace("Comm. watchdog", App.LoadString("KinstateCommWatchdog"));
                errMess = errMess.Replace("BOWD", "brown out or watch dog");
                errMess = errMess.Replace("brown out or watch dog", "Brown out/Watchdog");
                errMess = errMess.Replace("Brown out/Watchdog", App.LoadString("KinstateBrownOut"));
                // "VLAG" must be handled before the "LAG" rule below. Otherwise "VLAG" would match
                // "LAG" and become "Vposition lag".
                errMess = errMess.Replace("VLAG", "velLag");
                errMess = errMess.Replace("velLag", "Velocity lag");
                errMess = errMess.Replace("Velocity lag", App.LoadString("KinstateVelLag"));
                errMess = errMess.Replace("LAG", "position lag");
                errMess = errMess.Replace("position lag", "Position lag");
                errMess = errMess.Replace("Position lag", App.LoadString("KinstatePosLag"));
                errMess = errMess.Replace("ENC", "encoder error");
                errMess = errMess.Replace("encoder error", "Encoder error");
                errMess = errMess.Replace("Encoder error", App.LoadString("KinstateEncoderError"));
                errMess = errMess.Replace("OC", "over current");
                errMess = errMess.Replace("over current", "Overcurrent");
                errMess = errMess.Replace("Overcurrent", App.LoadString("KinstateOvercurrent"));
                errMess = errMess.Replace("CAN", "CAN error");
                errMess = errMess.Replace("CAN error", App.LoadString("KinstateCanError"));
                errMess = errMess.Replace("BUS", "bus dead");
                errMess = errMess.Replace("bus dead", "Bus dead");
                errMess = errMess.Replace("Bus dead", App.LoadString("KinstateBusDead"));
                errMess = errMess.Replace("DEAD", "module dead");
                errMess = errMess.Replace("module dead", "Module dead");
                errMess = errMess.Replace("Module dead", App.LoadString("KinstateModuleDead"));


                // The LED image is reloaded only when the message text has changed. It therefore
                // reflects the short status at that moment and is otherwise left as it is.
                if (m_HardwareStatusMessage.Text != errMess)
                {
                    // The short message is compared with its raw, unlocalized spellings. Green
                    // means no error or operation enabled, off means not connected, and any other
                    // value shows red.
                    if (shortMess == "No Error" || shortMess == "NoError" || shortMess == "No_Error" || shortMess == "operation_enabled")
                    {
                        BitmapImage circle = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RobotStatus/led_green_64.png"));
                        m_HardwareStatusLed.Source = circle;
                    }
                    else if (shortMess == "Not connected" || shortMess == "Not_Connected")
                    {
                        BitmapImage circle = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RobotStatus/led_off_64.png"));
                        m_HardwareStatusLed.Source = circle;
                    }
                    else
                    {
                        BitmapImage circle = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RobotStatus/led_red_64.png"));
                        m_HardwareStatusLed.Source = circle;
                    }

                    m_HardwareStatusMessage.Text = errMess;
                }
            }
            else
            {
                // With no valid active robot, a fixed message and the off LED are shown. They are
                // set only once, while the text differs.
                if (m_HardwareStatusMessage.Text != App.LoadString("HardwareStatusNoRobot"))
                {
                    m_HardwareStatusMessage.Text = App.LoadString("HardwareStatusNoRobot");
                    BitmapImage circle = new BitmapImage(new Uri("pack://application:,,,/DravaLix;component/Images/RobotStatus/led_off_64.png"));
                    m_HardwareStatusLed.Source = circle;
                }
            }
        }
        /// <summary>
        /// Called from the timer tick as well as from event handlers, so it checks thread access
        /// before touching the text blocks.
        /// </summary>
        private void UpdateFrequency()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateFrequency));
                return;
            }
            InvokeUpdateFrequency();
        }

        private void UpdateReferencing()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateReferencing));
                return;
            }
            InvokeUpdateReferencing();
        }


        private void UpdateHardwareStatus()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateHardwareStatus));
                return;
            }
            InvokeUpdateHardwareStatus();
        }

       






        /// <summary>
        /// Stopping here pairs with the Start in RobotStatusControl_Loaded, so no frequency
        /// refreshes are queued while the control is not shown.
        /// </summary>
        private void RobotStatusControl_Unloaded(object sender, RoutedEventArgs e)
        {
            m_RefreshTimer.Stop();
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateFrequency();
        }

        /// <summary>
        /// Clears the stored error messages in ComCentral before polling starts, each time the
        /// control is loaded.
        /// </summary>
        private void RobotStatusControl_Loaded(object sender, RoutedEventArgs e)
        {
            DataTypes.ComCentral.Instance.ResetErrorMessages();
            m_RefreshTimer.Start();
        }

        private void Instance_KinematicStatusChanged()
        {
            UpdateKinematicState();
        }

        private void Instance_VirtualBoxStatusChanged()
        {
            UpdateVirtualBoxState();
        }





        /// <summary>
        /// Formats the voltage with two decimals, so a reading of 24 shows as "24.00 V". This check
        /// uses IsConnected, whereas the referencing and hardware status updates use
        /// GetHWConnection().
        /// </summary>
        private void InvokeUpdateSupplyVoltage()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                if (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected)
                {
                    m_SupplyVoltage.Text = String.Format("{0:F2} V", Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).GetSupplyVoltage());
                }
                else
                {
                    m_SupplyVoltage.Text = App.LoadString("PowerSupplyNotAvailable");
                }
            }
            else
            {
                m_SupplyVoltage.Text = App.LoadString("PowerSupplyNotAvailable");
            }
        }

        /// <summary>
        /// The text and colour come straight from ComCentral. The error flag only selects red or
        /// the themed black brush.
        /// </summary>
        private void InvokeUpdateKinematicState()
        {
            m_KinematicState.Text = DataTypes.ComCentral.Instance.KinematicStatus;
            if(DataTypes.ComCentral.Instance.KinematicHasError)
            {
                m_KinematicState.Foreground = Brushes.Red;
            }
            else
            {
                m_KinematicState.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
            }
        }

        private void InvokeUpdateVirtualBoxState()
        {
            m_VirtualBoxState.Text = DataTypes.ComCentral.Instance.VirtualBoxStatus;
            if (DataTypes.ComCentral.Instance.VirtualBoxHasError)
            {
                m_VirtualBoxState.Foreground = Brushes.Red;
            }
            else
            {
                m_VirtualBoxState.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
            }
        }
        private void UpdateKinematicState()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateKinematicState));
                return;
            }
            InvokeUpdateKinematicState();
        }

        private void UpdateSupplyVoltage()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateSupplyVoltage));
                return;
            }
            InvokeUpdateSupplyVoltage();
        }

        private void UpdateVirtualBoxState()
        {
            if (!m_VirtualBoxState.Dispatcher.CheckAccess())
            {
                m_VirtualBoxState.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateVirtualBoxState));
                return;
            }
            InvokeUpdateVirtualBoxState();
        }






        /// <summary>
        /// Reads the active robot's name and type from the Blackboard. This is refreshed on project
        /// load, robot list changes and active robot changes.
        /// </summary>
        private void InvokeUpdateRobot()
        {
            m_RobotName.Text = DataTypes.Blackboard.Instance.ActiveRobotName;
            m_RobotType.Text = DataTypes.Blackboard.Instance.ActiveRobotType;
        }

        private void UpdateRobot()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateRobot));
                return;
            }
            InvokeUpdateRobot();
        }

        /// <summary>
        /// A parameterless delegate that wraps the InvokeUpdateX methods so they can be passed to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// The robot list or the active robot may have changed, so every robot-dependent field is
        /// refreshed. Expert mode visibility does not depend on the robot and is left alone.
        /// </summary>
        private void Instance_RobotListChanged()
        {
            UpdateRobot();
            UpdateReferencing();
            UpdateKinematicState();
            UpdateVirtualBoxState();
            UpdateHardwareStatus();
            UpdateFrequency();
            UpdateSupplyVoltage();
        }

        /// <summary>
        /// Performs the same full refresh as Instance_RobotListChanged, because every displayed
        /// value is read for the active robot.
        /// </summary>
        private void Instance_ActiveRobotChanged()
        {
            UpdateRobot();
            UpdateReferencing();
            UpdateKinematicState();
            UpdateVirtualBoxState();
            UpdateHardwareStatus();
            UpdateFrequency();
            UpdateSupplyVoltage();
        }

        #endregion
    }
}
