/*
 * Loads the program editor's default motion, output and wait settings from the shared Blackboard
 * singleton into the dialog's fields, and writes them back only when Save is clicked. The
 * constructor must build the XAML controls before Init fills them. Save substitutes a fixed
 * fallback for each field left without a value and then closes. Cancel closes without touching the
 * Blackboard.
 */
using System.Collections.Generic;
using Fluent;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for ProgramEditorConfiguration.xaml
    /// </summary>
    public partial class ProgramEditorConfiguration : RibbonWindow
    {
        public ProgramEditorConfiguration()
        {
            InitializeComponent();

            // Runs after InitializeComponent because the named fields are only assigned once the
            // XAML tree is created.
            Init();
        }

        private void Init()
        {
            tbVelPercent.Value = DataTypes.Blackboard.Instance.DefaultVelPercent;
            tbVelMMs.Value = DataTypes.Blackboard.Instance.DefaultVelMms;
            tbAccel.Value = DataTypes.Blackboard.Instance.DefaultAcceleration;
            tbSmoothing.Value = DataTypes.Blackboard.Instance.DefaultSmoothing;
            tbSetVelVelocity.Value = DataTypes.Blackboard.Instance.DefaultVelModeVelocity;
            tbSetVelAcceleration.Value = DataTypes.Blackboard.Instance.DefaultVelModeAcceleration;

            // The output number is stored zero-based but shown one-based, so a stored 20 appears
            // as 21.
            tbDOut.Value = DataTypes.Blackboard.Instance.DefaultDIONum + 1;
            tbWaitDuration.Value = DataTypes.Blackboard.Instance.DefaultWaitDuration;

            // The upper bound of tbVelMMs comes from the active robot's cartMaxVelocity, or is a
            // fixed 5000 when no robot is active.
            var robot = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            if (robot != null)
            {
                tbVelMMs.Maximum = robot.kinematic.cartMaxVelocity;
            }
            else
            {
                tbVelMMs.Maximum = 5000;
            }
        }

        private void bSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DataTypes.Blackboard.Instance.DefaultVelPercent = tbVelPercent.Value.GetValueOrDefault(40);
            DataTypes.Blackboard.Instance.DefaultVelMms = tbVelMMs.Value.GetValueOrDefault(100);
            DataTypes.Blackboard.Instance.DefaultAcceleration = tbAccel.Value.GetValueOrDefault(40);
            DataTypes.Blackboard.Instance.DefaultSmoothing = tbSmoothing.Value.GetValueOrDefault(0);
            DataTypes.Blackboard.Instance.DefaultVelModeVelocity = tbSetVelVelocity.Value.GetValueOrDefault(25);
            DataTypes.Blackboard.Instance.DefaultVelModeAcceleration = tbSetVelAcceleration.Value.GetValueOrDefault(50);

            // Reverses the one-based display. An empty field falls back to 21, which stores 20.
            DataTypes.Blackboard.Instance.DefaultDIONum = tbDOut.Value.GetValueOrDefault(21) - 1;
            DataTypes.Blackboard.Instance.DefaultWaitDuration = tbWaitDuration.Value.GetValueOrDefault(5);

            this.Close();
        }

        private void bCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
