/*
 * Shows a start command's robot setup as read-only labels and builds a one-line caption for it.
 * The constructor stores the command, builds the XAML and then fills the labels through
 * UpdateLogic. A null command shows "n/a" in each label and an empty caption. Both the labels and
 * the caption treat a null or empty gripper path as no gripper; otherwise they show only the
 * gripper's file name without its extension.
 */
using Programs;
using System.IO;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Start.xaml
    /// </summary>
    public partial class CommandCtrl_Start : CommandCtrl
    {
        private FakeCommandStart m_Command;

        public CommandCtrl_Start(FakeCommandStart command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) :
            base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            m_Command = command;

            // This must run before UpdateLogic, because UpdateLogic writes to the named labels
            // that the XAML creates.
            InitializeComponent();

            UpdateLogic();
        }

        /// <summary>
        /// Returns the stored command through the base type, so it is null when the control was
        /// built with a null command.
        /// </summary>
        public override Command GenericCommand
        {
            get
            {
                return m_Command;
            }
        }

        protected override void UpdateLogic()
        {
            if (m_Command != null)
            {
                TypeLabel.Text = m_Command.RobotType;
                RobotLabel.Text = m_Command.RobotName;
                SoftwareLabel.Text = m_Command.Software;


                // Example: a gripper path "tools/Vacuum.xml" shows as "Vacuum", while null or ""
                // shows the localized no-gripper text.
                if (m_Command.GripperType == null || m_Command.GripperType == "")
                    GripperLabel.Text = App.LoadString("CommandCtrl_Relative_NoGripper");
                else
                    GripperLabel.Text = Path.GetFileNameWithoutExtension(m_Command.GripperType);


                ProtocolLabel.Text = m_Command.HardwareProtocol;
                KinematicLabel.Text = m_Command.KinematicType;
                
            }
            else
            {
                TypeLabel.Text = "n/a";
                RobotLabel.Text = "n/a";
                SoftwareLabel.Text = "n/a";
                GripperLabel.Text = "n/a";
                ProtocolLabel.Text = "n/a";
                KinematicLabel.Text = "n/a";
            }
        }

        public override string Caption
        {
            get
            {
                if (m_Command != null)
                {
                    string str = "";

                    // The no-gripper format gets software, robot name and robot type; the gripper
                    // format also gets the gripper file name as a fourth argument.
                    if (m_Command.GripperType == null || m_Command.GripperType == "")
                        str = App.LoadString("CommandCtrl_Relative_Caption_NoGripper", m_Command.Software, m_Command.RobotName, m_Command.RobotType);
                    else
                        str = App.LoadString("CommandCtrl_Relative_Caption_Gripper", m_Command.Software, m_Command.RobotName, m_Command.RobotType, Path.GetFileNameWithoutExtension(m_Command.GripperType));
                    return str;
                }
                // Unlike the labels, the caption is empty rather than "n/a" when there is no
                // command.
                return "";
            }
        }
    }
}
