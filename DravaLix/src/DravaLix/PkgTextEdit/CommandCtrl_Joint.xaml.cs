/*
 * WPF editor panel for a joint-move program command. It mirrors a CommandJoint's nine axis
 * targets, position source, motion parameters, description and abort condition into named
 * controls, and writes each user edit straight back into that command. UpdateLogic is the single
 * path from command to controls: it runs from the constructor and whenever the Command property is
 * reassigned, and with no command it greys out and blanks the panel. The reverse path is the set
 * of change handlers, which bracket each write with SignalBeginEdit and SignalEndEdit and raise
 * SignalCaptionChanged so the one-line Caption can be rebuilt. Per-joint unit, format, step and
 * limits come from a family of helpers that ask the robot kinematic whether a joint is angular or
 * linear, and TouchUpCommand replaces the target with a pose read from the shared Blackboard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataTypes;
using Kinematic;
using Programs;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_Joint : CommandCtrl
    {
        /// <summary>
        /// Public way to swap the edited command; assigning through it, unlike writing MyCommand
        /// directly, re-runs UpdateLogic so the controls never keep showing values from a previous
        /// command.
        /// </summary>
        public CommandJoint Command
        {
            get
            {
                return MyCommand;
            }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        /// <summary>
        /// Backing field that every handler reads and writes; null means no command is being
        /// edited, and UpdateLogic, Caption and each handler test for that before touching it.
        /// </summary>
        CommandJoint MyCommand;

        /// <summary>
        /// The two request handlers are passed straight to the base class; this class does not use
        /// them directly.
        /// </summary>
        public CommandCtrl_Joint(Programs.CommandJoint command,
            RequestRobotHardwareHandler requestRobotHardwareHandler,
            RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            // InitializeComponent must run first because UpdateLogic, called below, dereferences
            // the named XAML controls it creates.
            InitializeComponent();

            // Assigned to the field rather than the Command property so that UpdateLogic runs
            // exactly once, on the next statement.
            MyCommand = command;

            UpdateLogic();
        }

        /// <summary>
        /// Exposes the same command through the base Command type, for code that works with any
        /// CommandCtrl.
        /// </summary>
        public override Programs.Command GenericCommand
        {
            get
            {
                return Command;
            }
        }

        /// <summary>
        /// Spinner step for one joint: 0.1 per click for an angular joint, 1 for a linear one.
        /// Valid joints are 0 to 8; joints 0 to 5 must also be below the active robot's axis count
        /// or ArgumentException is thrown, while 6 to 8 are not checked against it. The same three
        /// guards open every Joint* helper below, and a joint type other than angular or linear
        /// falls through to NotImplementedException.
        /// </summary>
        double JointIncrement(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            // Example: with a five-axis active robot, joint 5 throws here, joint 4 passes, and
            // joint 6 passes whatever the axis count.
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return 0.1;
                case Kinematic.JointType.Linear:
                    return 1;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Numeric format for the joint's spinner: two decimals for angular joints and one for
        /// linear ones, so 12.345 displays as 12.35 when angular and 12.3 when linear.
        /// </summary>
        string JointFormatString(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return "F2";
                case Kinematic.JointType.Linear:
                    return "F1";
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Composite format used only by Caption; it carries the unit and uses fewer decimals than
        /// the spinner, so an angular 12.345 becomes "12.3°" and a linear 250.6 becomes "251 mm".
        /// </summary>
        string JointFormat(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return "{0:F1}°";
                case Kinematic.JointType.Linear:
                    return "{0:F0} mm";
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Unit label shown beside each joint spinner; it must agree with the unit built into
        /// JointFormat so the panel and the caption read the same.
        /// </summary>
        string JointUnits(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return "°";
                case Kinematic.JointType.Linear:
                    return "mm";
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Upper spinner limit; both joint types are unbounded, so the control itself does not
        /// clamp joint values.
        /// </summary>
        double JointMax(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return double.PositiveInfinity;
                case Kinematic.JointType.Linear:
                    return double.PositiveInfinity;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Lower spinner limit, mirroring JointMax with negative infinity for both joint types.
        /// </summary>
        double JointMin(int joint)
        {
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            if ((joint < 6) && (joint >= Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis)) throw new ArgumentException();

            switch (RobotHardware.RobotKinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return double.NegativeInfinity;
                case Kinematic.JointType.Linear:
                    return double.NegativeInfinity;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Touch-up is offered only for a numeric target; a variable-sourced command takes its
        /// position from varName, so there is no stored axis array to overwrite.
        /// </summary>
        public override bool CanTouchUp
        {
            get
            {
                return (MyCommand != null && MyCommand.coordSource != "Variable");
            }
        }

        /// <summary>
        /// Overwrites the command's target with the current pose from the Blackboard and refreshes
        /// the joint spinners; it does nothing when the source is "Variable". MyCommand must be
        /// non-null here, which is the check CanTouchUp adds on top of the source test.
        /// </summary>
        public override void TouchUpCommand()
        {
            if (MyCommand.coordSource != "Variable")
            {
                // Scratch state that GetPose fills by reference before it is copied into the
                // command.
                DataTypes.RobotState t = new DataTypes.RobotState();

                string name = null;
                string coordFrame = null;
                string toolUsed = null;

                // get current target
                DataTypes.Blackboard.Instance.GetNameAndType(
                                    blackboardType: 0,
                                    name: ref name,
                                    coordFrame: ref coordFrame,
                                    toolUsed: ref toolUsed);
                // Looks up the pose by the name and coordinate frame just returned for blackboard
                // type 0; the tool name is fetched alongside them but not passed on.
                DataTypes.Blackboard.Instance.GetPose(
                                    name: name, coordFrame: coordFrame,
                                    state: ref t);
                // set command target
                Command.targetPos = new RobotState(t);

                var r = RobotHardware;

                // update display
                if (Robot.HasJoint(0)) MyJoint1.Value = MyCommand.targetPos.axis[0];
                // Only joints the robot has are pushed to their spinners, matching the rows
                // UpdateLogic makes visible; hidden rows keep their earlier values.
                if (Robot.HasJoint(1)) MyJoint2.Value = MyCommand.targetPos.axis[1];
                if (Robot.HasJoint(2)) MyJoint3.Value = MyCommand.targetPos.axis[2];
                if (Robot.HasJoint(3)) MyJoint4.Value = MyCommand.targetPos.axis[3];
                if (Robot.HasJoint(4)) MyJoint5.Value = MyCommand.targetPos.axis[4];
                if (Robot.HasJoint(5)) MyJoint6.Value = MyCommand.targetPos.axis[5];

                // Slots 6 to 8 hold the additional axes, which Caption labels E1 to E3.
                if (Robot.HasJoint(6)) MyJoint7.Value = MyCommand.targetPos.axis[6];
                if (Robot.HasJoint(7)) MyJoint8.Value = MyCommand.targetPos.axis[7];
                if (Robot.HasJoint(8)) MyJoint9.Value = MyCommand.targetPos.axis[8];
            }
        }

        /// <summary>
        /// Single path from command to controls. With a command it shows or hides each of the nine
        /// joint rows and fills the source, parameter, description and abort-condition fields;
        /// without one it shows the n/a placeholders, zeroes the parameters and disables the group
        /// boxes. IsUpdating is raised for the whole refresh and cleared at the end.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand != null)
            {
                // Velocity has no upper bound and cannot go negative; acceleration and smoothing
                // limits are not set here.
                MyVelocity.Maximum = double.PositiveInfinity;
                MyVelocity.Minimum = 0;

                // Re-enabled because the no-command branch disables it; the same holds for the
                // source, parameter and description boxes further down, so each box disabled there
                // is enabled again in this branch.
                MyAbortConditionGroupBox.IsEnabled = true;
                MyAbortCondition.Text = MyCommand.abortCondition;

                var r = RobotHardware;

                // joint values
                if (Robot.HasJoint(0))
                {
                    // For a present joint the spinner and unit label are shown and the n/a
                    // placeholder hidden; the value comes from the matching targetPos.axis slot,
                    // and unit, format, step and limits from the Joint* helpers, so a joint that
                    // fails their guards throws here. The blocks below repeat this for joints 1 to
                    // 8.
                    MyJoint1.Visibility = System.Windows.Visibility.Visible;
                    MyUnits1.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa1.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint1.Value = MyCommand.targetPos.axis[0];
                    MyUnits1.Text = JointUnits(0);
                    MyJoint1.FormatString = JointFormatString(0);
                    MyJoint1.Increment = JointIncrement(0);
                    MyJoint1.Maximum = JointMax(0);
                    MyJoint1.Minimum = JointMin(0);
                }
                else
                {
                    // An absent joint shows only its n/a placeholder; its spinner keeps whatever
                    // value and settings it had before.
                    MyJoint1.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits1.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa1.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(1))
                {
                    MyJoint2.Visibility = System.Windows.Visibility.Visible;
                    MyUnits2.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa2.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint2.Value = MyCommand.targetPos.axis[1];
                    MyUnits2.Text = JointUnits(1);
                    MyJoint2.FormatString = JointFormatString(1);
                    MyJoint2.Increment = JointIncrement(1);
                    MyJoint2.Maximum = JointMax(1);
                    MyJoint2.Minimum = JointMin(1);
                }
                else
                {
                    MyJoint2.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits2.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa2.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(2))
                {
                    MyJoint3.Visibility = System.Windows.Visibility.Visible;
                    MyUnits3.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa3.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint3.Value = MyCommand.targetPos.axis[2];
                    MyUnits3.Text = JointUnits(2);
                    MyJoint3.FormatString = JointFormatString(2);
                    MyJoint3.Increment = JointIncrement(2);
                    MyJoint3.Maximum = JointMax(2);
                    MyJoint3.Minimum = JointMin(2);
                }
                else
                {
                    MyJoint3.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits3.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa3.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(3))
                {
                    MyJoint4.Visibility = System.Windows.Visibility.Visible;
                    MyUnits4.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa4.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint4.Value = MyCommand.targetPos.axis[3];
                    MyUnits4.Text = JointUnits(3);
                    MyJoint4.FormatString = JointFormatString(3);
                    MyJoint4.Increment = JointIncrement(3);
                    MyJoint4.Maximum = JointMax(3);
                    MyJoint4.Minimum = JointMin(3);
                }
                else
                {
                    MyJoint4.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits4.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa4.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(4))
                {
                    MyJoint5.Visibility = System.Windows.Visibility.Visible;
                    MyUnits5.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa5.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint5.Value = MyCommand.targetPos.axis[4];
                    MyUnits5.Text = JointUnits(4);
                    MyJoint5.FormatString = JointFormatString(4);
                    MyJoint5.Increment = JointIncrement(4);
                    MyJoint5.Maximum = JointMax(4);
                    MyJoint5.Minimum = JointMin(4);
                }
                else
                {
                    MyJoint5.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits5.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa5.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(5))
                {
                    MyJoint6.Visibility = System.Windows.Visibility.Visible;
                    MyUnits6.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa6.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint6.Value = MyCommand.targetPos.axis[5];
                    MyUnits6.Text = JointUnits(5);
                    MyJoint6.FormatString = JointFormatString(5);
                    MyJoint6.Increment = JointIncrement(5);
                    MyJoint6.Maximum = JointMax(5);
                    MyJoint6.Minimum = JointMin(5);
                }
                else
                {
                    MyJoint6.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits6.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa6.Visibility = System.Windows.Visibility.Visible;
                }

                // Joints 6 to 8 follow the same pattern; the Joint* helpers skip the axis-count
                // check for them, so HasJoint alone decides whether they appear.
                if (Robot.HasJoint(6))
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Visible;
                    MyUnits7.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa7.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint7.Value = MyCommand.targetPos.axis[6];
                    MyUnits7.Text = JointUnits(6);
                    MyJoint7.FormatString = JointFormatString(6);
                    MyJoint7.Increment = JointIncrement(6);
                    MyJoint7.Maximum = JointMax(6);
                    MyJoint7.Minimum = JointMin(6);
                }
                else
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa7.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(7))
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Visible;
                    MyUnits8.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa8.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint8.Value = MyCommand.targetPos.axis[7];
                    MyUnits8.Text = JointUnits(7);
                    MyJoint8.FormatString = JointFormatString(7);
                    MyJoint8.Increment = JointIncrement(7);
                    MyJoint8.Maximum = JointMax(7);
                    MyJoint8.Minimum = JointMin(7);
                }
                else
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa8.Visibility = System.Windows.Visibility.Visible;
                }

                if (Robot.HasJoint(8))
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Visible;
                    MyUnits9.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa9.Visibility = System.Windows.Visibility.Hidden;
                    MyJoint9.Value = MyCommand.targetPos.axis[8];
                    MyUnits9.Text = JointUnits(8);
                    MyJoint9.FormatString = JointFormatString(8);
                    MyJoint9.Increment = JointIncrement(8);
                    MyJoint9.Maximum = JointMax(8);
                    MyJoint9.Minimum = JointMin(8);
                }
                else
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa9.Visibility = System.Windows.Visibility.Visible;
                }

                // Source of position
                MySourceGroupBox.IsEnabled = true;
                // Only the exact string "Variable" selects the variable view at index 0; any other
                // value, whether "Numerical" or an unrecognised string, shows the constant view at
                // index 1.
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
                // varName is copied even in numeric mode, so the text is already in place if the
                // user switches the source.
                MyVariableTextBox.Text = MyCommand.varName;

                // parameters
                MyParamsGroupBox.IsEnabled = true;
                // Acceleration is shown as a whole number; Math.Round uses banker's rounding by
                // default, so 49.6 shows as 50 and 2.5 shows as 2.
                MyAcceleration.Value = (int)Math.Round((double)MyCommand.accelerationPercent);
                // velPercent is passed to the DoubleUpDown unrounded, so its fraction survives a
                // reload.
                MyVelocity.Value = MyCommand.velPercent;
                // Smoothness is rounded the same way, for example 10.4 shows as 10.
                MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);

                // description
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }
            else
            {
                // No command: all nine joint rows collapse to their n/a placeholders.
                MyJoint1.Visibility = System.Windows.Visibility.Hidden;
                MyUnits1.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa1.Visibility = System.Windows.Visibility.Visible;
                MyJoint2.Visibility = System.Windows.Visibility.Hidden;
                MyUnits2.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa2.Visibility = System.Windows.Visibility.Visible;
                MyJoint3.Visibility = System.Windows.Visibility.Hidden;
                MyUnits3.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa3.Visibility = System.Windows.Visibility.Visible;

                MyJoint4.Visibility = System.Windows.Visibility.Hidden;
                MyUnits4.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa4.Visibility = System.Windows.Visibility.Visible;
                MyJoint5.Visibility = System.Windows.Visibility.Hidden;
                MyUnits5.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa5.Visibility = System.Windows.Visibility.Visible;
                MyJoint6.Visibility = System.Windows.Visibility.Hidden;
                MyUnits6.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa6.Visibility = System.Windows.Visibility.Visible;

                MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa7.Visibility = System.Windows.Visibility.Visible;
                MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa8.Visibility = System.Windows.Visibility.Visible;
                MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa9.Visibility = System.Windows.Visibility.Visible;

                // Both source views are hidden and the source, parameter, description and
                // abort-condition boxes are disabled, so nothing can be edited until a command is
                // assigned.
                MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                MyVariableTextBox.Text = "n/a";
                MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                MySourceComboBox.SelectedItem = 0;
                MySourceGroupBox.IsEnabled = false;
                MyParamsGroupBox.IsEnabled = false;
                MyAcceleration.Value = 0;
                // If these setters raise change events, the handlers' MyCommand null check leaves
                // everything untouched, since no command is assigned in this branch.
                MyVelocity.Value = 0;
                MySmoothing.Value = 0;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "n/a";
                MyAbortConditionGroupBox.IsEnabled = false;
                MyAbortCondition.Text = "";
            }


            IsUpdating = false;
        }

        /// <summary>
        /// One-line summary built from localized templates through App.LoadString: the variable
        /// form passes varName, the numeric form a list of the present joints. Velocity,
        /// acceleration and smoothness follow as whole numbers via the "0" format, so a velPercent
        /// of 37.6 appears as 38. A non-empty Description is appended after " - ", and with no
        /// command the caption is empty.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }
                else
                {
                    string r;

                    if (MyCommand.coordSource == "Variable")
                    {
                        r = App.LoadString("CommandCtrl_Joint_Caption_Variable",
                                            MyCommand.varName,
                                            MyCommand.velPercent.ToString("0"),
                                            MyCommand.accelerationPercent.ToString("0"),
                                            MyCommand.smoothness.ToString("0"));
                    }
                    else
                    {
                        // Example for a robot with only an angular joint 0 at 12.345 and a linear
                        // joint 1 at 250.6: s becomes "A1=12.3°, A2=251 mm, ", trailing separator
                        // included, before it goes into the template.
                        string s = "";

                        var hardware = RobotHardware;

                        if (Robot.HasJoint(0)) s = s + "A1=" + string.Format(JointFormat(0), MyCommand.targetPos.axis[0]) + ", ";
                        if (Robot.HasJoint(1)) s = s + "A2=" + string.Format(JointFormat(1), MyCommand.targetPos.axis[1]) + ", ";
                        if (Robot.HasJoint(2)) s = s + "A3=" + string.Format(JointFormat(2), MyCommand.targetPos.axis[2]) + ", ";
                        if (Robot.HasJoint(3)) s = s + "A4=" + string.Format(JointFormat(3), MyCommand.targetPos.axis[3]) + ", ";
                        if (Robot.HasJoint(4)) s = s + "A5=" + string.Format(JointFormat(4), MyCommand.targetPos.axis[4]) + ", ";
                        if (Robot.HasJoint(5)) s = s + "A6=" + string.Format(JointFormat(5), MyCommand.targetPos.axis[5]) + ", ";

                        // Joints 6 to 8 are labelled E1 to E3 instead of continuing the A
                        // numbering.
                        if (Robot.HasJoint(6)) s = s + "E1=" + string.Format(JointFormat(6), MyCommand.targetPos.axis[6]) + ", ";
                        if (Robot.HasJoint(7)) s = s + "E2=" + string.Format(JointFormat(7), MyCommand.targetPos.axis[7]) + ", ";
                        if (Robot.HasJoint(8)) s = s + "E3=" + string.Format(JointFormat(8), MyCommand.targetPos.axis[8]) + ", ";


                        // Both templates receive the same three trailing arguments; only the first
                        // one differs between the variable and numeric forms.
                        r = App.LoadString("CommandCtrl_Joint_Caption_Constant",
                                                s,
                                                MyCommand.velPercent.ToString("0"),
                                                MyCommand.accelerationPercent.ToString("0"),
                                                MyCommand.smoothness.ToString("0"));
                    }

                    if (MyCommand.Description != "")
                    {
                        r = r + " - " + MyCommand.Description;
                    }

                    return r;
                }
            }
        }

        /// <summary>
        /// Index 0 writes "Variable" and any other index writes "Numerical", swapping which group
        /// box is visible; joint values and varName are left as they were, so switching back
        /// restores them.
        /// </summary>
        void MySourceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                // Each handler wraps its single change between SignalBeginEdit and SignalEndEdit
                // and raises SignalCaptionChanged after the command is updated, so the caption is
                // rebuilt from the new value.
                SignalBeginEdit();

                // variable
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
        /// Every text change is stored, so varName tracks the text box exactly, including an empty
        /// string.
        /// </summary>
        void MyVariableTextBox_TextChanged(object sender, EventArgs e)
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
        /// Writes the spinner value into axis slot 0; an emptied spinner stores 0 through
        /// GetValueOrDefault. The handlers for joints 2 to 9 below do the same for slots 1 to 8.
        /// </summary>
        private void MyJoint1_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[0] = MyJoint1.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint2_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[1] = MyJoint2.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint3_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[2] = MyJoint3.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint4_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[3] = MyJoint4.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint5_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[4] = MyJoint5.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint6_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[5] = MyJoint6.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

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
        /// Stored unrounded as a double; only the caption rounds it, and only for display.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velPercent = MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// A cleared acceleration control stores 0 through the null-coalescing fallback.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.accelerationPercent = MyAcceleration.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Smoothing uses the same fallback to 0 when its control is cleared.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.smoothness = MySmoothing.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Caption appends the description only when it is non-empty, so clearing it here removes
        /// the " - " suffix.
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
        /// The abort condition is stored as raw text; it does not appear in the caption, though the
        /// caption-changed signal is still raised.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
