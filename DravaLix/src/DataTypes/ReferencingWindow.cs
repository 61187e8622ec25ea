using System;
using System.Windows.Forms;
using Hardware;

namespace DataTypes
{
    /// <summary>
    /// This window implements all referencing related user iteration.
    /// </summary>
    public partial class ReferencingWindow : Form
    {
        /// <summary>
        /// The user provides a link to the main kinematics manager.
        /// </summary>
        public Kinematic.KinematicsManager kinManagerLink;

        /// <summary>
        /// Defaults only until Init reads the configuration.
        /// </summary>
        private int nrOfJoints = 4;
        private int nrOfExternalJoints = 0;

        public ReferencingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Is called after the object was created and the link was provided.
        /// </summary>
        public void Init()
        {
            // query the system configuration and make buttons visible or not
            // (the active robot; its external axes are the joints 6 to 8)
            Kinematic.RobotMaster robot = kinManagerLink.GetActiveRobot();
            nrOfExternalJoints = 0;
            while (nrOfExternalJoints < 3 && robot.HasJoint(6 + nrOfExternalJoints)) nrOfExternalJoints++;
            // nrOfAxis counts the robot axes only, so nrOfJoints adds the external axes and the
            // joint buttons below compare against nrOfJoints - nrOfExternalJoints; with 6 axes
            // and a linear axis, J1 to J6 and E1 are enabled.
            nrOfJoints = robot.kinematic.nrOfAxis + nrOfExternalJoints;
            
            if (nrOfJoints - nrOfExternalJoints > 0) buttonReferencingA1.Enabled = true;
            else buttonReferencingA1.Enabled = false;
            if (nrOfJoints - nrOfExternalJoints > 1) button3.Enabled = true;
            else button3.Enabled = false;
            if (nrOfJoints - nrOfExternalJoints > 2) button4.Enabled = true;
            else button4.Enabled = false;
            if (nrOfJoints - nrOfExternalJoints > 3) button5.Enabled = true;
            else button5.Enabled = false;
            if (nrOfJoints - nrOfExternalJoints > 4) button6.Enabled = true;
            else button6.Enabled = false;
            if (nrOfJoints - nrOfExternalJoints > 5) button7.Enabled = true;
            else button7.Enabled = false;

            if (nrOfExternalJoints >= 1) buttonE1.Enabled = true;
            else buttonE1.Enabled = false;
            buttonE2.Enabled = nrOfExternalJoints >= 2;
            buttonE3.Enabled = nrOfExternalJoints >= 3;

            // activate timer
            timer1.Interval = 200;
            // Started last so ticks see the counts set above. Init must run after kinManagerLink
            // is set, or both Init and every tick fail.
            timer1.Enabled = true;
        }

        /// <summary>
        /// Close button pressed.
        /// </summary>
        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Timer to visualize referencing status.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The protocol's flags hold at least nine entries: joints 0 to 5, external axes 6 to 8.
            Kinematic.RobotMaster robot = kinManagerLink.GetActiveRobot();
            bool[] referenced = robot.HardwareInterface.flagJointReferenced;
            if (referenced[0] == true) labelJ1.Text = "Joint 1: Referenced";
            else labelJ1.Text =        "Joint 1: Not referenced";
            if (referenced[1] == true) labelJ2.Text = "Joint 2: Referenced";
            else labelJ2.Text =        "Joint 2: Not referenced";
            if (referenced[2] == true) labelJ3.Text = "Joint 3: Referenced";
            else labelJ3.Text =        "Joint 3: Not referenced";
            if (referenced[3] == true) labelJ4.Text = "Joint 4: Referenced";
            else labelJ4.Text =        "Joint 4: Not referenced";
            if (referenced[4] == true) labelJ5.Text = "Joint 5: Referenced";
            else labelJ5.Text =        "Joint 5: Not referenced";
            if (referenced[5] == true) labelJ6.Text = "Joint 6: Referenced";
            else labelJ6.Text =        "Joint 6: Not referenced";

            // The external axis flags follow at index 6 (external axis 0 is joint 6).
            if (nrOfExternalJoints >= 1 && referenced[6]==true) labelE1.Text = "Joint E1: Referenced";
            else labelE1.Text = "Joint E1: Not referenced";
            if (nrOfExternalJoints >= 2 && referenced[7]==true) labelE2.Text = "Joint E2: Referenced";
            else labelE2.Text = "Joint E2: Not referenced";
            if (nrOfExternalJoints >= 3 && referenced[8]==true) labelE3.Text = "Joint E3: Referenced";
            else labelE3.Text = "Joint E3: Not referenced";

            // Request referencing information for remotely connected robot
            if (robot.IsRemoteController()) robot.HardwareInterfaceRemote.RequestRefInformation();
        }

        /// <summary>
        /// start the referencing motion for joint 1
        /// </summary>
        private void buttonReferencingA1_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(0);
        }

        /// <summary>
        /// Button numbers are offset from joints: button3 is J2 at index 1, up to button7 as J6 at
        /// index 5.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(1);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(2);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(3);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(4);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleJoint(5);
        }

        /// <summary>
        /// External joints have their own numbering starting at 0.
        /// </summary>
        private void buttonE1_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleExternalJoint(0);
        }

        private void buttonE2_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleExternalJoint(1);
        }

        private void buttonE3_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceSingleExternalJoint(2);
        }

        /// <summary>
        /// Shared by the Reset and Stop buttons.
        /// </summary>
        private void buttonReset_Click(object sender, EventArgs e)
        {
            // Motion is stopped first, outside the try, so a failing reset or position read cannot
            // skip it.
            if (kinManagerLink.GetActiveRobot().Ipo.IsRunning()) kinManagerLink.GetActiveRobot().Ipo.StopInterpolation();
            try
            {
                // Exceptions from resetting or reading back the position are ignored.
                kinManagerLink.GetActiveRobot().ResetError();
                kinManagerLink.GetActiveRobot().ReadHWPosition();
            }
            catch (Exception)
            {
            }
        }

        private void buttonEnable_Click(object sender, EventArgs e)
        {
            kinManagerLink.GetActiveRobot().EnableMotor();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Transmit to robot
            kinManagerLink.GetActiveRobot().ReferenceAllJoints();
        }

    }
}
