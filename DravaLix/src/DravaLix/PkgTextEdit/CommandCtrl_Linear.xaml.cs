/*
 * Edits a linear-motion command through WPF fields. UpdateLogic copies the command's data into the
 * fields: target position and angles, extra joints 7 to 9, coordinate source, variable name,
 * speed, acceleration, smoothing, description and abort condition. Each change handler writes one
 * field back into the command. It does so between SignalBeginEdit and SignalEndEdit and calls
 * SignalCaptionChanged, so the one-line summary from Caption can be rebuilt. TouchUpCommand
 * replaces the target with the current pose of robot 0 from the Blackboard. Replacing the command
 * through the Command setter re-runs UpdateLogic.
 */
using System;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_Linear : CommandCtrl
    {
        /// <summary>
        /// The command being edited. It may be null; UpdateLogic then shows a disabled placeholder
        /// state, and every change handler does nothing.
        /// </summary>
        Programs.CommandLinear MyCommand;

        #region Constructors

        /// <summary>
        /// InitializeComponent must run before UpdateLogic, because UpdateLogic writes to the named
        /// controls created from the XAML.
        /// </summary>
        public CommandCtrl_Linear(Programs.CommandLinear command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();

            MyCommand = command;
            UpdateLogic();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gives the base class the same command object, typed as the general command.
        /// </summary>
        public override Programs.Command GenericCommand => Command;
        /// <summary>
        /// Replacing the command refreshes every field. Code that only changes members of the
        /// current command, as TouchUpCommand does, does not trigger a refresh.
        /// </summary>
        public Programs.CommandLinear Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns the spin-button step for a joint: 0.1 for angular joints, 1 for linear ones.
        /// Joint indices run from 0 to 8; anything outside throws ArgumentOutOfRangeException.
        /// </summary>
        double JointIncrement(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            // The axis-count check applies only to joints 0 to 5. With nrOfAxis = 5, joint 5
            // throws ArgumentException, while joints 6 to 8 pass without any count check.
            if (joint < 6 && joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();

            // Only angular and linear joints are handled; any other joint type throws
            // NotImplementedException.
            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular: return 0.1;
                case Kinematic.JointType.Linear: return 1;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Numeric format for a joint's edit field: "F2" for angular joints and "F1" for linear
        /// ones. The checks are the same as in JointIncrement.
        /// </summary>
        string JointFormatString(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular: return "F2";
                case Kinematic.JointType.Linear: return "F1";
                default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Composite format used by Caption. An angular 12.345 becomes "12.3°", and a linear 250.6
        /// becomes "251 mm". The checks are the same as in JointIncrement.
        /// </summary>
        string JointFormat(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular: return "{0:F1}°";
                case Kinematic.JointType.Linear: return "{0:F0} mm";
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Unit label shown next to a joint field: "°" for angular joints, "mm" for linear ones.
        /// </summary>
        string JointUnits(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if (joint < 6 && joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular: return "°";
                case Kinematic.JointType.Linear: return "mm";
                default: throw new NotImplementedException();
            }
        }
        #endregion

        /// <summary>
        /// Touch-up is offered only when a command exists and its coordinates are literal, because
        /// a target taken from a variable has no stored pose to overwrite.
        /// </summary>
        public override bool CanTouchUp => MyCommand != null && MyCommand.coordSource != "Variable";
        public override void TouchUpCommand()
        {
            // Repeats the source check, so a caller that skips CanTouchUp cannot overwrite the
            // pose of a variable-sourced command.
            if (MyCommand.coordSource != "Variable")
            {
                DataTypes.RobotState tcpPos = new DataTypes.RobotState();
                string robotName = null;
                string robotType = null;
                string robotInfo = null;
                // Reads the name and type of robot index 0, then fills tcpPos with that robot's
                // current pose.
                DataTypes.Blackboard.Instance.GetNameAndType(0, ref robotName, ref robotType, ref robotInfo);
                DataTypes.Blackboard.Instance.GetPose(robotName, robotType, ref tcpPos);
                // Assigns through the Command getter, so UpdateLogic is not re-run. The following
                // lines push the new pose into the fields by hand.
                Command.targetPos = new DataTypes.RobotState(tcpPos);

                // The position is the translation column of the pose matrix (rows 0 to 2 of column
                // 3); the orientation comes from A, B and C.
                MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
                MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
                MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
                MyCoordA.Value = MyCommand.targetPos.A;
                MyCoordB.Value = MyCommand.targetPos.B;
                MyCoordC.Value = MyCommand.targetPos.C;

                // Extra joints 7 to 9 are stored at axis indices 6 to 8. Only the joints the robot
                // reports are copied.
                var robot = Robot;
                if (robot.HasJoint(6))
                    MyJoint7.Value = MyCommand.targetPos.axis[6];

                if (robot.HasJoint(7))
                    MyJoint8.Value = MyCommand.targetPos.axis[7];

                if (robot.HasJoint(8))
                    MyJoint9.Value = MyCommand.targetPos.axis[8];
            }
        }

        #region Logic

        /// <summary>
        /// Copies the command into the controls, with IsUpdating set for the whole refresh. When
        /// there is no command, it hides the extra joint fields behind their n/a labels, disables
        /// the groups, and zeroes the parameters and texts.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa7.Visibility = System.Windows.Visibility.Visible;

                MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa8.Visibility = System.Windows.Visibility.Visible;

                MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa9.Visibility = System.Windows.Visibility.Visible;

                MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                MyVariableTextBox.Text = "n/a";
                MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                MySourceComboBox.SelectedItem = 0;
                MySourceGroupBox.IsEnabled = false;

                MyParamsGroupBox.IsEnabled = false;
                MyAcceleration.Value = 0;
                MyVelocity.Value = 0;
                MySmoothing.Value = 0;

                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "n/a";
                
                MyAbortConditionGroupBox.IsEnabled = false;
                MyAbortCondition.Text = "";
            }
            else
            {
                // A command exists: enable the groups and load every value from it.
                MyAbortConditionGroupBox.IsEnabled = true;
                MyAbortCondition.Text = MyCommand.abortCondition;

                var robot = Robot;

                MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
                MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
                MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
                MyCoordA.Value = MyCommand.targetPos.A;
                MyCoordB.Value = MyCommand.targetPos.B;
                MyCoordC.Value = MyCommand.targetPos.C;

                // The position and angle fields are given no bounds.
                MyCoordX.Maximum = Double.PositiveInfinity;
                MyCoordY.Maximum = Double.PositiveInfinity;
                MyCoordZ.Maximum = Double.PositiveInfinity;
                MyCoordA.Maximum = Double.PositiveInfinity;
                MyCoordB.Maximum = Double.PositiveInfinity;
                MyCoordC.Maximum = Double.PositiveInfinity;
                MyCoordX.Minimum = Double.NegativeInfinity;
                MyCoordY.Minimum = Double.NegativeInfinity;
                MyCoordZ.Minimum = Double.NegativeInfinity;
                MyCoordA.Minimum = Double.NegativeInfinity;
                MyCoordB.Minimum = Double.NegativeInfinity;
                MyCoordC.Minimum = Double.NegativeInfinity;
                
                // Each extra joint field is shown only if the robot has that joint; it then gets
                // its value, unit, format and step from the helpers above. Otherwise its n/a label
                // is shown instead. The helpers are called with 6 to 8, so they skip the
                // axis-count check.
                if (robot.HasJoint(6))
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Visible;
                    MyUnits7.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa7.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint7.Value = MyCommand.targetPos.axis[6];
                    MyUnits7.Text = JointUnits(6);
                    MyJoint7.FormatString = JointFormatString(6);
                    MyJoint7.Increment = JointIncrement(6);
                    MyJoint7.Maximum = Double.PositiveInfinity;
                    MyJoint7.Minimum = Double.NegativeInfinity;
                }
                else
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa7.Visibility = System.Windows.Visibility.Visible;
                }

                if (robot.HasJoint(7))
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Visible;
                    MyUnits8.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa8.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint8.Value = MyCommand.targetPos.axis[7];
                    MyUnits8.Text = JointUnits(7);
                    MyJoint8.FormatString = JointFormatString(7);
                    MyJoint8.Increment = JointIncrement(7);
                    MyJoint8.Maximum = Double.PositiveInfinity;
                    MyJoint8.Minimum = Double.NegativeInfinity;
                }
                else
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa8.Visibility = System.Windows.Visibility.Visible;
                }

                if (robot.HasJoint(8))
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Visible;
                    MyUnits9.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa9.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint9.Value = MyCommand.targetPos.axis[8];
                    MyUnits9.Text = JointUnits(8);
                    MyJoint9.FormatString = JointFormatString(8);
                    MyJoint9.Increment = JointIncrement(8);
                    MyJoint9.Maximum = Double.PositiveInfinity;
                    MyJoint9.Minimum = Double.NegativeInfinity;
                }
                else
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa9.Visibility = System.Windows.Visibility.Visible;
                }

                MySourceGroupBox.IsEnabled = true;
                // Combo index 0 means "Variable" and index 1 means any other source.
                // MySourceComboBox_SelectedIndexChanged uses the same mapping in reverse.
                if (MyCommand.coordSource == "Variable")
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MySourceComboBox.SelectedIndex = 0;
                }
                else
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MySourceComboBox.SelectedIndex = 1;
                }
                // The variable name is loaded whatever the source, so switching the combo keeps
                // the name.
                MyVariableTextBox.Text = MyCommand.varName;

                MyParamsGroupBox.IsEnabled = true;
                // The field shows whole percentages. Math.Round rounds halves to the even
                // neighbour, so 37.5 shows as 38 and 36.5 as 36.
                MyAcceleration.Value = (int)Math.Round(MyCommand.accelerationPercent);
                MyVelocity.Value = MyCommand.velMms;
                MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);

                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;

                // Speed may not go below zero but has no upper bound.
                MyVelocity.Maximum = Double.PositiveInfinity;
                MyVelocity.Minimum = 0;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// One-line summary of the command; it is empty when there is no command. Both branches
        /// pass the speed, acceleration and smoothing to a localized template. A non-empty
        /// description is then appended after " - ".
        /// </summary>
        public override String Caption
        {
            get
            {
                if (MyCommand == null) return "";

                string desc = "";
                if (MyCommand.coordSource == "Variable")
                {
                    // Speed is formatted "F0" and the two percentages with "0", so a velMms of
                    // 125.7 appears as "126".
                    desc = App.LoadString("CommandCtrl_Linear_Caption_Variable", MyCommand.varName, String.Format("{0:F0}", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }
                else
                {
                    var robot = Robot;
                    string TargetPos = "";
                    // Each part ends with ", ", for example "X=1235 mm, " for 1234.56, so the
                    // built text always ends with a trailing separator before it goes into the
                    // template.
                    TargetPos += "X=" + String.Format("{0:F0} mm", MyCommand.targetPos.mat[0, 3]) + ", ";
                    TargetPos += "Y=" + String.Format("{0:F0} mm", MyCommand.targetPos.mat[1, 3]) + ", ";
                    TargetPos += "Z=" + String.Format("{0:F0} mm", MyCommand.targetPos.mat[2, 3]) + ", ";
                    TargetPos += "A=" + String.Format("{0:F1}°", MyCommand.targetPos.A) + ", ";
                    TargetPos += "B=" + String.Format("{0:F1}°", MyCommand.targetPos.B) + ", ";
                    TargetPos += "C=" + String.Format("{0:F1}°", MyCommand.targetPos.C) + ", ";

                    // E1 to E3 are the extra joints at axis indices 6 to 8. Each is formatted with
                    // its unit by JointFormat, and only if the robot has that joint.
                    if (robot.HasJoint(6))
                        TargetPos += "E1=" + String.Format(JointFormat(6), MyCommand.targetPos.axis[6]) + ", ";

                    if (robot.HasJoint(7))
                        TargetPos += "E2=" + String.Format(JointFormat(7), MyCommand.targetPos.axis[7]) + ", ";

                    if (robot.HasJoint(8))
                        TargetPos += "E3=" + String.Format(JointFormat(8), MyCommand.targetPos.axis[8]) + ", ";

                    desc = App.LoadString("CommandCtrl_Linear_Caption_Constant", TargetPos, String.Format("{0:F0}", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }

                if (MyCommand.Description != "")
                    desc += " - " + MyCommand.Description;

                return desc;
            }
        }

        /// <summary>
        /// Combo index 0 sets the source to "Variable"; any other index sets "Numerical". Only
        /// "Variable" is tested elsewhere, so every other value counts as literal coordinates. The
        /// group boxes are switched here directly rather than through UpdateLogic.
        /// </summary>
        private void MySourceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                // Every handler follows the same order: begin the edit, change one command member,
                // announce the new caption, then end the edit.
                SignalBeginEdit();
                if (MySourceComboBox.SelectedIndex == 0)
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyCommand.coordSource = "Variable";
                }
                else
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyCommand.coordSource = "Numerical";
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the variable name on every text change, whichever source is selected.
        /// </summary>
        private void MyVariableTextBox_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varName = MyVariableTextBox.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// An empty field is stored as 0 by GetValueOrDefault. X, Y and Z are cast to float before
        /// going into the pose matrix.
        /// </summary>
        private void MyCoordX_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[0, 3] = (float)MyCoordX.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Same as X, for row 1 of the translation column.
        /// </summary>
        private void MyCoordY_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[1, 3] = (float)MyCoordY.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Same as X, for row 2 of the translation column.
        /// </summary>
        private void MyCoordZ_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[2, 3] = (float)MyCoordZ.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// The angles go into the pose's A, B and C members without the float cast used for X, Y
        /// and Z.
        /// </summary>
        private void MyCoordA_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.A = MyCoordA.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Same as A, for the B angle.
        /// </summary>
        private void MyCoordB_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.B = MyCoordB.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Same as A, for the C angle.
        /// </summary>
        private void MyCoordC_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.C = MyCoordC.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Joint field 7 maps to axis index 6; an empty field stores 0.
        /// </summary>
        private void MyJoint7_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[6] = MyJoint7.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Joint field 8 maps to axis index 7.
        /// </summary>
        private void MyJoint8_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[7] = MyJoint8.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Joint field 9 maps to axis index 8.
        /// </summary>
        private void MyJoint9_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[8] = MyJoint9.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// An empty speed field stores 0.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velMms = MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// An empty field stores 0. UpdateLogic shows this value rounded to a whole number.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.accelerationPercent = (float)(MyAcceleration.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// An empty field stores 0. UpdateLogic shows this value rounded to a whole number.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.smoothness = (float)(MySmoothing.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Caption appends this text only when it is not the empty string.
        /// </summary>
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Copied verbatim from the text box on every change.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        #endregion
    }
}
