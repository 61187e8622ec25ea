/*
 * A WPF editor for a circular motion command. UpdateLogic copies the command's helper point, end
 * point, orientation, external axes, angle, speed settings, texts and source mode into the named
 * controls. Each change handler writes its control back into the command between SignalBeginEdit
 * and SignalEndEdit, calling SignalCaptionChanged so the Caption text can be rebuilt. The
 * IsUpdating flag is set while code assigns control values; only the position handler and the
 * three touch-up handlers check it. The touch-up buttons copy the robot's current pose from
 * RobotState into the command.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using DravaLix;
using Kinematic;
using DataTypes;
using DravaLix.PkgUserInterface;
using Programs;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Circular.xaml
    /// </summary>
    public partial class CommandCtrl_Circular : CommandCtrl
    {
        /// <summary>
        /// Hides the base Command with the typed CommandCircular. The handlers and Caption read it
        /// directly; a null value makes them do nothing or return an empty caption.
        /// </summary>
        public new CommandCircular Command { get; set; } = null;

        /// <summary>
        /// Exposes the same typed command through the base Command type, so base-class code reaches
        /// this instance through GenericCommand.
        /// </summary>
        public override Command GenericCommand => Command;

        /// <summary>
        /// The two handler delegates go to the base class, which these members reach through
        /// RobotHardware and Robot.
        /// </summary>
        public CommandCtrl_Circular(CommandCircular command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) 
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            // Creates the named controls from XAML; UpdateLogic writes into them, so it must run
            // first.
            InitializeComponent();

            // Assigned before UpdateLogic because UpdateLogic dereferences Command without a null
            // check.
            this.Command = command;

            // Fills every control from the command once at construction.
            UpdateLogic();
        }

        protected override void UpdateLogic()
        {
            // While true, TbPosition_ValueChanged ignores the ValueChanged events raised by the
            // assignments below. Without it, the first coordinate set here would write all twelve
            // boxes back, including ones not yet filled.
            IsUpdating = true;

            MyVelocity.Value = Command.velMms;
            // Acceleration and smoothing are rounded to whole numbers for display. Math.Round
            // rounds midpoints to even, so 49.6 becomes 50 and 2.5 becomes 2.
            MyAcceleration.Value = (int)Math.Round(Command.accelerationPercent);
            MySmoothing.Value = (int)Math.Round(Command.smoothness);

            tbP2X.Value = (Double)Command.PosHelper.x;
            tbP2Y.Value = (Double)Command.PosHelper.y;
            tbP2Z.Value = (Double)Command.PosHelper.z;

            tbP3X.Value = (Double)Command.PosEnd.x;
            tbP3Y.Value = (Double)Command.PosEnd.y;
            tbP3Z.Value = (Double)Command.PosEnd.z;

            tbP3A.Value = (Double)Command.OriTarget.x;
            tbP3B.Value = (Double)Command.OriTarget.y;
            tbP3C.Value = (Double)Command.OriTarget.z;

            // get the hardware
            IRobotHardware robotHardware = this.RobotHardware;

            // Joints 6, 7 and 8 map to ExtTarget[0], [1] and [2]. If a joint exists, its box gets
            // the units and format string from UnitsProvider for that joint index, then its value.
            if (Robot.HasJoint(6))
            {
                tbE1.Visibility = System.Windows.Visibility.Visible;
                tE1NA.Visibility = System.Windows.Visibility.Collapsed;

                tE1Unit.Visibility = System.Windows.Visibility.Visible;
                tE1Unit.Text = UnitsProvider.Instance.JointUnits(robotHardware.RobotKinematic, 6);
                tbE1.FormatString = UnitsProvider.Instance.JointFormatString(robotHardware.RobotKinematic, 6);
                tbE1.Value = (Double) Command.ExtTarget[0];
            }
            else
            {
                // If the joint is absent, the box and unit are collapsed and the not-available
                // label is shown. The box keeps its earlier value.
                tbE1.Visibility = System.Windows.Visibility.Collapsed;
                tE1NA.Visibility = System.Windows.Visibility.Visible;

                tE1Unit.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (Robot.HasJoint(7))
            {
                tbE2.Visibility = System.Windows.Visibility.Visible;
                tE2NA.Visibility = System.Windows.Visibility.Collapsed;

                tE2Unit.Visibility = System.Windows.Visibility.Visible;
                tE2Unit.Text = UnitsProvider.Instance.JointUnits(robotHardware.RobotKinematic, 7);
                tbE2.FormatString = UnitsProvider.Instance.JointFormatString(robotHardware.RobotKinematic, 7);
                tbE2.Value = (Double) Command.ExtTarget[1];
            }
            else
            {
                tbE2.Visibility = System.Windows.Visibility.Collapsed;
                tE2NA.Visibility = System.Windows.Visibility.Visible;

                tE2Unit.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (Robot.HasJoint(8))
            {
                tbE3.Visibility = System.Windows.Visibility.Visible;
                tE3NA.Visibility = System.Windows.Visibility.Collapsed;

                tE3Unit.Visibility = System.Windows.Visibility.Visible;
                tE3Unit.Text = UnitsProvider.Instance.JointUnits(robotHardware.RobotKinematic, 8);
                tbE3.FormatString = UnitsProvider.Instance.JointFormatString(robotHardware.RobotKinematic, 8);
                tbE3.Value = (Double) Command.ExtTarget[2];
            }
            else
            {
                tbE3.Visibility = System.Windows.Visibility.Collapsed;
                tE3NA.Visibility = System.Windows.Visibility.Visible;

                tE3Unit.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The angle box is editable only when the command ends at an angle, and the radio
            // button mirrors that flag.
            tbAngle.Value = Command.Angle;
            tbAngle.IsEnabled = Command.UseAngle;
            rbEndAtAngle.IsChecked = Command.UseAngle;

            MyAbortCondition.Text = Command.AbortCondition;
            MyDescription.Text = Command.Description;

            // Index 0 means points come from variables and index 1 means constant coordinates.
            // MySourceComboBox_SelectedIndexChanged uses the same mapping.
            MySourceComboBox.SelectedIndex = Command.FromVariable ? 0 : 1;

            MyVariableGroupBox.Visibility = Command.FromVariable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            MyConstantGroupBox.Visibility = Command.FromVariable ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            tbP2Var.Text = Command.VariableHelperName;
            tbP3Var.Text = Command.VariableEndName;

            // The velocity upper bound comes from the active robot's cartesian maximum velocity.
            // With no active robot it is unbounded; the lower bound is always 0.
            RobotMaster r = KinematicsManager.Instance.GetActiveRobot();
            if (r != null)
                MyVelocity.Maximum = r.kinematic.cartMaxVelocity;
            else
                MyVelocity.Maximum = Double.PositiveInfinity;
            MyVelocity.Minimum = 0;

            IsUpdating = false;
        }

        /// <summary>
        /// Shared by all coordinate, orientation and external-axis boxes. Whichever box changed, it
        /// rewrites all twelve command values in one edit. Each value is narrowed to float, and an
        /// empty box becomes 0. The external values are written even when their boxes are hidden.
        /// </summary>
        private void TbPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Command != null)
            {
                if (!IsUpdating)
                {
                    this.SignalBeginEdit();

                    Command.PosHelper.x = (float)(tbP2X.Value ?? 0.0);
                    Command.PosHelper.y = (float)(tbP2Y.Value ?? 0.0);
                    Command.PosHelper.z = (float)(tbP2Z.Value ?? 0.0);

                    Command.PosEnd.x = (float)(tbP3X.Value ?? 0.0);
                    Command.PosEnd.y = (float)(tbP3Y.Value ?? 0.0);
                    Command.PosEnd.z = (float)(tbP3Z.Value ?? 0.0);

                    Command.OriTarget.x = (float)(tbP3A.Value ?? 0.0);
                    Command.OriTarget.y = (float)(tbP3B.Value ?? 0.0);
                    Command.OriTarget.z = (float)(tbP3C.Value ?? 0.0);

                    Command.ExtTarget[0] = (float)(tbE1.Value ?? 0.0);
                    Command.ExtTarget[1] = (float)(tbE2.Value ?? 0.0);
                    Command.ExtTarget[2] = (float)(tbE3.Value ?? 0.0);

                    this.SignalCaptionChanged();
                    this.SignalEndEdit();
                }
            }
        }

        /// <summary>
        /// Reads the end-at-angle radio button; a null IsChecked counts as false. It updates
        /// UseAngle and enables or disables the angle box to match.
        /// </summary>
        private void RbEndAtChanged(object sender, RoutedEventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.UseAngle = rbEndAtAngle.IsChecked ?? false;
                tbAngle.IsEnabled = Command.UseAngle;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the angle as a double; an empty box stores 0.0.
        /// </summary>
        private void TbAngle_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.Angle = tbAngle.Value ?? 0.0;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Index 0 shows the variable group and sets FromVariable. Any other index shows the
        /// constant group and clears it, the reverse of the mapping in UpdateLogic.
        /// </summary>
        private void MySourceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                if (MySourceComboBox.SelectedIndex == 0)
                {
                    this.MyConstantGroupBox.Visibility = System.Windows.Visibility.Collapsed;
                    this.MyVariableGroupBox.Visibility = System.Windows.Visibility.Visible;

                    Command.FromVariable = true;
                }
                else
                {
                    this.MyConstantGroupBox.Visibility = System.Windows.Visibility.Visible;
                    this.MyVariableGroupBox.Visibility = System.Windows.Visibility.Collapsed;

                    Command.FromVariable = false;
                }

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the helper point's variable name as typed, including an empty string. Caption
        /// uses it in variable mode.
        /// </summary>
        private void TbP2Var_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.VariableHelperName = tbP2Var.Text;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the end point's variable name as typed. Caption uses it in variable mode.
        /// </summary>
        private void TbP3Var_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.VariableEndName = tbP3Var.Text;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// GetValueOrDefault turns an empty velocity box into 0.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.velMms = MyVelocity.Value.GetValueOrDefault();

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the acceleration as float; an empty box gives 0. UpdateLogic rounds it again when
        /// it displays it.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.accelerationPercent = (float)(MyAcceleration.Value ?? 0.0);

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the smoothing as float; an empty box gives 0.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.smoothness = (float)(MySmoothing.Value ?? 0.0);

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Copies the abort condition text into the command unchanged.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.AbortCondition = MyAbortCondition.Text;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        /// <summary>
        /// Copies the description into the command. A non-empty description is appended to the
        /// caption.
        /// </summary>
        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                this.SignalBeginEdit();

                Command.Description = MyDescription.Text;

                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }


        /// <summary>
        /// Builds the caption from localized format strings. Variable mode shows the two variable
        /// names; constant mode shows both points with F0 formatting, so 123.6 appears as "124". An
        /// angle part is added only when UseAngle is set. The velocity, acceleration and smoothing
        /// part always follows. A non-empty description is appended after " - ".
        /// </summary>
        public override string Caption
        {
            get
            {
                if (Command != null)
                {
                    String s;
                    if (Command.FromVariable)
                        s = App.LoadString("CommandCtrl_Circular_Caption_Variable", Command.VariableHelperName, Command.VariableEndName);
                    else
                        s = App.LoadString("CommandCtrl_Circular_Caption_Constant",
                                    String.Format("{0:F0}", Command.PosHelper.x),
                                    String.Format("{0:F0}", Command.PosHelper.y),
                                    String.Format("{0:F0}", Command.PosHelper.z),
                                    String.Format("{0:F0}", Command.PosEnd.x),
                                    String.Format("{0:F0}", Command.PosEnd.y),
                                    String.Format("{0:F0}", Command.PosEnd.z));
                    if(Command.UseAngle)
                        s += App.LoadString("CommandCtrl_Circular_Caption_Angle",
                                    String.Format("{0:F0}", Command.Angle));

                    s += App.LoadString("CommandCtrl_Circular_Caption_End",
                                    String.Format("{0:F0}", Command.velMms),
                                    String.Format("{0:F0}", Command.accelerationPercent),
                                    String.Format("{0:F0}", Command.smoothness));

                    // Only the empty string is treated as no description here.
                    if (Command.Description != "")
                        s = s + " - " + Command.Description;
                    return s;
                }
                else
                    return "";
            }
        }

        /// <summary>
        /// Teaches the helper point from the robot's current pose. The pose matrix's column 3, rows
        /// 0 to 2, holds the translation. IsUpdating is set so assigning the boxes does not make
        /// TbPosition_ValueChanged read all boxes again. The whole change is one begin/end edit.
        /// </summary>
        private void bTouchUpPos1_Click(object sender, RoutedEventArgs e)
        {
            if (Command != null)
            {
                if (!IsUpdating)
                {
                    IsUpdating = true;

                    this.SignalBeginEdit();

                    RobotState s = this.Robot.RobotState;
                    // The matrix elements are assigned to the command's coordinates without an
                    // explicit cast.
                    Command.PosHelper.x = s.mat[0, 3];
                    Command.PosHelper.y = s.mat[1, 3];
                    Command.PosHelper.z = s.mat[2, 3];

                    tbP2X.Value = s.mat[0, 3];
                    tbP2Y.Value = s.mat[1, 3];
                    tbP2Z.Value = s.mat[2, 3];

                    this.SignalCaptionChanged();
                    this.SignalEndEdit();

                    IsUpdating = false;
                }
            }
        }

        /// <summary>
        /// Same as bTouchUpPos1_Click, but the current translation goes into the end point and its
        /// three boxes.
        /// </summary>
        private void bTouchUpPos2_Click(object sender, RoutedEventArgs e)
        {
            if (Command != null)
            {
                if (!IsUpdating)
                {
                    IsUpdating = true;

                    this.SignalBeginEdit();

                    RobotState s = this.Robot.RobotState;
                    Command.PosEnd.x = s.mat[0, 3];
                    Command.PosEnd.y = s.mat[1, 3];
                    Command.PosEnd.z = s.mat[2, 3];

                    tbP3X.Value = s.mat[0, 3];
                    tbP3Y.Value = s.mat[1, 3];
                    tbP3Z.Value = s.mat[2, 3];

                    this.SignalCaptionChanged();
                    this.SignalEndEdit();

                    IsUpdating = false;
                }
            }
        }

        /// <summary>
        /// Teaches the end orientation from the robot state's A, B and C values and the external
        /// targets from axis entries 6 to 8. These match joints 6 to 8 used in UpdateLogic.
        /// </summary>
        private void bTouchUpOriExt_Click(object sender, RoutedEventArgs e)
        {
            if (Command != null)
            {
                if (!IsUpdating)
                {
                    IsUpdating = true;

                    this.SignalBeginEdit();

                    RobotState s = this.Robot.RobotState;

                    // Each value is narrowed to float before it is stored.
                    Command.OriTarget.x = (float)s.A;
                    Command.OriTarget.y = (float)s.B;
                    Command.OriTarget.z = (float)s.C;

                    Command.ExtTarget.x = (float)s.axis[6];
                    Command.ExtTarget.y = (float)s.axis[7];
                    Command.ExtTarget.z = (float)s.axis[8];

                    // The boxes are filled from the stored float values rather than from the raw
                    // state, so the display shows what the command now holds.
                    tbP3A.Value = (Double)Command.OriTarget.x;
                    tbP3B.Value = (Double)Command.OriTarget.y;
                    tbP3C.Value = (Double)Command.OriTarget.z;

                    tbE1.Value = (Double)Command.ExtTarget[0];
                    tbE2.Value = (Double)Command.ExtTarget[1];
                    tbE3.Value = (Double)Command.ExtTarget[2];

                    // Caption text does not include orientation or external axes, but the caption
                    // change is still signalled so that every edit follows the same sequence.
                    this.SignalCaptionChanged();
                    this.SignalEndEdit();

                    IsUpdating = false;
                }
            }
        }
    }
}
