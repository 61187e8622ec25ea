/*
 * Edits a store-data command in the program text editor. The command holds a variable name, a
 * description and either a number or a position, and a position is either taken from the robot at
 * run time or given as fixed Cartesian and joint values. UpdateLogic copies the command into the
 * controls while IsUpdating is set, and each event handler copies one edited control back into the
 * command. MyType's selected index encodes the same mode as the command's varType and
 * InitializeWithCurrentPosition flag, so the two mappings must stay in step. RefreshAxes and the
 * Joint helpers shape the nine joint spin boxes to the active robot, and TouchUpCommand fills the
 * fixed position from a pose read from the Blackboard.
 */
using System;
using System.Windows.Controls;
using Programs;
using DataTypes;
using ActiveKinematic = Kinematic.KinematicsManager;
using Kinematic;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_StoreData : CommandCtrl
    {

        // Members
        private CommandStoreData MyCommand;

        // Construction / Destruction
        public CommandCtrl_StoreData(CommandStoreData command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            // InitializeComponent creates the named XAML controls, so it has to run before
            // UpdateLogic writes into them. MyCommand is also assigned before UpdateLogic because
            // UpdateLogic reads it; a null command is accepted and shown as a blank control.
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        // Properties
        public override Command GenericCommand
        {
            get
            {
                // Returns whatever command was passed to the constructor, which may be null; every
                // handler below guards against that case.
                return MyCommand;
            }
        }
        /// <summary>
        /// Touch-up is offered only for a position command with InitializeWithCurrentPosition
        /// cleared, which is the mode MyType shows as index 2. A null command yields false rather
        /// than throwing.
        /// </summary>
        public override bool CanTouchUp
        {
            get
            {
                return MyCommand != null && (MyCommand.varType == "position") && !MyCommand.InitializeWithCurrentPosition;
            }
        }
        /// <summary>
        /// Copies a pose read from the Blackboard into the command's fixed joint, position and
        /// orientation values, and mirrors each value into its spin box. It repeats the mode check
        /// from CanTouchUp, so in any other mode the call leaves the command untouched.
        /// </summary>
        public override void TouchUpCommand()
        {
            if ((MyCommand.varType == "position") && !MyCommand.InitializeWithCurrentPosition)
            {
                // The three strings start null and are filled by GetNameAndType for index 0.
                // GetPose then looks up the pose under that name and type and fills robot.
                RobotState robot = new RobotState();
                string name = null;
                string dataType = null;
                string dataDir = null;
                Blackboard.Instance.GetNameAndType(0, ref name, ref dataType, ref dataDir);
                Blackboard.Instance.GetPose(name, dataType, ref robot);
                IRobotHardware hardware = RobotHardware;
                // Slots 0 to 5 are the robot axes and slots 6 to 8 the external axes, matching
                // ConstantA1 to A6 and ConstantE1 to E3. Each if stands alone, not chained with
                // else, so every count is tested independently. For example, nrOfJoints = 4 and
                // nrOfExternalJoints = 1 fill slots 0 to 3 and slot 6, while slots 4, 5, 7 and 8
                // keep their previous values.
                if (hardware.HardwareProtocol.nrOfJoints > 0) {
                    MyCommand.InitialValuesJoints[0] = (float)robot.axis[0];
                    // The float cast happens before the control is set, so the spin box shows the
                    // stored, narrowed value rather than the raw axis reading.
                    ConstantA1.Value = MyCommand.InitialValuesJoints[0];
                } if (hardware.HardwareProtocol.nrOfJoints > 1) {
                    MyCommand.InitialValuesJoints[1] = (float)robot.axis[1];
                    ConstantA2.Value = MyCommand.InitialValuesJoints[1];
                } if (hardware.HardwareProtocol.nrOfJoints > 2) {
                    MyCommand.InitialValuesJoints[2] = (float)robot.axis[2];
                    ConstantA3.Value = MyCommand.InitialValuesJoints[2];
                } if (hardware.HardwareProtocol.nrOfJoints > 3) {
                    MyCommand.InitialValuesJoints[3] = (float)robot.axis[3];
                    ConstantA4.Value = MyCommand.InitialValuesJoints[3];
                } if (hardware.HardwareProtocol.nrOfJoints > 4) {
                    MyCommand.InitialValuesJoints[4] = (float)robot.axis[4];
                    ConstantA5.Value = MyCommand.InitialValuesJoints[4];
                } if (hardware.HardwareProtocol.nrOfJoints > 5) {
                    MyCommand.InitialValuesJoints[5] = (float)robot.axis[5];
                    ConstantA6.Value = MyCommand.InitialValuesJoints[5];
                } if (hardware.HardwareProtocol.nrOfExternalJoints > 0) {
                    MyCommand.InitialValuesJoints[6] = (float)robot.axis[6];
                    ConstantE1.Value = MyCommand.InitialValuesJoints[6];
                } if (hardware.HardwareProtocol.nrOfExternalJoints > 1) {
                    MyCommand.InitialValuesJoints[7] = (float)robot.axis[7];
                    ConstantE2.Value = MyCommand.InitialValuesJoints[7];
                } if (hardware.HardwareProtocol.nrOfExternalJoints > 2) {
                    MyCommand.InitialValuesJoints[8] = (float)robot.axis[8];
                    ConstantE3.Value = MyCommand.InitialValuesJoints[8];
                }
                // X, Y and Z come from column 3 of the first three rows of the pose matrix. A, B
                // and C come from the pose's separate angle fields and go into InitialValueOri.x,
                // .y and .z in that order, the same order used by Caption and the ConstantA, B and
                // C handlers.
                MyCommand.InitialValuePos.x = robot.mat[0, 3];
                MyCommand.InitialValuePos.y = robot.mat[1, 3];
                MyCommand.InitialValuePos.z = robot.mat[2, 3];
                MyCommand.InitialValueOri.x = (float)robot.A;
                MyCommand.InitialValueOri.y = (float)robot.B;
                MyCommand.InitialValueOri.z = (float)robot.C;
                ConstantX.Value = MyCommand.InitialValuePos.x;
                ConstantY.Value = MyCommand.InitialValuePos.y;
                ConstantZ.Value = MyCommand.InitialValuePos.z;
                ConstantA.Value = MyCommand.InitialValueOri.x;
                ConstantB.Value = MyCommand.InitialValueOri.y;
                ConstantC.Value = MyCommand.InitialValueOri.z;
            }
        }

        // Methods
        protected override void UpdateLogic()
        {
            // IsUpdating marks that the controls are being filled from the command rather than
            // edited by the user. It is cleared only at the end, after every control has been
            // written.
            IsUpdating = true;
            // With no command, the control is blanked and the type is shown as index 0. Every
            // change handler returns early while MyCommand is null, so these assignments cannot
            // write anything back.
            if (MyCommand == null) {
                MyDescription.Text = "";
                MyValue.Value = 0.0;
                MyVariable.Text = "";
                MyType.SelectedIndex = 0;
            }
            else {
                MyDescription.Text = MyCommand.Description;
                // varType is compared only against the literal "position". Any other value,
                // including null, is shown as a number at index 1.
                if (MyCommand.varType == "position") {
                    MyValue.Visibility = System.Windows.Visibility.Hidden;
                    MySeperator.Visibility = System.Windows.Visibility.Hidden;
                    MyCaption.Visibility = System.Windows.Visibility.Hidden;
                    // Index 0 means the pose is taken when the program runs, so none of the
                    // fixed-value groups is shown and the joint rows are not refreshed.
                    if (MyCommand.InitializeWithCurrentPosition) {
                        MyType.SelectedIndex = 0;
                        MyCartesianGroupBox.Visibility = System.Windows.Visibility.Hidden;
                        MyJointGroupBox.Visibility = System.Windows.Visibility.Hidden;
                        MyExternalsGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    } else {
                        // Set the unit of the robot
                        RefreshAxes();

                        // RefreshAxes runs just above this, so the joint rows get their units,
                        // formats and ranges before the groups become visible and before the
                        // values below are written into them.
                        MyType.SelectedIndex = 2;
                        MyCartesianGroupBox.Visibility = System.Windows.Visibility.Visible;
                        MyJointGroupBox.Visibility = System.Windows.Visibility.Visible;
                        MyExternalsGroupBox.Visibility = System.Windows.Visibility.Visible;
                    }
                } else{ // number
                    // Mode 1 shows only the single value box with its caption and separator, and
                    // hides all three position groups.
                    MyType.SelectedIndex = 1;
                    // Enable the value controls
                    MyValue.Visibility = System.Windows.Visibility.Visible;
                    MySeperator.Visibility = System.Windows.Visibility.Visible;
                    MyCaption.Visibility = System.Windows.Visibility.Visible;
                    // Disable all position controls
                    MyCartesianGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyJointGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyExternalsGroupBox.Visibility = System.Windows.Visibility.Hidden;
                }
                // Every fixed value and the number are written whatever the mode. Hidden controls
                // therefore hold the command's stored values, and a later change of MyType shows
                // them without reloading.
                ConstantX.Value = MyCommand.InitialValuePos.x;
                ConstantY.Value = MyCommand.InitialValuePos.y;
                ConstantZ.Value = MyCommand.InitialValuePos.z;
                ConstantA.Value = MyCommand.InitialValueOri.x;
                ConstantB.Value = MyCommand.InitialValueOri.y;
                ConstantC.Value = MyCommand.InitialValueOri.z;
                ConstantA1.Value = MyCommand.InitialValuesJoints[0];
                ConstantA2.Value = MyCommand.InitialValuesJoints[1];
                ConstantA3.Value = MyCommand.InitialValuesJoints[2];
                ConstantA4.Value = MyCommand.InitialValuesJoints[3];
                ConstantA5.Value = MyCommand.InitialValuesJoints[4];
                ConstantA6.Value = MyCommand.InitialValuesJoints[5];
                ConstantE1.Value = MyCommand.InitialValuesJoints[6];
                ConstantE2.Value = MyCommand.InitialValuesJoints[7];
                ConstantE3.Value = MyCommand.InitialValuesJoints[8];
                // varName and InitialValueNumber are loaded last; both also feed Caption.
                MyVariable.Text = MyCommand.varName;
                MyValue.Value = MyCommand.InitialValueNumber;
            }
            IsUpdating = false;
        }
        /// <summary>
        /// Builds the one-line summary for the program listing. A LoadString template for current
        /// position, fixed position or number is filled first, then placed with varName into the
        /// CommandCtrl_StoreData_Caption template. A null command gives an empty string.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null) return "";
                string caption = "";
                string desc = "";
                if (MyCommand.varType == "position") {
                    if (MyCommand.InitializeWithCurrentPosition) {
                        desc = App.LoadString("CommandCtrl_StoreData_CurrentPosition");
                    } else {
                        string pos = "";
                        // Cartesian values are shown with no decimals and angles with one. For
                        // example, X = 1234.56 gives "X=1235 mm" and A = 12.34 gives "A=12.3°".
                        pos += "X=" + String.Format("{0:F0} mm", MyCommand.InitialValuePos.x);
                        pos += ", Y=" + String.Format("{0:F0} mm", MyCommand.InitialValuePos.y);
                        pos += ", Z=" + String.Format("{0:F0} mm", MyCommand.InitialValuePos.z);
                        pos += ", A=" + String.Format("{0:F1}°", MyCommand.InitialValueOri.x);
                        pos += ", B=" + String.Format("{0:F1}°", MyCommand.InitialValueOri.y);
                        pos += ", C=" + String.Format("{0:F1}°", MyCommand.InitialValueOri.z);
                        // Only joints that the active robot's kinematic reports through HasJoint
                        // are listed, each formatted by JointFormat. An angular A2 of 45.27 gives
                        // ", A2=45.3°", a linear E1 of 500.4 gives ", E1=500 mm", and external
                        // joint i is read from slot i + 6.
                        for (int i = 0; i < 6; i++) if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(i))
							pos += ", A" + (i + 1).ToString() + "=" + string.Format(JointFormat(i), MyCommand.InitialValuesJoints[i]);
                        for (int i = 0; i < 3; i++) if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(i + 6))
							pos += ", E" + (i + 1).ToString() + "=" + string.Format(JointFormat(i + 6), MyCommand.InitialValuesJoints[i + 6]);
                        desc = App.LoadString("CommandCtrl_StoreData_Position", pos);
                    }
                } else {
                    // Unlike position values, the number uses its default ToString with no fixed
                    // decimal count.
                    desc = App.LoadString("CommandCtrl_StoreData_Value", MyCommand.InitialValueNumber.ToString());
                }
                caption = App.LoadString("CommandCtrl_StoreData_Caption", MyCommand.varName, desc);
                // A non-empty description is appended after " - "; an empty description adds
                // nothing.
                if (MyCommand.Description != "") caption += " - " + MyCommand.Description;
                return caption;
            }

        }

        // Event Handlers
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            // The command is updated between SignalBeginEdit and SignalEndEdit, and
            // SignalCaptionChanged comes after the change, so the caption is rebuilt from the new
            // text. Every handler below follows this same order.
            if (MyCommand != null) {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyVariable_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null) {
                SignalBeginEdit();
                // varName is the first argument of the caption template, so renaming the variable
                // changes the listing line at once.
                MyCommand.varName = MyVariable.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Returns the spin step for a joint slot: 0.1 for angular joints and 1.0 for linear ones.
        /// Slots 0 to 8 are accepted, and slots 0 to 5 must also be below the active robot's
        /// nrOfAxis; external slots 6 to 8 are not checked against that count. The joint type comes
        /// from RobotHardware.RobotKinematic, and any type other than Angular or Linear throws
        /// NotImplementedException.
        /// </summary>
        private double JointIncrement(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return 0.1;
            case JointType.Linear:  return 1.0;
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Returns the spin box display format, using the same checks as JointIncrement. Angular
        /// joints show two decimals and linear joints one, so 12.3456 shows as 12.35 and 250.04
        /// shows as 250.0.
        /// </summary>
        private string JointFormatString(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return "F2";
            case JointType.Linear: return "F1";
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Returns the composite format used by Caption: "{0:F1}°" for angular joints and "{0:F0}
        /// mm" for linear ones. The listing therefore shows one decimal fewer than the spin box.
        /// </summary>
        private string JointFormat(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return "{0:F1}°";
            case JointType.Linear:  return "{0:F0} mm";
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Returns the unit label shown next to a joint's spin box, matching the unit that
        /// JointFormat puts in the caption.
        /// </summary>
        private string JointUnits(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return "°";
            case JointType.Linear:  return "mm";
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Returns the upper bound: 180 for angular joints, and PositiveInfinity for linear joints
        /// so they are unbounded.
        /// </summary>
        private double JointMax(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return 180.0;
            case JointType.Linear:  return Double.PositiveInfinity;
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Returns the lower bound, which pairs with JointMax: an angular joint ranges over [-180,
        /// 180], and a linear joint has no lower limit.
        /// </summary>
        private double JointMin(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
            case JointType.Angular: return -180.0;
            case JointType.Linear:  return Double.NegativeInfinity;
            default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Configures the nine joint rows for the active robot. A present joint gets its unit text,
        /// plus the format, step and range of its spin box from the Joint helpers, and its No
        /// placeholder is hidden; an absent joint shows only the placeholder. If the Blackboard's
        /// active robot number is invalid, it returns at once and leaves every row as it was.
        /// </summary>
        private void RefreshAxes()
        {
            if (!ActiveKinematic.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot)) return;

            // HasJoint decides presence, but the helpers re-check slots 0 to 5 against nrOfAxis.
            // If HasJoint reports a slot at or beyond that count, the helper calls throw
            // ArgumentException.
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0)) {
                UnitA1.Text = JointUnits(0);
                UnitA1.Visibility = System.Windows.Visibility.Visible;
                ConstantA1.FormatString = JointFormatString(0);
                ConstantA1.Increment = JointIncrement(0);
                // For an angular joint the limits are [-180, 180]; for a linear joint they are
                // infinite on both sides.
                ConstantA1.Minimum = JointMin(0);
                ConstantA1.Maximum = JointMax(0);
                ConstantA1.Visibility = System.Windows.Visibility.Visible;
                NoA1.Visibility = System.Windows.Visibility.Hidden;
            } else {
                // Absent joints hide the box but do not clear it, so the command keeps its stored
                // value for that slot.
                UnitA1.Visibility = System.Windows.Visibility.Hidden;
                ConstantA1.Visibility = System.Windows.Visibility.Hidden;
                NoA1.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1)) {
                UnitA2.Text = JointUnits(1);
                UnitA2.Visibility = System.Windows.Visibility.Visible;
                ConstantA2.FormatString = JointFormatString(1);
                ConstantA2.Increment = JointIncrement(1);
                ConstantA2.Minimum = JointMin(1);
                ConstantA2.Maximum = JointMax(1);
                ConstantA2.Visibility = System.Windows.Visibility.Visible;
                NoA2.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitA2.Visibility = System.Windows.Visibility.Hidden;
                ConstantA2.Visibility = System.Windows.Visibility.Hidden;
                NoA2.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2)) {
                UnitA3.Text = JointUnits(2);
                UnitA3.Visibility = System.Windows.Visibility.Visible;
                ConstantA3.FormatString = JointFormatString(2);
                ConstantA3.Increment = JointIncrement(2);
                ConstantA3.Minimum = JointMin(2);
                ConstantA3.Maximum = JointMax(2);
                ConstantA3.Visibility = System.Windows.Visibility.Visible;
                NoA3.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitA3.Visibility = System.Windows.Visibility.Hidden;
                ConstantA3.Visibility = System.Windows.Visibility.Hidden;
                NoA3.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3)) {
                UnitA4.Text = JointUnits(3);
                UnitA4.Visibility = System.Windows.Visibility.Visible;
                ConstantA4.FormatString = JointFormatString(3);
                ConstantA4.Increment = JointIncrement(3);
                ConstantA4.Minimum = JointMin(3);
                ConstantA4.Maximum = JointMax(3);
                ConstantA4.Visibility = System.Windows.Visibility.Visible;
                NoA4.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitA4.Visibility = System.Windows.Visibility.Hidden;
                ConstantA4.Visibility = System.Windows.Visibility.Hidden;
                NoA4.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4)) {
                UnitA5.Text = JointUnits(4);
                UnitA5.Visibility = System.Windows.Visibility.Visible;
                ConstantA5.FormatString = JointFormatString(4);
                ConstantA5.Increment = JointIncrement(4);
                ConstantA5.Minimum = JointMin(4);
                ConstantA5.Maximum = JointMax(4);
                ConstantA5.Visibility = System.Windows.Visibility.Visible;
                NoA5.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitA5.Visibility = System.Windows.Visibility.Hidden;
                ConstantA5.Visibility = System.Windows.Visibility.Hidden;
                NoA5.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5)) {
                UnitA6.Text = JointUnits(5);
                UnitA6.Visibility = System.Windows.Visibility.Visible;
                ConstantA6.FormatString = JointFormatString(5);
                ConstantA6.Increment = JointIncrement(5);
                ConstantA6.Minimum = JointMin(5);
                ConstantA6.Maximum = JointMax(5);
                ConstantA6.Visibility = System.Windows.Visibility.Visible;
                NoA6.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitA6.Visibility = System.Windows.Visibility.Hidden;
                ConstantA6.Visibility = System.Windows.Visibility.Hidden;
                NoA6.Visibility = System.Windows.Visibility.Visible;
            }
            // Rows E1 to E3 use slots 6 to 8, the same slots that TouchUpCommand and Caption use
            // for external axes.
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6)) {
                UnitE1.Text = JointUnits(6);
                UnitE1.Visibility = System.Windows.Visibility.Visible;
                ConstantE1.FormatString = JointFormatString(6);
                ConstantE1.Increment = JointIncrement(6);
                ConstantE1.Minimum = JointMin(6);
                ConstantE1.Maximum = JointMax(6);
                ConstantE1.Visibility = System.Windows.Visibility.Visible;
                NoE1.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitE1.Visibility = System.Windows.Visibility.Hidden;
                ConstantE1.Visibility = System.Windows.Visibility.Hidden;
                NoE1.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7)) {
                UnitE2.Text = JointUnits(7);
                UnitE2.Visibility = System.Windows.Visibility.Visible;
                ConstantE2.FormatString = JointFormatString(7);
                ConstantE2.Increment = JointIncrement(7);
                ConstantE2.Minimum = JointMin(7);
                ConstantE2.Maximum = JointMax(7);
                ConstantE2.Visibility = System.Windows.Visibility.Visible;
                NoE2.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitE2.Visibility = System.Windows.Visibility.Hidden;
                ConstantE2.Visibility = System.Windows.Visibility.Hidden;
                NoE2.Visibility = System.Windows.Visibility.Visible;
            }
            if (ActiveKinematic.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8)) {
                UnitE3.Text = JointUnits(8);
                UnitE3.Visibility = System.Windows.Visibility.Visible;
                ConstantE3.FormatString = JointFormatString(8);
                ConstantE3.Increment = JointIncrement(8);
                ConstantE3.Minimum = JointMin(8);
                ConstantE3.Maximum = JointMax(8);
                ConstantE3.Visibility = System.Windows.Visibility.Visible;
                NoE3.Visibility = System.Windows.Visibility.Hidden;
            } else {
                UnitE3.Visibility = System.Windows.Visibility.Hidden;
                ConstantE3.Visibility = System.Windows.Visibility.Hidden;
                NoE3.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Turns the chosen mode into the command: index 0 is a position taken at run time, 1 is a
        /// number, and 2 is a fixed position. This is the inverse of the choice made in
        /// UpdateLogic. Any other index, including -1 when nothing is selected, throws
        /// NotImplementedException.
        /// </summary>
        private void MyType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null) {
                SignalBeginEdit();
                switch (MyType.SelectedIndex) {
                default:
                    throw new NotImplementedException();
                case 0: //current position
                    MyCommand.varType = "position";
                    // Disable the value controls
                    MyValue.Visibility = System.Windows.Visibility.Hidden;
                    MySeperator.Visibility = System.Windows.Visibility.Hidden;
                    MyCaption.Visibility = System.Windows.Visibility.Hidden;
                    // Cases 0 and 2 both set varType to "position", so this flag is the only thing
                    // that tells them apart.
                    MyCommand.InitializeWithCurrentPosition = true;
                    // Disable all position controls
                    MyCartesianGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyJointGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyExternalsGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 1: //number
                    MyCommand.varType = "number";
                    // Enable the value controls
                    MyValue.Visibility = System.Windows.Visibility.Visible;
                    MySeperator.Visibility = System.Windows.Visibility.Visible;
                    MyCaption.Visibility = System.Windows.Visibility.Visible;
                    // Fixed position and joint values stay in the command when switching to
                    // number; only their groups are hidden.
                    MyCommand.InitializeWithCurrentPosition = false;
                    // Disable all position controls
                    MyCartesianGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyJointGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyExternalsGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 2: //absolute position
                    MyCommand.varType = "position";
                    // Disable the value controls
                    MyValue.Visibility = System.Windows.Visibility.Hidden;
                    MySeperator.Visibility = System.Windows.Visibility.Hidden;
                    MyCaption.Visibility = System.Windows.Visibility.Hidden;
                    MyCommand.InitializeWithCurrentPosition = false;
                    // Set the unit of the robot
                    RefreshAxes();
                    // RefreshAxes has just run, so the joint rows match the active robot before
                    // the three groups are shown. The stored values themselves are not reloaded
                    // here.
                    MyCartesianGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyJointGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyExternalsGroupBox.Visibility = System.Windows.Visibility.Visible;
                    break;
                }
                // The caption depends on the mode even when no value changed, so it is signalled
                // after every branch that completes.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyValue_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null) {
                SignalBeginEdit();
                // An empty value box gives null, which is stored as 0.0.
                MyCommand.InitialValueNumber = MyValue.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantX_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared box is stored as 0, and the double from the control is narrowed to
                // float before it is stored.
                MyCommand.InitialValuePos.x = (float)(ConstantX.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantY_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuePos.y = (float)(ConstantY.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantZ_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuePos.z = (float)(ConstantZ.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // ConstantA, B and C fill .x, .y and .z of InitialValueOri, the same mapping
                // TouchUpCommand uses.
                MyCommand.InitialValueOri.x = (float)(ConstantA.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantB_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValueOri.y = (float)(ConstantB.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantC_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValueOri.z = (float)(ConstantC.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA1_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A1 owns slot 0 of InitialValuesJoints; the A handlers use slots 0 to 5 and the E
                // handlers use slots 6 to 8.
                MyCommand.InitialValuesJoints[0] = (float)(ConstantA1.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA2_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[1] = (float)(ConstantA2.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA3_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[2] = (float)(ConstantA3.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA4_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[3] = (float)(ConstantA4.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA5_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[4] = (float)(ConstantA5.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantA6_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[5] = (float)(ConstantA6.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantE1_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // E1 always writes slot 6, not the slot just past the robot's last axis.
                MyCommand.InitialValuesJoints[6] = (float)(ConstantE1.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantE2_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.InitialValuesJoints[7] = (float)(ConstantE2.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ConstantE3_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // E3 writes slot 8, the highest slot every Joint helper accepts.
                MyCommand.InitialValuesJoints[8] = (float)(ConstantE3.Value ?? 0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
