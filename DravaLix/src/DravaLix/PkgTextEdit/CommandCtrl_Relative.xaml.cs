/*
 * Edits a relative-move command through a WPF control. It copies the command's fields into nine
 * axis boxes, a move-type combo box and the velocity, acceleration, smoothing, description and
 * abort-condition inputs, and writes each user change back into the same command object.
 * UpdateLogic is the single full refresh path: the constructor and the Command setter run it, and
 * it picks one of three layouts (joint, Cartesian base, Cartesian tool) from the command's move
 * type, then fills the three external-axis boxes that every layout shares. The joint layout and
 * the caption ask the robot which joints exist and take each joint's unit, display format and spin
 * step from its joint type. Every change handler brackets its write with SignalBeginEdit and
 * SignalEndEdit and signals a caption change in between, and Caption rebuilds its text from the
 * command on every read.
 */
using Kinematic;
using Programs;
using System;
using System.Windows;

namespace DravaLix.PkgTextEdit {
    /// <summary>
    /// CommandCtrl_Relative.xaml の相互作用ロジック
    /// </summary>
    public partial class CommandCtrl_Relative : CommandCtrl {
        // Private atributes
        private CommandRelative MyCommand;


        /// <summary>
        /// The command may be null, and UpdateLogic then shows the placeholder state instead of
        /// throwing; the two handlers are passed straight to the base class.
        /// </summary>
        public CommandCtrl_Relative(CommandRelative command,
                                    CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler,
                                    CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
                                    : base(requestRobotHardwareHandler, requestRobotMasterHandler) {
            // Must run first, because UpdateLogic reads and writes the named XAML controls, which
            // only exist after InitializeComponent has built the tree.
            InitializeComponent();

            // The field is stored before UpdateLogic runs, since UpdateLogic branches on MyCommand
            // to choose between the placeholder state and one of the three layouts.
            this.MyCommand = command;
            this.UpdateLogic();
        }

        public CommandRelative Command {
            get {
                return MyCommand;
            }
            // Replacing the command always re-runs the full refresh, so every control shows the
            // new command's values; assigning null switches the control to the placeholder state.
            set {
                MyCommand = value;
                this.UpdateLogic();
            }
        }

        public override Command GenericCommand {
            // Returns the same object as Command, typed as the base Command, so code written
            // against CommandCtrl can reach it without knowing the relative-move type.
            get { return this.Command; }
        }

        /// <summary>
        /// Angulo o distancia de incremento del joint
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        private double JointIncrement(int joint) {
            // Valid indexes run from 0 to 8. For 0–5 the index must also be below the active
            // robot's nrOfAxis, while 6–8 skip that check. For example, on a robot with 5 axes,
            // joint 5 throws ArgumentException but joint 6 reaches the type lookup. That lookup
            // goes through RobotHardware.RobotKinematic, not the KinematicsManager robot used for
            // the count. An angular joint steps by 0.1 per spin click and a linear one by 1, and
            // any other joint type throws.
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();
            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
                case JointType.Angular:
                    return 0.1;
                case JointType.Linear:
                    return 1;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// String de formatacion de un joint
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        private string JointFormatString(int joint) {
            // Uses the same index guards as JointIncrement. The result is the spin box
            // FormatString: an angular delta of 12.345 is shown as "12.35" and a linear one as
            // "12.3".
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();
            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
                case JointType.Angular:
                    return "F2";
                case JointType.Linear:
                    return "F1";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// String de formatacion de un joint con su unidad
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        private string JointFormat(int joint) {
            // Unlike JointFormatString, this returns a composite format for String.Format with the
            // unit attached, and it is used only by Caption. An angular 12.345 becomes "12.3°" and
            // a linear 250.6 becomes "251 mm", so captions show one decimal less than the edit
            // boxes.
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();
            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
                case JointType.Angular:
                    return "{0:F1}°";
                case JointType.Linear:
                    return "{0:F0} mm";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// unidad de un joint
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        private string JointUnits(int joint) {
            // Gives the unit label beside each box. With the same guards, an index the robot lacks
            // throws rather than returning a blank unit, so every caller checks Robot.HasJoint
            // first.
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();
            switch (RobotHardware.RobotKinematic.GetJointType(joint)) {
                case JointType.Angular:
                    return "°";
                case JointType.Linear:
                    return "mm";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Cartesian base-frame layout. Boxes 1–3 carry the X, Y and Z offsets in millimetres.
        /// Boxes 4–6 are hidden and their n/a markers shown, so the A, B and C captions appear with
        /// no editable value. Velocity switches to mm/s with one decimal and a step of 0.1 and is
        /// loaded from velMms. Boxes 7–9 are left alone because UpdateLogic fills them for every
        /// mode.
        /// </summary>
        private void SetLinearCart() {
            MyJoint1Cap.Text = "X:";
            MyJoint2Cap.Text = "Y:";
            MyJoint3Cap.Text = "Z:";
            MyJoint4Cap.Text = "A:";
            MyJoint5Cap.Text = "B:";
            MyJoint6Cap.Text = "C:";
            MyJointNa1.Visibility = Visibility.Hidden;
            MyJointNa2.Visibility = Visibility.Hidden;
            MyJointNa3.Visibility = Visibility.Hidden;
            MyJointNa4.Visibility = Visibility.Visible;
            MyJointNa5.Visibility = Visibility.Visible;
            MyJointNa6.Visibility = Visibility.Visible;
            MyJoint1.Visibility = Visibility.Visible;
            MyJoint2.Visibility = Visibility.Visible;
            MyJoint3.Visibility = Visibility.Visible;
            MyUnits1.Visibility = Visibility.Visible;
            MyUnits2.Visibility = Visibility.Visible;
            MyUnits3.Visibility = Visibility.Visible;
            MyJoint4.Visibility = Visibility.Hidden;
            MyJoint5.Visibility = Visibility.Hidden;
            MyJoint6.Visibility = Visibility.Hidden;
            MyUnits4.Visibility = Visibility.Hidden;
            MyUnits5.Visibility = Visibility.Hidden;
            MyUnits6.Visibility = Visibility.Hidden;
            MyJoint1.FormatString = "F1";
            MyJoint2.FormatString = "F1";
            MyJoint3.FormatString = "F1";
            MyJoint1.Increment = 1.0;
            MyJoint2.Increment = 1.0;
            MyJoint3.Increment = 1.0;
            MyUnits1.Text = "mm";
            MyUnits2.Text = "mm";
            MyUnits3.Text = "mm";
            MyVelocity.Maximum = KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;
            MyVelocity.FormatString = "F1";
            MyVelocity.Increment = 0.1;
            MyVelocity.Maximum = Double.PositiveInfinity;
            MyVelocityUnits.Text = "mm/s";
            MyVelocity.Value = MyCommand.velMms;

            // Rows 0, 1 and 2 of column 3 of deltaPos.mat hold the X, Y and Z offsets; the
            // MyJoint1–3 handlers write back to these same cells whenever the move type is not
            // Joint.
            MyJoint1.Value = MyCommand.deltaPos.mat[0, 3];
            MyJoint2.Value = MyCommand.deltaPos.mat[1, 3];
            MyJoint3.Value = MyCommand.deltaPos.mat[2, 3];
        }

        /// <summary>
        /// Same as SetLinearCart except that the captions carry a prime to mark tool-frame offsets.
        /// It reads the same mat cells and velMms, so only moType in the command tells a tool move
        /// from a base move.
        /// </summary>
        private void SetLinearTool() {
            MyJoint1Cap.Text = "X':";
            MyJoint2Cap.Text = "Y':";
            MyJoint3Cap.Text = "Z':";
            MyJoint4Cap.Text = "A':";
            MyJoint5Cap.Text = "B':";
            MyJoint6Cap.Text = "C':";
            MyJointNa1.Visibility = Visibility.Hidden;
            MyJointNa2.Visibility = Visibility.Hidden;
            MyJointNa3.Visibility = Visibility.Hidden;
            MyJointNa4.Visibility = Visibility.Visible;
            MyJointNa5.Visibility = Visibility.Visible;
            MyJointNa6.Visibility = Visibility.Visible;
            MyJoint1.Visibility = Visibility.Visible;
            MyJoint2.Visibility = Visibility.Visible;
            MyJoint3.Visibility = Visibility.Visible;
            MyUnits1.Visibility = Visibility.Visible;
            MyUnits2.Visibility = Visibility.Visible;
            MyUnits3.Visibility = Visibility.Visible;
            MyJoint4.Visibility = Visibility.Hidden;
            MyJoint5.Visibility = Visibility.Hidden;
            MyJoint6.Visibility = Visibility.Hidden;
            MyUnits4.Visibility = Visibility.Hidden;
            MyUnits5.Visibility = Visibility.Hidden;
            MyUnits6.Visibility = Visibility.Hidden;
            MyJoint1.FormatString = "F1";
            MyJoint2.FormatString = "F1";
            MyJoint3.FormatString = "F1";
            MyJoint1.Increment = 1.0;
            MyJoint2.Increment = 1.0;
            MyJoint3.Increment = 1.0;
            MyUnits1.Text = "mm";
            MyUnits2.Text = "mm";
            MyUnits3.Text = "mm";
            MyVelocity.Maximum = KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;
            MyVelocity.FormatString = "F1";
            MyVelocity.Increment = 0.1;
            MyVelocity.Maximum = Double.PositiveInfinity;
            MyVelocityUnits.Text = "mm/s";
            MyVelocity.Value = MyCommand.velMms;

            MyJoint1.Value = MyCommand.deltaPos.mat[0, 3];
            MyJoint2.Value = MyCommand.deltaPos.mat[1, 3];
            MyJoint3.Value = MyCommand.deltaPos.mat[2, 3];
        }

        /// <summary>
        /// Joint layout. Captions come from the "CommandCtrl_Relative_Axis" resource with the axis
        /// numbers 1–6. For each of joints 0–5 the robot has, the box is shown with its value from
        /// deltaPos.axis and gets its unit, format and step from that joint's type. A missing joint
        /// has its box and unit hidden and its n/a marker shown. Velocity becomes a whole-number
        /// percentage with a step of 1, read from velPercent.
        /// </summary>
        private void SetJoint() {

            MyJoint1Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "1" });
            MyJoint2Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "2" });
            MyJoint3Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "3" });
            MyJoint4Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "4" });
            MyJoint5Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "5" });
            MyJoint6Cap.Text = App.LoadString("CommandCtrl_Relative_Axis", new string[] { "6" });
            // The HasJoint test has to come before the Joint* helpers, because they throw for an
            // index from 0 to 5 at or above the active robot's axis count.
            if (Robot.HasJoint(0)) {
                MyJoint1.Visibility = Visibility.Visible;
                MyUnits1.Visibility = Visibility.Visible;
                MyJointNa1.Visibility = Visibility.Hidden;
                MyJoint1.Value = MyCommand.deltaPos.axis[0];
                MyUnits1.Text = JointUnits(0);
                MyJoint1.FormatString = JointFormatString(0);
                MyJoint1.Increment = JointIncrement(0);
            }
            else {
                MyJoint1.Visibility = Visibility.Hidden;
                MyUnits1.Visibility = Visibility.Hidden;
                MyJointNa1.Visibility = Visibility.Visible;
            }
            if (Robot.HasJoint(1)) {
                MyJoint2.Visibility = Visibility.Visible;
                MyUnits2.Visibility = Visibility.Visible;
                MyJointNa2.Visibility = Visibility.Hidden;
                MyJoint2.Value = MyCommand.deltaPos.axis[1];
                MyUnits2.Text = JointUnits(1);
                MyJoint2.FormatString = JointFormatString(1);
                MyJoint2.Increment = JointIncrement(1);
            }
            else {
                MyJoint2.Visibility = Visibility.Hidden;
                MyUnits2.Visibility = Visibility.Hidden;
                MyJointNa2.Visibility = Visibility.Visible;
            }
            if (Robot.HasJoint(2)) {
                MyJoint3.Visibility = Visibility.Visible;
                MyUnits3.Visibility = Visibility.Visible;
                MyJointNa3.Visibility = Visibility.Hidden;
                MyJoint3.Value = MyCommand.deltaPos.axis[2];
                MyUnits3.Text = JointUnits(2);
                MyJoint3.FormatString = JointFormatString(2);
                MyJoint3.Increment = JointIncrement(2);
            }
            else {
                MyJoint3.Visibility = Visibility.Hidden;
                MyUnits3.Visibility = Visibility.Hidden;
                MyJointNa3.Visibility = Visibility.Visible;
            }
            if (Robot.HasJoint(3)) {
                MyJoint4.Visibility = Visibility.Visible;
                MyUnits4.Visibility = Visibility.Visible;
                MyJointNa4.Visibility = Visibility.Hidden;
                MyJoint4.Value = MyCommand.deltaPos.axis[3];
                MyUnits4.Text = JointUnits(3);
                MyJoint4.FormatString = JointFormatString(3);
                MyJoint4.Increment = JointIncrement(3);
            }
            else {
                MyJoint4.Visibility = Visibility.Hidden;
                MyUnits4.Visibility = Visibility.Hidden;
                MyJointNa4.Visibility = Visibility.Visible;
            }
            if (Robot.HasJoint(4)) {
                MyJoint5.Visibility = Visibility.Visible;
                MyUnits5.Visibility = Visibility.Visible;
                MyJointNa5.Visibility = Visibility.Hidden;
                MyJoint5.Value = MyCommand.deltaPos.axis[4];
                MyUnits5.Text = JointUnits(4);
                MyJoint5.FormatString = JointFormatString(4);
                MyJoint5.Increment = JointIncrement(4);
            }
            else {
                MyJoint5.Visibility = Visibility.Hidden;
                MyUnits5.Visibility = Visibility.Hidden;
                MyJointNa5.Visibility = Visibility.Visible;
            }
            if (Robot.HasJoint(5)) {
                MyJoint6.Visibility = Visibility.Visible;
                MyUnits6.Visibility = Visibility.Visible;
                MyJointNa6.Visibility = Visibility.Hidden;
                MyJoint6.Value = MyCommand.deltaPos.axis[5];
                MyUnits6.Text = JointUnits(5);
                MyJoint6.FormatString = JointFormatString(5);
                MyJoint6.Increment = JointIncrement(5);
            }
            else {
                MyJoint6.Visibility = Visibility.Hidden;
                MyUnits6.Visibility = Visibility.Hidden;
                MyJointNa6.Visibility = Visibility.Visible;
            }
            // Velocity in this layout is a percentage shown without decimals, for example 50
            // rather than 50.0, and it steps by 1.
            MyVelocity.Maximum = 100;
            MyVelocity.FormatString = "F0";
            MyVelocity.Increment = 1.0;
            MyVelocity.Maximum = Double.PositiveInfinity;
            MyVelocityUnits.Text = "%";
            MyVelocity.Value = MyCommand.velPercent;
        }

        /// <summary>
        /// Rebuilds every control from MyCommand. IsUpdating is set for the whole refresh and
        /// cleared at the end; the change handlers in this class do not read the flag themselves.
        /// </summary>
        protected override void UpdateLogic() {
            this.IsUpdating = true;

            // Placeholder state: the external-axis boxes 7–9 are hidden behind n/a markers, the
            // numeric inputs are zeroed, the description shows "n/a" and the abort condition is
            // emptied. Boxes 1–6 keep whatever layout they last had.
            if (MyCommand == null) {
                MyJoint7.Visibility = Visibility.Hidden;
                MyUnits7.Visibility = Visibility.Hidden;
                MyJointNa7.Visibility = Visibility.Visible;
                MyJoint8.Visibility = Visibility.Hidden;
                MyUnits8.Visibility = Visibility.Hidden;
                MyJointNa8.Visibility = Visibility.Visible;
                MyJoint9.Visibility = Visibility.Hidden;
                MyUnits9.Visibility = Visibility.Hidden;
                MyJointNa9.Visibility = Visibility.Visible;
                MyTypeComboBox.SelectedItem = 0;
                MyAcceleration.Value = 0;
                MyVelocity.Value = 0.0;
                MySmoothing.Value = 0;
                MyDescription.Text = "n/a";
                MyAbortCondition.Text = "";
            }
            else {
                // The velocity range is reset to zero upward before the chosen layout writes the
                // velocity value and its own settings.
                MyVelocity.Minimum = 0.0;
                MyVelocity.Maximum = Double.PositiveInfinity;
                // The combo box index mapping here (0 Joint, 1 CartBase, 2 CartTool) must match
                // the one in MyTypeComboBox_SelectedIndexChanged. A move type outside these three
                // throws NotImplementedException.
                switch (MyCommand.moType) {
                    case CommandRelative.RelMoType.CartBase:
                        MyTypeComboBox.SelectedIndex = 1;
                        MyVelocity.Value = MyCommand.velMms;
                        SetLinearCart();
                        break;
                    case CommandRelative.RelMoType.CartTool:
                        MyTypeComboBox.SelectedIndex = 2;
                        MyVelocity.Value = MyCommand.velMms;
                        SetLinearTool();
                        break;
                    case CommandRelative.RelMoType.Joint:
                        MyTypeComboBox.SelectedIndex = 0;
                        MyVelocity.Value = MyCommand.velPercent;
                        SetJoint();
                        break;
                    default:
                        throw new NotImplementedException();
                }


                // External axes 6–8 are read from deltaPos.axis whatever the move type, so a
                // Cartesian move can still carry external-axis deltas. The Joint* helpers skip the
                // axis-count check for these indexes and only resolve the joint type.
                if (Robot.HasJoint(6)) {
                    MyJoint7.Visibility = Visibility.Visible;
                    MyUnits7.Visibility = Visibility.Visible;
                    MyJointNa7.Visibility = Visibility.Hidden;
                    MyJoint7.Value = MyCommand.deltaPos.axis[6];
                    MyUnits7.Text = JointUnits(6);
                    MyJoint7.FormatString = JointFormatString(6);
                    MyJoint7.Increment = JointIncrement(6);
                }
                else {
                    MyJoint7.Visibility = Visibility.Hidden;
                    MyUnits7.Visibility = Visibility.Hidden;
                    MyJointNa7.Visibility = Visibility.Visible;
                }
                if (Robot.HasJoint(7)) {
                    MyJoint8.Visibility = Visibility.Visible;
                    MyUnits8.Visibility = Visibility.Visible;
                    MyJointNa8.Visibility = Visibility.Hidden;
                    MyJoint8.Value = MyCommand.deltaPos.axis[7];
                    MyUnits8.Text = JointUnits(7);
                    MyJoint8.FormatString = JointFormatString(7);
                    MyJoint8.Increment = JointIncrement(7);
                }
                else {
                    MyJoint8.Visibility = Visibility.Hidden;
                    MyUnits8.Visibility = Visibility.Hidden;
                    MyJointNa8.Visibility = Visibility.Visible;
                }
                if (Robot.HasJoint(8)) {
                    MyJoint9.Visibility = Visibility.Visible;
                    MyUnits9.Visibility = Visibility.Visible;
                    MyJointNa9.Visibility = Visibility.Hidden;
                    MyJoint9.Value = MyCommand.deltaPos.axis[8];
                    MyUnits9.Text = JointUnits(8);
                    MyJoint9.FormatString = JointFormatString(8);
                    MyJoint9.Increment = JointIncrement(8);
                }
                else {
                    MyJoint9.Visibility = Visibility.Hidden;
                    MyUnits9.Visibility = Visibility.Hidden;
                    MyJointNa9.Visibility = Visibility.Visible;
                }

                // Math.Round uses banker's rounding by default, so 49.6 becomes 50 and 2.5 becomes
                // 2 before the cast to int for these integer inputs.
                MyAcceleration.Value = (int)Math.Round(MyCommand.accelerationPercent);
                MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);
                MyDescription.Text = MyCommand.Description;
                MyAbortCondition.Text = MyCommand.abortCondition;

                // All nine axis boxes are left unbounded in both directions, so a relative delta
                // of any sign or size is accepted; the bounds are set after the values have
                // already been assigned above.
                this.MyJoint1.Maximum = Double.PositiveInfinity;
                this.MyJoint1.Minimum = Double.NegativeInfinity;
                this.MyJoint2.Maximum = Double.PositiveInfinity;
                this.MyJoint2.Minimum = Double.NegativeInfinity;
                this.MyJoint3.Maximum = Double.PositiveInfinity;
                this.MyJoint3.Minimum = Double.NegativeInfinity;
                this.MyJoint4.Maximum = Double.PositiveInfinity;
                this.MyJoint4.Minimum = Double.NegativeInfinity;
                this.MyJoint5.Maximum = Double.PositiveInfinity;
                this.MyJoint5.Minimum = Double.NegativeInfinity;
                this.MyJoint6.Maximum = Double.PositiveInfinity;
                this.MyJoint6.Minimum = Double.NegativeInfinity;
                this.MyJoint7.Maximum = Double.PositiveInfinity;
                this.MyJoint7.Minimum = Double.NegativeInfinity;
                this.MyJoint8.Maximum = Double.PositiveInfinity;
                this.MyJoint8.Minimum = Double.NegativeInfinity;
                this.MyJoint9.Maximum = Double.PositiveInfinity;
                this.MyJoint9.Minimum = Double.NegativeInfinity;
            }

            this.IsUpdating = false;
        }

        public override string Caption {
            get {
                // Without a command the caption is empty.
                if (MyCommand == null) return "";
                string s = "(";
                string joints = "";
                // Each branch builds a list of "name=value, " pieces, which keeps a trailing comma
                // and space, and passes it as the first argument of a localized template.
                // Velocity, acceleration and smoothing follow it. For example, joints 0 and 1
                // angular at 10 and -5.24 give "A1=10.0°, A2=-5.2°, ", and a velPercent of 50
                // gives "50%".
                switch (MyCommand.moType) {
                    case CommandRelative.RelMoType.Joint:
                        if (Robot.HasJoint(0)) {
                            joints = joints + "A1=" + String.Format(JointFormat(0), MyCommand.deltaPos.axis[0]) + ", ";
                        }
                        if (Robot.HasJoint(1)) {
                            joints = joints + "A2=" + String.Format(JointFormat(1), MyCommand.deltaPos.axis[1]) + ", ";
                        }
                        if (Robot.HasJoint(2)) {
                            joints = joints + "A3=" + String.Format(JointFormat(2), MyCommand.deltaPos.axis[2]) + ", ";
                        }
                        if (Robot.HasJoint(3)) {
                            joints = joints + "A4=" + String.Format(JointFormat(3), MyCommand.deltaPos.axis[3]) + ", ";
                        }
                        if (Robot.HasJoint(4)) {
                            joints = joints + "A5=" + String.Format(JointFormat(4), MyCommand.deltaPos.axis[4]) + ", ";
                        }
                        if (Robot.HasJoint(5)) {
                            joints = joints + "A6=" + String.Format(JointFormat(5), MyCommand.deltaPos.axis[5]) + ", ";
                        }
                        if (Robot.HasJoint(6)) {
                            // External axes are labelled E1–E3 and follow A1–A6 in the same list.
                            joints = joints + "E1=" + String.Format(JointFormat(6), MyCommand.deltaPos.axis[6]) + ", ";
                        }
                        if (Robot.HasJoint(7)) {
                            joints = joints + "E2=" + String.Format(JointFormat(7), MyCommand.deltaPos.axis[7]) + ", ";
                        }
                        if (Robot.HasJoint(8)) {
                            joints = joints + "E3=" + String.Format(JointFormat(8), MyCommand.deltaPos.axis[8]) + ", ";
                        }
                        // Acceleration and smoothing are formatted with "0", so 49.6 is shown as
                        // "50".
                        s = App.LoadString("CommandCtrl_Relative_Caption_Joint", new string[] { joints, String.Format("{0:F0}%", MyCommand.velPercent), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0") });
                        break;
                    case CommandRelative.RelMoType.CartBase:
                        // X, Y and Z are always listed in Cartesian modes whatever joints exist,
                        // with no decimals, so 12.7 becomes "X=13 mm, ". The external axes that
                        // exist are appended after them with their own joint format.
                        joints = joints + "X=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[0, 3]) + ", ";
                        joints = joints + "Y=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[1, 3]) + ", ";
                        joints = joints + "Z=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[2, 3]) + ", ";
                        if (Robot.HasJoint(6)) {
                            joints = joints + "E1=" + String.Format(JointFormat(6), MyCommand.deltaPos.axis[6]) + ", ";
                        }
                        if (Robot.HasJoint(7)) {
                            joints = joints + "E2=" + String.Format(JointFormat(7), MyCommand.deltaPos.axis[7]) + ", ";
                        }
                        if (Robot.HasJoint(8)) {
                            joints = joints + "E3=" + String.Format(JointFormat(8), MyCommand.deltaPos.axis[8]) + ", ";
                        }
                        // Cartesian velocity is shown in whole mm/s, so 100.4 is shown as "100
                        // mm/s".
                        s = App.LoadString("CommandCtrl_Relative_Caption_Cart", new string[] { joints, String.Format("{0:F0} mm/s", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0") });
                        break;
                    case CommandRelative.RelMoType.CartTool:
                        // Same as the base branch, but with primed names and the tool template;
                        // the numbers come from the same mat cells.
                        joints = joints + "X'=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[0, 3]) + ", ";
                        joints = joints + "Y'=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[1, 3]) + ", ";
                        joints = joints + "Z'=" + String.Format("{0:F0} mm", MyCommand.deltaPos.mat[2, 3]) + ", ";
                        if (Robot.HasJoint(6)) {
                            joints = joints + "E1=" + String.Format(JointFormat(6), MyCommand.deltaPos.axis[6]) + ", ";
                        }
                        if (Robot.HasJoint(7)) {
                            joints = joints + "E2=" + String.Format(JointFormat(7), MyCommand.deltaPos.axis[7]) + ", ";
                        }
                        if (Robot.HasJoint(8)) {
                            joints = joints + "E3=" + String.Format(JointFormat(8), MyCommand.deltaPos.axis[8]) + ", ";
                        }
                        s = App.LoadString("CommandCtrl_Relative_Caption_Tool", new string[] { joints, String.Format("{0:F0} mm/s", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0") });
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // Only an exactly empty Description suppresses the " - " suffix; any other text is
                // appended as it stands.
                if (MyCommand.Description != "") {
                    s = s + " - " + MyCommand.Description;
                }
                return s;
            }
        }

        /// <summary>
        /// Switching the move type writes moType and re-lays boxes 1–6 and the velocity input
        /// through the matching setter. That setter loads values from the fields that belong to the
        /// new mode (deltaPos.axis or mat, velPercent or velMms), so each mode keeps its own data
        /// across switches. Boxes 7–9 and the other inputs are not refreshed here, and an index
        /// outside 0–2 throws.
        /// </summary>
        private void MyTypeComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                switch (MyTypeComboBox.SelectedIndex) {
                    case 0:
                        MyCommand.moType = CommandRelative.RelMoType.Joint;
                        SetJoint();
                        break;
                    case 1:
                        MyCommand.moType = CommandRelative.RelMoType.CartBase;
                        SetLinearCart();
                        break;
                    case 2:
                        MyCommand.moType = CommandRelative.RelMoType.CartTool;
                        SetLinearTool();
                        break;
                    default:
                        throw new NotImplementedException();
                }
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Box 1 writes axis[0] in joint mode and the X offset in mat[0, 3] otherwise, narrowed to
        /// float there. A cleared box (null Value) stores 0. Boxes 2 and 3 follow the same pattern.
        /// </summary>
        private void MyJoint1_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null)
                if (MyCommand != null) {
                    this.SignalBeginEdit();
                    if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                        MyCommand.deltaPos.axis[0] = MyJoint1.Value ?? default(double);
                    }
                    else {
                        MyCommand.deltaPos.mat[0, 3] = (float)(MyJoint1.Value ?? default(double));
                    }
                    this.SignalCaptionChanged();
                    this.SignalEndEdit();
                }
        }

        /// <summary>
        /// Writes axis[1] in joint mode, or the Y offset in mat[1, 3] narrowed to float; a null
        /// Value stores 0.
        /// </summary>
        private void MyJoint2_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null)
                if (MyCommand != null) {
                    this.SignalBeginEdit();
                    if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                        MyCommand.deltaPos.axis[1] = MyJoint2.Value ?? default(double);
                    }
                    else {
                        MyCommand.deltaPos.mat[1, 3] = (float)(MyJoint2.Value ?? default(double));
                    }
                    this.SignalCaptionChanged();
                    this.SignalEndEdit();
                }
        }

        /// <summary>
        /// Writes axis[2] in joint mode, or the Z offset in mat[2, 3] narrowed to float; a null
        /// Value stores 0.
        /// </summary>
        private void MyJoint3_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null)
                if (MyCommand != null) {
                    this.SignalBeginEdit();
                    if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                        MyCommand.deltaPos.axis[2] = MyJoint3.Value ?? default(double);
                    }
                    else {
                        MyCommand.deltaPos.mat[2, 3] = (float)(MyJoint3.Value ?? default(double));
                    }
                    this.SignalCaptionChanged();
                    this.SignalEndEdit();
                }
        }

        /// <summary>
        /// Boxes 4–6 write only in joint mode. In both Cartesian layouts these boxes are hidden,
        /// and the handler still brackets the edit and signals a caption change without storing
        /// anything.
        /// </summary>
        private void MyJoint4_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                    MyCommand.deltaPos.axis[3] = MyJoint4.Value ?? default(double);
                }
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Fifth axis box: stores to axis[4] only when the move type is Joint.
        /// </summary>
        private void MyJoint5_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                    MyCommand.deltaPos.axis[4] = MyJoint5.Value ?? default(double);
                }
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Sixth axis box: stores to axis[5] only when the move type is Joint.
        /// </summary>
        private void MyJoint6_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                    MyCommand.deltaPos.axis[5] = MyJoint6.Value ?? default(double);
                }
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// External-axis boxes 7–9 write axis[6] to axis[8] in every move type, matching
        /// UpdateLogic, which shows them in every layout; a null Value stores 0.
        /// </summary>
        private void MyJoint7_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.deltaPos.axis[6] = MyJoint7.Value ?? default(double);
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Second external axis, stored to axis[7] in any move type.
        /// </summary>
        private void MyJoint8_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.deltaPos.axis[7] = MyJoint8.Value ?? default(double);
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Third external axis, stored to axis[8] in any move type.
        /// </summary>
        private void MyJoint9_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.deltaPos.axis[8] = MyJoint9.Value ?? default(double);
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// In joint mode the value goes to velPercent and in both Cartesian modes to velMms. The
        /// other field is left untouched, so switching back to a mode brings back its earlier
        /// velocity.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                if (MyCommand.moType == CommandRelative.RelMoType.Joint) {
                    MyCommand.velPercent = MyVelocity.Value ?? default(double);
                }
                else {
                    MyCommand.velMms = MyVelocity.Value ?? default(double);
                }
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// A null value stores 0. The stored float keeps whatever the input holds, and UpdateLogic
        /// rounds it again when the control is refreshed.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.accelerationPercent = (float)(MyAcceleration.Value ?? 0.0);
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Handled the same way as acceleration: a null value stores 0, and the value is kept as a
        /// float in the command.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.smoothness = (float)(MySmoothing.Value ?? 0.0);
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// The description also feeds the " - " suffix that Caption appends, which is why a caption
        /// change is signalled.
        /// </summary>
        private void MyDescription_TextChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// The abort condition is stored exactly as typed; nothing in this control parses or checks
        /// it.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                this.SignalBeginEdit();
                MyCommand.abortCondition = MyAbortCondition.Text;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }
    }
}
