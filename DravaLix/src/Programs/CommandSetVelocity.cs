/*
 * Commands one external axis to run at a fixed velocity during program replay. Interpolate clamps
 * the stored setpoint to the axis's maximum velocity, writes it into the robot state's velocity
 * setpoints and hands control to Successor. ReadXML parses the same Nr, Joint, Vel, Acc and Descr
 * attributes that WriteToXml and WriteXML emit, with numbers in invariant culture. WriteXML also
 * walks the successor chain, so one call on the first command writes the rest.
 */
using Kinematic;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Xml;
using DataTypes;

namespace Programs
{
    /// <summary>
    /// Command that sets velocity
    /// </summary>
    public class CommandSetVelocity : Command
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); // Logger
        /// <summary>
        /// Selects the external axis; Interpolate writes to index 6 + joint of cp.velSetPoint, so
        /// joint 1 lands in slot 7.
        /// </summary>
        public int joint = 0;
        public float velSetPoint = 0; //mm/s or °/s
        public string abortCondition = "false";

        public CommandSetVelocity()
        {
        }

        /// <summary>
        /// Marks the command valid at once because nothing is parsed; acc goes into the inherited
        /// accelerationPercent.
        /// </summary>
        public CommandSetVelocity(int j, float vel, float acc)
        {
            valid = true;
            joint = j;
            velSetPoint = vel;
            accelerationPercent = acc;
            Description = "";
        }

        public CommandSetVelocity(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {

            // Fast replay leaves cp untouched and only advances to the next command.
            if (mode == ReplayMode.Fast) return Successor;

            RobotMaster robotActive = KinematicsManager.Instance.GetActiveRobot();

            // With no active robot the setpoint is not written, but execution still moves on to
            // Successor.
            if (robotActive != null)
            {
                // An unknown axis yields VelMax 0, so the setpoint is forced to 0; with VelMax
                // 100, a Vel of 150 becomes 100 and -150 becomes -100.
                double velMax = robotActive.GetExternalAxis(joint)?.VelMax ?? 0;
                    cp.velSetPoint[6 + joint] = Math.Max(Math.Min(velSetPoint,velMax),-velMax);
            }

            return Successor;
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Stays false until every attribute parses; a missing attribute gives null to Parse,
            // which throws into the catch.
            valid = false;
            Description = "";
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                string jointString = reader.GetAttribute("Joint");
                // Parsed with the current culture, unlike the other numbers.
                joint = Int32.Parse(jointString);
                string velString = reader.GetAttribute("Vel");
                velSetPoint = float.Parse(velString, CultureInfo.InvariantCulture);
                string accString = reader.GetAttribute("Acc");
                accelerationPercent = float.Parse(accString, CultureInfo.InvariantCulture);

                Description = reader.GetAttribute("Descr");
                if (silent == false)
                    log.InfoFormat("line {0} - Local: {1} SetVel: {2} to {3} - {4}", reader.LineNumber,
                        joint, velSetPoint, accelerationPercent, Description);
                valid = true;
            }
            catch
            {
                string error = "Could not read SetVel command correctly (line ";
                // The reported line is the reader's line minus 4.
                error += (reader.LineNumber - 4).ToString();
                error += ")";
                log.ErrorFormat(error);
                throw new Exception(error);
            }


            // A missing Descr attribute comes back as null and is normalized to an empty string.
            if (Description == null) Description = "";
        }

        /// <summary>
        /// Any exception from the writer is swallowed and reported as false.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {

            try
            {

                writer.WriteStartElement("SetVel");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Joint", joint.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Vel", velSetPoint.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Acc", accelerationPercent.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }


        /// <summary>
        /// Writes this command to the program file, then the successor chain; returns the number
        /// of commands written.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int nrWritten = 0;
            // Builds the element by hand, so Description must be escaped here; WriteToXml leaves
            // escaping to XmlTextWriter.
            string line = "\t<SetVel Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Joint=\"" + joint.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Vel=\"" + velSetPoint.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Acc=\"" + accelerationPercent.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Descr=\"" + EscapeXml(Description) + "\"";
            if (flagDebugSuccessor)
                line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            line += "/>";
            sw.WriteLine(line);
            // Recursion stops when Successor is 0 or negative; the count includes this command, so
            // a chain of three returns 3.
            if (Successor > 0)
                nrWritten = cmdList[Successor].WriteXML(cmdList, sw);
            nrWritten++;
            return nrWritten;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " SetVel:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }




}
