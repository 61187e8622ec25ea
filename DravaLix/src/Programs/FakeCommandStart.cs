/*
 * Holds the header data of a program: robot name, robot type, gripper, software, hardware protocol
 * and kinematic type, all set once by the constructor and exposed read-only. It takes no part in
 * XML input or output: WriteToXml writes nothing and reports success, and ReadXML leaves every
 * field unchanged.
 */
using System;
using System.Xml;

namespace Programs
{
    public class FakeCommandStart : Command
    {
        // Category Start
        private string MyRobotName;
        private string MyRobotType;
        private string MyGripperType;
        private string MySoftware;
        private string MyHardwareProtocol;
        private string MyKinematicType;

        public string KinematicType
        {
            get
            {
                return MyKinematicType;
            }
        }

        public string HardwareProtocol
        {
            get
            {
                return MyHardwareProtocol;
            }
        }

        public string RobotName
        {
            get
            {
                return MyRobotName;
            }
        }
        public string RobotType
        {
            get
            {
                return MyRobotType;
            }
        }
        public string GripperType
        {
            get
            {
                return MyGripperType;
            }
        }
        public string Software
        {
            get
            {
                return MySoftware;
            }
        }
        /// <summary>
        /// The parameters list kinematicType before hardwareProtocol, in a different order from the
        /// fields and properties, so callers must keep to the parameter order.
        /// </summary>
        public FakeCommandStart(string robotName, string robotType, string gripperType, string software, string kinematicType, string hardwareProtocol)
        {
            MyRobotName = robotName;
            MyRobotType = robotType;
            MyGripperType = gripperType;
            MySoftware = software;
            MyHardwareProtocol = hardwareProtocol;
            MyKinematicType = kinematicType;
        }
        /// <summary>
        /// Returns true without writing anything, so none of this header data reaches the XML
        /// output.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                return true;
            }
            catch (Exception)
            { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
        }
    }
}
