/*
 * Shows and edits the active robot's gantry axis lengths and axis limits. It writes them back to
 * the robot's kinematic, to a CRI hardware client when one is usable, and to the robot config
 * file, then reloads the project. Becoming visible, or an attached event, runs Init. Init sorts
 * the kinematic into robotType, and InitGantry fills and enables the fields and sets
 * gantryInitialized. SaveAndReload asks about saving, then calls Apply, which calls ApplyGantry.
 * ApplyGantry relies on robotType and gantryInitialized left by the last Init, so Init must run
 * before any apply.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DataTypes;
using Hardware;
using Kinematic;
using System.Windows.Controls.Primitives;

namespace DravaLix.PkgUserInterface.Configuration
{
    using log4net;


    /// <summary>
    /// Interaction logic for RobotConfigurationControl.xaml
    /// </summary>
    public partial class RobotConfigurationControl : UserControl
    {
        /// <summary>
        /// One logger per class, keyed by the declaring type found through reflection; it is used
        /// only for the gantry field errors in ApplyGantry.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each named value matches one kinematic class tested in Init. Unknown means none matched,
        /// and neither switch in InitGantry or ApplyGantry has a case for it, so nothing is shown
        /// or written.
        /// </summary>
        private enum RobotType
        {
            Unknown = 0,
            Cartesian1Axis = 1,
            Cartesian2AxisLine = 2,
            Cartesian2AxisPlane = 3,
            Cartesian3Axis = 4,
        }
        /// <summary>
        /// Set by Init and read by both InitGantry and ApplyGantry. It keeps its earlier value when
        /// Init finds the active robot number not valid.
        /// </summary>
        private RobotType robotType;

        /// <summary>
        /// False while InitGantry runs and true once it returns, even when no robot matched.
        /// ApplyGantry writes nothing while it is false.
        /// </summary>
        private bool gantryInitialized;

        public RobotConfigurationControl()
        {
            InitializeComponent();
            // Refreshes the form each time the control is shown, so edits made elsewhere since the
            // last display are picked up.
            IsVisibleChanged += IsVisibleChangedHandler;
        }

        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool. Only the change to visible triggers a reload; hiding the
            // control keeps the current field values.
            bool newValue = (bool)e.NewValue;
            if (newValue == true)
            {
                Init();
            }
        }

        /// <summary>
        /// Routed-event signature so it can be attached as a handler; the sender and arguments are
        /// ignored.
        /// </summary>
        public void Init(object sender, RoutedEventArgs e)
        {
            Init();
        }

        public void Init()
        {
            int activeRobotNr = Blackboard.Instance.ActiveRobot;
            bool success = false;

            if (KinematicsManager.Instance.IsValidRobotNr(activeRobotNr))
            {
                RobotMaster robotMaster = KinematicsManager.Instance.Robot(activeRobotNr);
                // Maps the kinematic's runtime type to a RobotType value; any other kinematic
                // class becomes Unknown.
                if(robotMaster.kinematic is RobotKinematicCartesian1Axis)
                {
                    robotType = RobotType.Cartesian1Axis;
                }
                else if (robotMaster.kinematic is RobotKinematicCartesian2AxisLine)
                {
                    robotType = RobotType.Cartesian2AxisLine;
                }
                else if (robotMaster.kinematic is RobotKinematicCartesian2AxisPlane)
                {
                    robotType = RobotType.Cartesian2AxisPlane;
                }
                else if (robotMaster.kinematic is RobotKinematicCartesian3Axis)
                {
                    robotType = RobotType.Cartesian3Axis;
                }
                else
                {
                    robotType = RobotType.Unknown;
                }
            }

            // lNoConfig appears only when no section could be filled. For example, an Unknown type
            // makes InitGantry return false, which collapses the gantry group and shows lNoConfig.
            success = false;
            success |= InitGantry();
            lNoConfig.Visibility = (success ? Visibility.Collapsed : Visibility.Visible);
        }

        private bool InitGantry()
        {
            // Cleared first, so if a cast or field assignment below throws, ApplyGantry stays
            // inactive rather than reading a half-filled form.
            gantryInitialized = false;

            bool success = false;
            int activeRobotNr = Blackboard.Instance.ActiveRobot;

            if (KinematicsManager.Instance.IsValidRobotNr(activeRobotNr))
            {
                RobotMaster robotMaster = KinematicsManager.Instance.Robot(activeRobotNr);
                // Both optional axes start enabled, and each case turns off the axes its kinematic
                // does not have.
                bool showAxisY = true;
                bool showAxisZ = true;

                switch(robotType)
                {
                    case RobotType.Cartesian1Axis:
                        {
                            success = true;
                            RobotKinematicCartesian1Axis kin = (RobotKinematicCartesian1Axis)robotMaster.kinematic;
                            GantryLenX.Value = kin.m_LengthX0;
                            GantryLenY.Value = kin.m_LengthY0;
                            GantryLenZ.Value = kin.m_LengthZ3;
                            // Column 1 of minMaxValues, rows 0 to 2, feeds the X, Y and Z Max
                            // fields.
                            GantryMaxX.Value = kin.minMaxValues[0, 1];
                            GantryMaxY.Value = kin.minMaxValues[1, 1];
                            GantryMaxZ.Value = kin.minMaxValues[2, 1];
                            // The one-axis kinematic still loads Y and Z values into the fields,
                            // but they are disabled so the user can edit only X.
                            showAxisY = false;
                            showAxisZ = false;
                        }
                        break;
                    case RobotType.Cartesian2AxisLine:
                        {
                            success = true;
                            RobotKinematicCartesian2AxisLine kin = (RobotKinematicCartesian2AxisLine)robotMaster.kinematic;
                            GantryLenX.Value = kin.m_LengthX0;
                            // This kinematic has no Y axis, so Y is shown as 0. Its minMaxValues
                            // row 1 goes to the Z Max field, not to Y.
                            GantryLenY.Value = 0;
                            GantryLenZ.Value = kin.m_LengthZ2;
                            GantryMaxX.Value = kin.minMaxValues[0, 1];
                            GantryMaxY.Value = 0;
                            GantryMaxZ.Value = kin.minMaxValues[1, 1];
                            showAxisY = false;
                        }
                        break;
                    case RobotType.Cartesian2AxisPlane:
                        {
                            success = true;
                            RobotKinematicCartesian2AxisPlane kin = (RobotKinematicCartesian2AxisPlane)robotMaster.kinematic;
                            GantryLenX.Value = kin.m_LengthX0;
                            GantryLenY.Value = kin.m_LengthY0;
                            // The plane kinematic has no Z axis, so the Z fields show 0 and are
                            // disabled.
                            GantryLenZ.Value = 0;
                            GantryMaxX.Value = kin.minMaxValues[0, 1];
                            GantryMaxY.Value = kin.minMaxValues[1, 1];
                            GantryMaxZ.Value = 0;
                            showAxisZ = false;
                        }
                        break;
                    case RobotType.Cartesian3Axis:
                        {
                            success = true;
                            RobotKinematicCartesian3Axis kin = (RobotKinematicCartesian3Axis)robotMaster.kinematic;
                            GantryLenX.Value = kin.m_LengthX0;
                            GantryLenY.Value = kin.m_LengthY0;
                            GantryLenZ.Value = kin.m_LengthZ3;
                            GantryMaxX.Value = kin.minMaxValues[0, 1];
                            GantryMaxY.Value = kin.minMaxValues[1, 1];
                            GantryMaxZ.Value = kin.minMaxValues[2, 1];
                        }
                        break;
                }

                // Labels and input fields are switched together, so a missing axis looks disabled
                // as a whole.
                GantryLenYLabel.IsEnabled = showAxisY;
                GantryMaxYLabel.IsEnabled = showAxisY;
                GantryLenY.IsEnabled = showAxisY;
                GantryMaxY.IsEnabled = showAxisY;
                GantryLenZLabel.IsEnabled = showAxisZ;
                GantryMaxZLabel.IsEnabled = showAxisZ;
                GantryLenZ.IsEnabled = showAxisZ;
                GantryMaxZ.IsEnabled = showAxisZ;
            }

            gantryInitialized = true;
            // The group box is visible only when a case above matched.
            gbGantry.Visibility = (success ? Visibility.Visible : Visibility.Collapsed);
            return success;
        }

        private void Apply()
        {
            // hwInterface stays null unless the robot uses a CRI client with protocol version 16
            // or higher. A null value makes ApplyGantry update the local kinematic only.
            RobotMaster robotMaster = null;
            HardwareProtocolCRIClient hwInterface = null;
            int activeRobotNr = Blackboard.Instance.ActiveRobot;

            if (KinematicsManager.Instance.IsValidRobotNr(activeRobotNr))
            {
                robotMaster = KinematicsManager.Instance.Robot(activeRobotNr);
                if (robotMaster.HardwareInterface is HardwareProtocolCRIClient)
                {
                    hwInterface = (HardwareProtocolCRIClient)robotMaster.HardwareInterface;
                    // For example, version 15 shows the update-software message and drops the
                    // interface, but the local values are still applied.
                    if (hwInterface.ProtocolVersion < 16)
                    {
                        hwInterface = null;
                        MessageBox.Show(App.LoadString("RobotConfigurationUpdateSWMessage"), App.LoadString("RobotConfigurationMessageBoxTitle"));
                    }
                }
            }
            
            // Called even when the robot number is invalid or no interface qualifies; ApplyGantry
            // does its own checks.
            ApplyGantry(hwInterface);
        }

        private void ApplyGantry(HardwareProtocolCRIClient remoteInterface)
        {
            if (gantryInitialized)
            {
                int activeRobotNr = Blackboard.Instance.ActiveRobot;
                if (KinematicsManager.Instance.IsValidRobotNr(activeRobotNr))
                {
                    RobotMaster robotMaster = KinematicsManager.Instance.Robot(activeRobotNr);
                    switch (robotType)
                    {
                        case RobotType.Cartesian1Axis:
                            {
                                RobotKinematicCartesian1Axis kin = (RobotKinematicCartesian1Axis)robotMaster.kinematic;
                                // All six fields must have a value, even for disabled axes, or the
                                // kinematic is left unchanged and an error is logged. After this
                                // check the ?? 0.0 fallbacks are never reached.
                                if (GantryLenX.Value != null && GantryLenY.Value != null && GantryLenZ.Value != null && GantryMaxX.Value != null && GantryMaxY.Value != null && GantryMaxZ.Value != null)
                                {
                                    kin.m_LengthX0 = (float)(GantryLenX.Value ?? 0.0);
                                    kin.m_LengthY0 = (float)(GantryLenY.Value ?? 0.0);
                                    kin.m_LengthZ3 = (float)(GantryLenZ.Value ?? 0.0);
                                    kin.minMaxValues[0, 1] = (float)(GantryMaxX.Value ?? 0.0);
                                    kin.minMaxValues[1, 1] = (float)(GantryMaxY.Value ?? 0.0);
                                    kin.minMaxValues[2, 1] = (float)(GantryMaxZ.Value ?? 0.0);

                                    if (remoteInterface != null)
                                    {
                                        // Lengths are sent before limits, and the limits call
                                        // passes the whole minMaxValues array with the kinematic's
                                        // axis count.
                                        remoteInterface.SetGantryLength(kin.m_LengthX0, kin.m_LengthY0, kin.m_LengthZ3);
                                        remoteInterface.SetKinematicLimits(kin.minMaxValues, kin.nrOfAxis);
                                    }
                                }
                                else
                                {
                                    log.Error("Configuration: Could not parse gantry axis length or limit");
                                }
                            }
                            break;
                        case RobotType.Cartesian2AxisLine:
                            {
                                RobotKinematicCartesian2AxisLine kin = (RobotKinematicCartesian2AxisLine)robotMaster.kinematic;
                                if (GantryLenX.Value != null && GantryLenY.Value != null && GantryLenZ.Value != null && GantryMaxX.Value != null && GantryMaxY.Value != null && GantryMaxZ.Value != null)
                                {
                                    // Matches the layout InitGantry uses: the Y field is ignored,
                                    // the Z fields go to m_LengthZ2 and row 1, and row 2 is
                                    // cleared to 0.
                                    kin.m_LengthX0 = (float)(GantryLenX.Value ?? 0.0);
                                    kin.m_LengthZ2 = (float)(GantryLenZ.Value ?? 0.0);
                                    kin.minMaxValues[0, 1] = (float)(GantryMaxX.Value ?? 0.0);
                                    kin.minMaxValues[1, 1] = (float)(GantryMaxZ.Value ?? 0.0);
                                    kin.minMaxValues[2, 1] = 0;

                                    if (remoteInterface != null)
                                    {
                                        // No Y length exists for this kinematic, so 0 is sent in
                                        // its place.
                                        remoteInterface.SetGantryLength(kin.m_LengthX0, 0, kin.m_LengthZ2);
                                        remoteInterface.SetKinematicLimits(kin.minMaxValues, kin.nrOfAxis);
                                    }
                                }
                                else
                                {
                                    log.Error("Configuration: Could not parse gantry axis length or limit");
                                }
                            }
                            break;
                        case RobotType.Cartesian2AxisPlane:
                            {
                                RobotKinematicCartesian2AxisPlane kin = (RobotKinematicCartesian2AxisPlane)robotMaster.kinematic;
                                if (GantryLenX.Value != null && GantryLenY.Value != null && GantryLenZ.Value != null && GantryMaxX.Value != null && GantryMaxY.Value != null && GantryMaxZ.Value != null)
                                {
                                    // The Z fields are ignored here. Row 2 of the limits is zeroed
                                    // and the Z length is sent as 0, matching the zeros InitGantry
                                    // displays.
                                    kin.m_LengthX0 = (float)(GantryLenX.Value ?? 0.0);
                                    kin.m_LengthY0 = (float)(GantryLenY.Value ?? 0.0);
                                    kin.minMaxValues[0, 1] = (float)(GantryMaxX.Value ?? 0.0);
                                    kin.minMaxValues[1, 1] = (float)(GantryMaxY.Value ?? 0.0);
                                    kin.minMaxValues[2, 1] = 0;

                                    if (remoteInterface != null)
                                    {
                                        remoteInterface.SetGantryLength(kin.m_LengthX0, kin.m_LengthY0, 0);
                                        remoteInterface.SetKinematicLimits(kin.minMaxValues, kin.nrOfAxis);
                                    }
                                }
                                else
                                {
                                    log.Error("Configuration: Could not parse gantry axis length or limit");
                                }
                            }
                            break;
                        case RobotType.Cartesian3Axis:
                            {
                                RobotKinematicCartesian3Axis kin = (RobotKinematicCartesian3Axis)robotMaster.kinematic;
                                if (GantryLenX.Value != null && GantryLenY.Value != null && GantryLenZ.Value != null && GantryMaxX.Value != null && GantryMaxY.Value != null && GantryMaxZ.Value != null)
                                {
                                    // The three-axis case writes all three lengths and limit rows
                                    // one to one, just as InitGantry read them.
                                    kin.m_LengthX0 = (float)(GantryLenX.Value ?? 0.0);
                                    kin.m_LengthY0 = (float)(GantryLenY.Value ?? 0.0);
                                    kin.m_LengthZ3 = (float)(GantryLenZ.Value ?? 0.0);
                                    kin.minMaxValues[0, 1] = (float)(GantryMaxX.Value ?? 0.0);
                                    kin.minMaxValues[1, 1] = (float)(GantryMaxY.Value ?? 0.0);
                                    kin.minMaxValues[2, 1] = (float)(GantryMaxZ.Value ?? 0.0);

                                    if (remoteInterface != null)
                                    {
                                        remoteInterface.SetGantryLength(kin.m_LengthX0, kin.m_LengthY0, kin.m_LengthZ3);
                                        remoteInterface.SetKinematicLimits(kin.minMaxValues, kin.nrOfAxis);
                                    }
                                }
                                else
                                {
                                    log.Error("Configuration: Could not parse gantry axis length or limit");
                                }
                            }
                            break;
                    }
                }
            }
        }

        public void SaveAndReload(object sender, RoutedEventArgs e)
        {
            // Yes saves the project before the new values are applied, No applies without saving,
            // and Cancel returns with nothing changed.
            MessageBoxResult result = MessageBox.Show(App.LoadString("RobotConfigurationReloadQuestion"), App.LoadString("RobotConfigurationMessageBoxTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            switch(result)
            {
                case MessageBoxResult.Yes:
                    Scene.ProjectManager.Instance.SaveProject();
                    break;
                case MessageBoxResult.Cancel:
                    return;
            }

            // Must run before WriteToFile so the config file gets the edited values rather than
            // the old ones.
            Apply();
            bool updateActiveRobot = false;

            int activeRobotNr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(activeRobotNr))
            {
                RobotMaster robotMaster = KinematicsManager.Instance.Robot(activeRobotNr);
                try
                {
                    // A NotImplementedException from WriteToFile is ignored, so kinematics that
                    // cannot write a file still go through the reload.
                    robotMaster.kinematic.WriteToFile(robotMaster.RobotConfigFileName);
                }
                catch (NotImplementedException) {}

                //disconnect kinematic and hardware from backstage...
                if (robotMaster.HardwareInterface.GetConnectionStatus())
                {
                    robotMaster.HardwareInterface.Disconnect(true);
                }
                KinematicsManager.Instance.ShutdownRobot();

                //reload config file(s) and connect
                if (Scene.ProjectManager.Instance.OpenProject(Scene.ProjectManager.Instance.filename) && KinematicsManager.Instance.CountRobots > 0)
                {
                    KinematicsManager.Instance.Robot(0).LogRobotData();
                    Blackboard.Instance.ActiveRobot = 0;
                    Blackboard.Instance.SelectedRobotNr = 0;
                }

                // Set whenever the robot number was valid, even if reopening the project failed or
                // produced no robots.
                updateActiveRobot = true;
            }

            // The backstage view is closed in both cases. The status message only reports whether
            // the valid-robot path was taken.
            DravaLixControl.BackstageOpen(false);
            if(updateActiveRobot)
            {
                MainWindow.SetInformationStatus(App.LoadString("RobotConfigurationControl_DirectIFUpdated"));
            }
            else
            {
                MainWindow.SetInformationStatus(App.LoadString("RobotConfigurationControl_DirectIFUpdateError"));
            }
        }

    }
}
