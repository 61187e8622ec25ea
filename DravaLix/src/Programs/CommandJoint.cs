using DataTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Programs
{
    /// <summary>
    /// Joint (point-to-point) motion command: every axis is scaled so all nine reach the target in
    /// the same cycle, led by the axis that needs the most time at its own maximum velocity.
    /// </summary>
    public class CommandJoint : Command
    {
        /// <summary>
        /// "Numerical" reads the target from the a1..a6/e1..e3 attributes; "Variable" resolves
        /// varName to a stored position on the first interpolation cycle.
        /// </summary>
        public string coordSource = "Numerical";
        public string varName = "testVar";

        /// <summary>
        /// With a variable source this is overwritten from the variable on the first cycle of each
        /// run, so the value read from XML is only a placeholder.
        /// </summary>
        public RobotState targetPos; //<<< for both: numeric and variable
        /// <summary>
        /// A stored condition of two characters or fewer is ignored on load and this default stays,
        /// so the command never aborts unless a longer expression is given.
        /// </summary>
        public string abortCondition = ("false");

        /// <summary>
        /// True means the next Interpolate call starts a new motion: it resolves the variable
        /// target and restarts the path trace. It is set again when the target is reached.
        /// </summary>
        private Boolean flagFirstTime = true;

        public List<Vector3> wayPoints = new List<Vector3>();
        /// <summary>
        /// A new waypoint is recorded only once the tool has moved more than this from the last
        /// recorded one, so the trace grows with distance and not with the cycle count.
        /// </summary>
        private double wpDistMax = 5;//<<< in mm
        private double wpDist = 0;

        public BooleanLogicParser.BooleanLogicParserFrontend booleanParser;

        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //constructors

        /// <summary>
        /// Motion Joint Coords numeric instead of variable
        /// </summary>
        public CommandJoint()
        {
            //target pos num/str
            //velocity
            cmdType = CommandType.cmdTypeMotionJoint;

            targetPos = new RobotState();
            targetPos.axis[0] = 0.0;
            targetPos.axis[1] = 0.0;
            targetPos.axis[2] = 0.0;
            targetPos.axis[3] = 0.0;
            targetPos.axis[4] = 0.0;
            targetPos.axis[5] = 0.0;
            targetPos.axis[6] = 0.0;//prismatic
            targetPos.axis[7] = 0.0;//extra1
            targetPos.axis[8] = 0.0;//extra2

            // Only this constructor sets no jointMaxVelocities, so Interpolate divides by whatever
            // the base class holds.
            velPercent = 50;


            wayPoints = new List<Vector3>();
            wpDist = 0;

            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
        }

        /// <summary>
        /// Motion with numeric joint target
        /// </summary>
        /// <param name="p"></param>
        /// <param name="v"></param>
        public CommandJoint(RobotState p, double v)
        {
            cmdType = CommandType.cmdTypeMotionJoint;

            targetPos = new RobotState();
            // All nine axes are copied, so the command does not share the caller's array and later
            // edits to p do not move the target.
            for (int i = 0; i < NRAxis; i++)
            {
                targetPos.axis[i] = p.axis[i];
            }

            velPercent = v;
            valid = true;


            wayPoints = new List<Vector3>();
            wpDist = 0;

            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
        }


        /// <summary>
        /// V7.2 //<<<<<<
        /// </summary>
        /// <param name="reader"></param>
        public CommandJoint(XmlTextReader reader,bool silent)
        {
            cmdType = CommandType.cmdTypeMotionJoint;

            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();

            // ReadXML runs before the velocity table is filled, so it must not rely on
            // jointMaxVelocities.
            ReadXML(reader, silent);

            // Per-axis limits in units per second; the step size in Interpolate is the velocity
            // share times these values.
            jointMaxVelocities = new double[NRAxis];
            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;
            jointMaxVelocities[3] = 90;
            jointMaxVelocities[4] = 90;
            jointMaxVelocities[5] = 90;
            jointMaxVelocities[6] = 500; //extended joint to low
            jointMaxVelocities[7] = 90; //90°/sec
            jointMaxVelocities[8] = 90; //24V rotating output for linear feeder

            wayPoints = new List<Vector3>();
            wpDist = 0;

        }

        //methods

        /// <summary>
        /// Initialize
        /// </summary>
        public override void Init(ReplayMode mode)
        {
            flagFirstTime = true;
        }

        public override int InterpolateLogic(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            
            // The abort condition is checked against the live memory, the digital inputs and the
            // global signals; true skips straight to Successor without moving.
            booleanParser.Memory = this.Memory;
            if (booleanParser.GetCurrentResult(this.Memory, cp.digitalIn, GlobalSignalsSingleton.Instance.GetSignals(), cp))
            {
                return Successor;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Interpolate
        /// </summary>
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            double[] axisStep = new double[NRAxis];
            double timeDominant = 0;

            //Only at first iteration
            if (flagFirstTime && coordSource == "Variable")
            {
                // The variable is read once per motion, at its start, so a change to it during the
                // move has no effect until the next run.
                RobotState rs = GetVariablePosition(varName);
                targetPos = new RobotState();
                for (int i = 0; i < 6; i++)
                {
                    targetPos.axis[i] = rs.axis[i];
                }

                targetPos.axis[6] = rs.axis[6];
                targetPos.axis[7] = rs.axis[7];
                targetPos.axis[8] = rs.axis[8];

            }

            // Fraction of one second covered this cycle at the commanded speed. Example: 50 % with
            // dt 20 ms and ovr 1 gives 0.5 * 20 / 1000 = 0.01 s. dt.Milliseconds is only the
            // millisecond part of the span, so a dt of 1 s or more is taken modulo one second.
            double oldVelMms = velPercent / 100.0 * dt.Milliseconds * ovr / 1000.0;

            // The trace is cleared and seeded with the start position so wayPoints[Count - 1]
            // below always exists.
            if (flagFirstTime) //reset path trace
            {
                flagFirstTime = false;

                wayPoints.Clear();
                wayPoints.Add(cp.mat.GetColumnVector(3));
                wpDist = 0;
            }

            //trace path


            Vector3 currenPos = new Vector3(cp.mat[0, 3], cp.mat[1, 3], cp.mat[2, 3]);

            int lastpm = wayPoints.Count - 1;//lenth
            wpDist = Vector3.Magnitude(currenPos - wayPoints[lastpm]);//distance between last waypoint and current position

            if (wpDist > wpDistMax)
            {
                wayPoints.Add(cp.mat.GetColumnVector(3));
            }

            for (int ax = 0; ax < NRAxis; ax++)
            {
                // Time in seconds this axis needs at its own maximum velocity. Example: 45 degrees
                // left at 90 deg/s gives 0.5 s.
                axisStep[ax] = (targetPos.axis[ax] - cp.axis[ax]) / jointMaxVelocities[ax];
                if (Math.Abs(axisStep[ax]) > timeDominant)
                {
                    // The slowest axis sets the time for the whole motion; the others are scaled
                    // down so they all arrive together.
                    timeDominant = Math.Abs(axisStep[ax]);
                }
            }            

            // If the remaining time fits within this cycle, snap to the target and finish. This
            // also covers a motion with zero distance, where timeDominant stays 0 and the division
            // below is never reached.
            if (timeDominant < oldVelMms)
            {
                for (int ax = 0; ax < NRAxis; ax++)
                {
                    cp.axis[ax] = targetPos.axis[ax];
                }
                // Re-arms the command so a later jump back to it starts a fresh motion and trace.
                flagFirstTime = true;
                // The Cartesian pose of the target is copied from the current pose, which keeps
                // targetPos.mat consistent with a pose that is actually reached.
                targetPos.mat = new Matrix44(cp.mat);
                targetPos.A = cp.A;
                targetPos.B = cp.B;
                targetPos.C = cp.C;
                return Successor;
            }
            else
            {
                for (int ax = 0; ax < NRAxis; ax++)
                {
                    // Dividing by timeDominant gives the dominant axis a magnitude of 1.
                    // Multiplying by the cycle time and the axis maximum then turns that into this
                    // cycle's joint increment. Example: timeDominant 0.5 s and 0.01 s per cycle
                    // move every axis by 1/50 of its remaining distance.
                    axisStep[ax] = axisStep[ax] / timeDominant;
                    axisStep[ax] *= oldVelMms;
                    axisStep[ax] *= jointMaxVelocities[ax];
                    cp.axis[ax] += axisStep[ax];
                }
                return -1;
            }
        }

        /// <summary>
        /// Largest absolute per-axis change between two nine-axis vectors; throws once it exceeds
        /// 3.
        /// </summary>
        private double GetMaxDiff(double[] oldV, double[] newV)
        {
            double b = 0;
            double max = 0;
            for (int i = 0; i < NRAxis; i++)
            {
                b = newV[i] - oldV[i];

                if (Math.Abs(b) > max)
                {
                    max = Math.Abs(b);
                }
            }

            if (max > 3)
            {
                throw new Exception("Joint-Delta too high!");
            }

            return max;
        }

        /// <summary>
        /// V7.2 //<<<<<<
        /// 
        /// Read XML
        /// </summary>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Stays false unless every required attribute parses, so a partly read command is
            // marked invalid before the exception is rethrown.
            valid = false;

            try
            {
                // GetAttribute returns null for a missing attribute instead of throwing, so in
                // that case coordSource becomes null and the numeric branch below is taken.
                coordSource = reader.GetAttribute("Source");
            }
            catch
            {
                coordSource = "Numerical";
            }

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                velPercent = double.Parse(reader.GetAttribute("velPercent"), System.Globalization.CultureInfo.InvariantCulture);
                accelerationPercent = float.Parse(reader.GetAttribute("acc"), System.Globalization.CultureInfo.InvariantCulture);
                smoothness = float.Parse(reader.GetAttribute("smooth"), System.Globalization.CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                targetPos = new RobotState();
                if (coordSource == "Variable")
                {
                    // Variable names are stored in lower case, so the lookup ignores the case used
                    // in the file.
                    varName = reader.GetAttribute("VariableName").ToLower();
                }
                else
                {
                    targetPos.axis[0] = double.Parse(reader.GetAttribute("a1"), System.Globalization.CultureInfo.InvariantCulture);
                    targetPos.axis[1] = double.Parse(reader.GetAttribute("a2"), System.Globalization.CultureInfo.InvariantCulture);
                    targetPos.axis[2] = double.Parse(reader.GetAttribute("a3"), System.Globalization.CultureInfo.InvariantCulture);
                    targetPos.axis[3] = double.Parse(reader.GetAttribute("a4"), System.Globalization.CultureInfo.InvariantCulture);
                    targetPos.axis[4] = double.Parse(reader.GetAttribute("a5"), System.Globalization.CultureInfo.InvariantCulture);
                    targetPos.axis[5] = double.Parse(reader.GetAttribute("a6"), System.Globalization.CultureInfo.InvariantCulture);
                    // The extra axes are optional: files that lack e1..e3, or have unparsable
                    // values, load with all three set to 0.
                    try
                    {
                        double e1, e2, e3;
                        e1 = double.Parse(reader.GetAttribute("e1"), System.Globalization.CultureInfo.InvariantCulture);
                        e2 = double.Parse(reader.GetAttribute("e2"), System.Globalization.CultureInfo.InvariantCulture);
                        e3 = double.Parse(reader.GetAttribute("e3"), System.Globalization.CultureInfo.InvariantCulture);
                        targetPos.axis[6] = e1;
                        targetPos.axis[7] = e2;
                        targetPos.axis[8] = e3;
                    }
                    catch
                    {
                        targetPos.axis[6] = targetPos.axis[7] = targetPos.axis[8] = 0.0;
                    }
                }

                valid = true;

            }
            catch (Exception)
            {
                string errStr = "Could not read Joint command correctly (line ";
                // Reports the line relative to the reader's line number minus four.
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }

            try
            {
                string tmp_abortCondition = reader.GetAttribute("AbortCondition");
                // Throws on a missing attribute (null), and the empty catch then keeps the default
                // condition.
                if (tmp_abortCondition.Length > 2)
                {
                    abortCondition = tmp_abortCondition;
                }
            }
            catch (Exception) { }
            // The parser gets the final expression here, after the attribute has been applied or
            // ignored, so the parser and the abortCondition field agree.
            booleanParser.SetExpression(abortCondition);

            if (!silent)
            {
                if (coordSource == "Variable")
                {
                    log.InfoFormat("line {0} - Joint {1} vel {2} percent E1 {3}", reader.LineNumber, varName, velPercent, targetPos.axis[6]);
                }
                else
                {
                    log.InfoFormat("line {0} - Joint {1} {2} {3} {4} {5} {6} vel {7} percent E1 {8}", reader.LineNumber, targetPos.axis[0], targetPos.axis[1], targetPos.axis[2], targetPos.axis[3], targetPos.axis[4], targetPos.axis[5], velPercent, targetPos.axis[6]);
                }
            }

            if (Description == null) Description = "";
        }

        /// <summary>
        /// V7.2 //<<<<<<
        /// 
        /// Write function XML
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                //Writing first in order to have it in the line before the end of each command element
                writer.WriteStartElement("Joint");
                // Attributes use InvariantCulture so the file round-trips through ReadXML on any
                // locale. e1..e3 are always written here, unlike in WriteXML.
                writer.WriteAttributeString("AbortCondition", abortCondition);
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                //For compatibility reasons, legacy files are writen seperate from the unified form
                writer.WriteAttributeString("Source", coordSource);
                writer.WriteAttributeString("velPercent", velPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("acc", accelerationPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("smooth", smoothness.ToString(System.Globalization.CultureInfo.InvariantCulture));
                //Depending on the coordSource the writting is seperated
                if (coordSource == "Variable")
                {
                    writer.WriteAttributeString("VariableName", varName);
                }
                else
                {
                    writer.WriteAttributeString("a1", targetPos.axis[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a2", targetPos.axis[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a3", targetPos.axis[2].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a4", targetPos.axis[3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a5", targetPos.axis[4].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a6", targetPos.axis[5].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e1", targetPos.axis[6].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e2", targetPos.axis[7].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e3", targetPos.axis[8].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// V6.1 requests a list of commands and a streamwriter to write into a text file
        /// 
        /// Write function
        /// </summary>
        /// <returns>Returns counter to track, the current line being written compared to the List of all commands</returns>
        public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
        {
            int cnt = 0;
            //Writing first in order to have it in the line before the end of each command element
            string wStream = "\t<Joint Nr=\"" + cmdNr.ToString() + "\"";

            //For compatibility reasons, legacy files are writen seperate from the unified form
            //Depending on the coordSource the writting is seperated
            if (coordSource == "Variable")
            {
                // Numbers use "0.#"/"0.##" with the current culture, which WriteProgram sets to the
                // invariant one that ReadXML parses. Of the text values only the condition and the
                // description are XML-escaped.
                wStream += " Source=\"" + coordSource + "\" VariableName=\"" + varName + "\" velPercent=\"" + velPercent.ToString("0.#") +
                                    "\" acc=\"" + accelerationPercent.ToString("0.#") + "\" smooth=\"" + smoothness.ToString("0.#") + "\" AbortCondition=\"" + EscapeXml(abortCondition) + "\" Descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor)
                {
                    wStream += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                }
                wStream += "/>";
            }
            else
            {
                wStream += " a1=\"" + targetPos.axis[0].ToString("0.##") + "\" a2=\"" + targetPos.axis[1].ToString("0.##") + "\" a3=\"" + targetPos.axis[2].ToString("0.##") + "\" a4=\"" + targetPos.axis[3].ToString("0.##") + "\" a5=\"" + targetPos.axis[4].ToString("0.##") + "\" a6=\"" + targetPos.axis[5].ToString("0.##") + "\"";
                // The extra axes are written for a robot that has them, all three together, as
                // ReadXML reads e1..e3 only as a set.
                if (nrOfJoints >= 7)
                {
                    wStream += " e1=\"" + targetPos.axis[6].ToString("0.##") + "\"";
                    wStream += " e2=\"" + targetPos.axis[7].ToString("0.##") + "\"";
                    wStream += " e3=\"" + targetPos.axis[8].ToString("0.##") + "\"";
                }
                wStream += " velPercent=\"" + velPercent.ToString("0.#") +
                                    "\" acc=\"" + accelerationPercent.ToString("0.#") +
                                    "\" smooth=\"" + smoothness.ToString("0.#") +
                                    "\" AbortCondition=\"" + EscapeXml(abortCondition) +
                                    "\" Descr=\"" + EscapeXml(Description);
                if (flagDebugSuccessor)
                {
                    wStream += "\" Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString();
                }
                wStream += "\"/>";
            }

            sw.WriteLine(wStream);


            // Recurses along the successor chain, so the result counts this command plus every
            // command after it. The chain must not loop back, or the recursion never ends.
            if (Successor > 0)
            {
                cnt = cmdList[Successor].WriteXML(cmdList, sw);
            }

            cnt++;

            return cnt;
        }



        //override of ToString(), in order to display the command in the Form List
        public override string ToString()
        {
            return ("--- " + cmdNr.ToString() + " Join: " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0"));
        }

    }
}
