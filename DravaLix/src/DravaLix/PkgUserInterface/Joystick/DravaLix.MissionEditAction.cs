/*
 * Maps a joystick button to an edit of the active robot's mission sequence. On press it appends a
 * waypoint built from the robot's current platform pose, removes a waypoint, or writes the
 * sequence to its file. The edit kind is read from and written to an XML element named
 * MissionEdit.
 */
using Kinematic;
using Navigation;
using System;
using System.Xml;

namespace DravaLix.PkgUserInterface.Joystick
{
    class MissionEditAction : JoystickAction
    {
        public override string XmlName { get { return "MissionEdit"; } }

        /// <summary>
        /// The default matches the fallback in ParseChange, so a missing or unknown Change
        /// attribute leaves the same behaviour.
        /// </summary>
        Change MissionChange = Change.WaypointAddPosOri;
        public enum Change
        {
            WaypointAddPos,
            WaypointAddPosOri,
            Remove,
            Save
        }

        public MissionEditAction()
        {
        }

        public MissionEditAction(Change change)
        {
            MissionChange = change;
        }

        /// <summary>
        /// Lowercases the input and accepts both "addpos" and "waypointaddpos". Null,
        /// "waypointaddposori" and any unrecognised text all end in the default case,
        /// WaypointAddPosOri.
        /// </summary>
        private Change ParseChange(string str)
        {
            if (str == null)
                str = "";

            switch (str.ToLower())
            {
                case "addpos":
                case "waypointaddpos":
                    return Change.WaypointAddPos;
                case "remove":
                    return Change.Remove;
                case "save":
                    return Change.Save;
                default:
                    return Change.WaypointAddPosOri;
            }
        }
        protected override void OnPressed()
        {
            // The as-cast yields null both when there is no active robot and when the robot is not
            // a RobotMaster, and either case skips the edit.
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot() as RobotMaster;
            if (robot == null)
                return;
            switch (MissionChange)
            {

                case Change.WaypointAddPos:
                    {
                        // Takes x, y and heading in radians from the current platform pose,
                        // converted to float. This branch differs from the next only in its
                        // SeqType.
                        SeqNode node = new SeqNode(SeqType.MovePos, (float)robot.RobotState.platformPosition.x, (float)robot.RobotState.platformPosition.y,
                                        (float)robot.RobotState.platformPosition.HeadingRad, 1.0f, 0);
                        robot.Sequencer.AddWaypoint(node, int.MaxValue);
                    }
                    break;
                case Change.WaypointAddPosOri:
                    {
                        SeqNode node = new SeqNode(SeqType.MovePosOri, (float)robot.RobotState.platformPosition.x, (float)robot.RobotState.platformPosition.y,
                                        (float)robot.RobotState.platformPosition.HeadingRad, 1.0f, 0);

                        robot.Sequencer.AddWaypoint(node, int.MaxValue);
                    }
                    break;
                case Change.Remove:
                    // Passes -1 as the index argument to RemoveWaypoint.
                    robot.Sequencer.RemoveWaypoint(-1);
                    break;
                case Change.Save:
                    {
                        // Writes the sequence back to the file name the sequencer currently holds.
                        robot.Sequencer.WriteSequence(robot.Sequencer.FileName);
                    }
                    break;
            }

        }

        public override void FromXml(XmlElement element)
        {
            MissionChange = ParseChange(element.Attributes["Change"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            // Writes the enum name. "WaypointAddPos" parses back through its lowercase match, and
            // "WaypointAddPosOri" parses back through the default case.
            writer.WriteAttributeString("Change", MissionChange.ToString());
            writer.WriteEndElement();
        }
    }
}
