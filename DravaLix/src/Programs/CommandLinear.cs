using DataTypes;
using System;


namespace Programs
{
    /// <summary>
    /// Straight-line motion command: translation and rotation are interpolated together so both
    /// finish in the same number of cycles. The extra axes 6-8 are stepped linearly along with
    /// them.
    /// </summary>
    public class CommandLinear : Command
    {
        public string coordSource = "Numerical";
        public string varName = "testVar";

        /// <summary>
        /// Never assigned in the shown code.
        /// </summary>
        public RobotState startPos;
        public RobotState targetPos;
        public string abortCondition = ("false");

        /// <summary>
        /// The step sizes are recomputed whenever the override differs from the value used last
        /// time.
        /// </summary>
        private double lastOvr;
        double stepOri;
        double stepTrans;
        double angle;
        Vector3 axis = new Vector3();

        /// <summary>
        /// Per-cycle increments for extra axes 6, 7 and 8, set when the step sizes are computed.
        /// </summary>
        double[] stepJoints = new double[3];

        public BooleanLogicParser.BooleanLogicParserFrontend booleanParser;


        private bool flagFirstStep;

        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This constructor creates no booleanParser, so InterpolateLogic and ReadXML fail until
        /// one is set.
        /// </summary>
        public CommandLinear()
        {
        }

        /// <summary>
        /// Motion Cartesian Coords numeric instead of variable
        /// 
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="vel"></param>
        public CommandLinear(RobotState dp, double vel)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;
            //target pos num/str
            //velocity

            targetPos = new RobotState(dp);
            velMms = vel;

            flagFirstStep = true;

            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
        }

        /// <summary>
        /// V7.2 //<<<<<<
        /// </summary>
        /// <param name="reader"></param>
        public CommandLinear(System.Xml.XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;

            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();

            ReadXML(reader, silent);
            flagFirstStep = true;
        }

        public override void Init(ReplayMode mode)
        {
            flagFirstStep = true;

            //Variables can be modified while interpreting the program
            base.Init(mode);

        }

        public override int InterpolateLogic(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            booleanParser.Memory = this.Memory;
            if (booleanParser.GetCurrentResult(this.Memory, cp.digitalIn,GlobalSignalsSingleton.Instance.GetSignals(), cp))
            {
                return Successor;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// V6.1 requests several parameters to calculate the new position
        /// 
        /// Interpolate
        /// </summary>
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {

            Vector3 startVector, targetVector, differenceVector;
            double distance, step, var;

            //Only at first iteration
            if (flagFirstStep && coordSource == "Variable")
            {
                RobotState rs = GetVariablePosition(varName);
                // Only the Cartesian pose and the extra axes are taken from the variable; axes 0-5
                // of the target are not used by this command.
                targetPos = new RobotState(rs.mat[0, 3], rs.mat[1, 3], rs.mat[2, 3], rs.A, rs.B, rs.C);
                targetPos.axis[6] = rs.axis[6];
                targetPos.axis[7] = rs.axis[7];
                targetPos.axis[8] = rs.axis[8];
            }

            startVector = new Vector3(cp.mat[0, 3], cp.mat[1, 3], cp.mat[2, 3]);
            targetVector = new Vector3(targetPos.mat[0, 3], targetPos.mat[1, 3], targetPos.mat[2, 3]);


            if (flagFirstStep || ovr != lastOvr)//execute at the first step and whenever the ovr changes
            {
                // Relative transform from the current pose to the target; its axis and angle hold
                // the rotation still left to do, and angle is used up as steps are applied below.
                var delta = Matrix44.inverse(cp.mat) * targetPos.mat;
                delta.GetAxisAngle(ref axis, ref angle);

                double distance2 = Vector3.Magnitude(targetVector - startVector);

                // Compares translation time with rotation time; the longer one runs at full speed
                // and the other is slowed to match. Example: 100 mm at 50 mm/s (2 s) against 30
                // degrees at 30 deg/s (1 s) gives translation at full speed and rotation at 15
                // degrees per second. A zero distance and a zero angle give 0/0 here and a step
                // count of 0.
                if (distance2 / velMms > angle / velDegree)
                {
                    //time to travel to targetPosition is bigger than time to turn to targetPosition
                    //velocity for translation needs to be reduced to not turn too fast

                    stepTrans = velMms * dt.TotalMilliseconds / 1000;
                    // Spreads the rotation over the same number of steps as the translation.
                    stepOri = angle / (distance2 / stepTrans);
                }
                else
                {
                    //time to travel to targetPosition is smaller than time to turn to targetPosition
                    //velocity for rotation needs to be reduced to not travel too fast

                    stepOri = velDegree * dt.TotalMilliseconds / 1000;
                    stepTrans = distance2 / (angle / stepOri);
                }
                //V6.2 that the robot is not always moving at max speed
                stepTrans = stepTrans * ovr;
                stepOri = stepOri * ovr;

                flagFirstStep = false;
                lastOvr = ovr;

                // Number of cycles the motion needs; the extra axes are split evenly over it so
                // they arrive with the tool point. A pure rotation counts the rotation's cycles.
                double stepCount = distance2 > 0 ? distance2 / stepTrans : angle / stepOri;

                stepJoints[0] = (targetPos.axis[6] - cp.axis[6]) / stepCount;
                stepJoints[1] = (targetPos.axis[7] - cp.axis[7]) / stepCount;
                stepJoints[2] = (targetPos.axis[8] - cp.axis[8]) / stepCount;

            }

            // Runs before the reached check, so the extra axes may overshoot slightly; the final
            // branch then snaps them to the target.
            InterpolateExJoints(ref cp); //Interpolates only the pris joint at the moment, as all other know how to ptp

            differenceVector = new Vector3(targetVector - startVector);//difference between current position and target position
            distance = Vector3.Magnitude(differenceVector);//magnitude of distance 

            Vector3.Normalize(ref differenceVector);
            double checkTrans = 0.1;
            double checkRot = 0.05;
            // Finished only when within 0.1 in translation and 0.05 in rotation angle.
            if (distance > checkTrans || angle > checkRot)//is target position reached, or is there still a distance between
            {
                //calculate new positionvector

                step = Math.Min(stepTrans, distance);

                startVector += step * differenceVector;

                cp.mat.SetColumnVector(3, startVector);

                var = Math.Min(stepOri, angle);
                cp.mat.RotateAxisAngle(axis, var);
                // Tracks the remaining angle directly instead of recomputing it from the matrices
                // each cycle.
                angle = angle - var;

                //calculate new rotationvectors
                return -1;
            }
            else
            {
                // Copies the target pose exactly, so no rounding left by the stepping carries into
                // the next command.
                cp.mat = new Matrix44(targetPos.mat);
                cp.axis[6] = targetPos.axis[6];
                cp.axis[7] = targetPos.axis[7];
                cp.axis[8] = targetPos.axis[8];
                // Re-arms the command so the next run recomputes the steps and re-reads a variable
                // target.
                flagFirstStep = true;
                //target position reached, changing command
                return Successor;
            }
        }

        private void InterpolateExJoints(ref RobotState cp)
        {
            cp.axis[6] += stepJoints[0];
            cp.axis[7] += stepJoints[1];
            cp.axis[8] += stepJoints[2];
        }

        /// <summary>
        /// V7.3 //<<<<<<
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXML(System.Xml.XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                // A missing attribute leaves coordSource null and selects the numeric branch; the
                // catch does not restore "Numerical".
                coordSource = reader.GetAttribute("Source");
            }
            catch { }

            try
            {
                string tmp_abortCondition = reader.GetAttribute("AbortCondition");
                // Conditions of two characters or fewer are ignored and the default stays in
                // force.
                if (tmp_abortCondition.Length > 2)
                {
                    abortCondition = tmp_abortCondition;
                }
            }
            catch (Exception) { }
            booleanParser.SetExpression(abortCondition);

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);

                // The linear speed is stored in "vel", not "velPercent" as for joint commands.
                double vel = double.Parse(reader.GetAttribute("vel"), System.Globalization.CultureInfo.InvariantCulture);

                velMms = vel;

                accelerationPercent = float.Parse(reader.GetAttribute("acc"), System.Globalization.CultureInfo.InvariantCulture);
                smoothness = float.Parse(reader.GetAttribute("smooth"), System.Globalization.CultureInfo.InvariantCulture);

                if (coordSource == "Variable")
                {
                    // load variable

                    varName = reader.GetAttribute("VariableName").ToLower();

                    // A placeholder until Interpolate resolves the variable on the first step.
                    targetPos = new RobotState();
                    if (!silent) log.InfoFormat("line {0} - Lin {1} vel {2}", reader.LineNumber, varName, vel);
                }
                else
                {
                    double x = double.Parse(reader.GetAttribute("x"), System.Globalization.CultureInfo.InvariantCulture);
                    double y = double.Parse(reader.GetAttribute("y"), System.Globalization.CultureInfo.InvariantCulture);
                    double z = double.Parse(reader.GetAttribute("z"), System.Globalization.CultureInfo.InvariantCulture);
                    double a = double.Parse(reader.GetAttribute("a"), System.Globalization.CultureInfo.InvariantCulture);
                    double b = double.Parse(reader.GetAttribute("b"), System.Globalization.CultureInfo.InvariantCulture);
                    double c = double.Parse(reader.GetAttribute("c"), System.Globalization.CultureInfo.InvariantCulture);

                    targetPos = new RobotState(x, y, z, a, b, c);

                    // The extra axes are optional and default to 0 if any of e1..e3 is missing or
                    // unparsable.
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
                    if (!silent) log.InfoFormat("line {0} - Lin {1} {2} {3} {4} {5} {6} vel {7}", reader.LineNumber, x, y, z, a, b, c, vel);

                }


                Description = reader.GetAttribute("Descr");

                valid = true;
            }
            catch
            {
                string errStr = "Could not read Linear command correctly (line ";
                // Same line offset as the joint reader, so error messages from both commands point
                // at lines the same way.
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
            if (Description == null) Description = "";
        }

        /// <summary>
        /// V7.3 //<<<<<<
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool WriteToXml(System.Xml.XmlTextWriter writer)
        {
            try
            {
                //Writing first in order to have it in the line before the end of each command element
                writer.WriteStartElement("Linear");
                writer.WriteAttributeString("AbortCondition", abortCondition);
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                //For compatibility reasons, legacy files are writen seperate from the unified form
                writer.WriteAttributeString("Source", coordSource);
                writer.WriteAttributeString("vel", velMms.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("acc", accelerationPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("smooth", smoothness.ToString(System.Globalization.CultureInfo.InvariantCulture));
                //Depending on the coordSource the writting is seperated
                if (coordSource == "Variable")
                {
                    writer.WriteAttributeString("VariableName", varName);
                }
                else
                {
                    // Position comes from the matrix translation column and orientation from
                    // A/B/C, matching the RobotState(x,y,z,a,b,c) constructor used on reading.
                    writer.WriteAttributeString("x", targetPos.mat[0, 3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("y", targetPos.mat[1, 3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("z", targetPos.mat[2, 3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a", targetPos.A.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("b", targetPos.B.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("c", targetPos.C.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e1", targetPos.axis[6].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e2", targetPos.axis[7].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e3", targetPos.axis[8].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (Exception) { return false; }


        }

        /// <summary>
        /// V6.1 requests a list of commands and a streamwriter to write into a text file
        /// 
        /// Write function
        /// </summary>
        /// <returns>Returns counter to track, the current line being written compared to the List of all commands</returns>  
        public override int WriteXML(System.Collections.Generic.List<Command> cmdList, System.IO.StreamWriter sw)
        {
            int cnt = 0;

            //Writing first in order to have it in the line before the end of each command element
            string wStream = "\t<Linear Nr=\"" + cmdNr.ToString() + "\"";

            //For compatibility reasons, legacy files are writen seperate from the unified form
            //Depending on the coordSource the writting is seperated
            if (coordSource == "Variable")
            {
                // Numbers use the current culture (invariant under WriteProgram) and only the
                // condition and description are escaped.
                wStream += " Source=\"" + coordSource + "\" VariableName=\"" + varName + "\" vel=\"" + velMms.ToString("0.#") +
                                    "\" acc=\"" + accelerationPercent.ToString("0.#") + "\" smooth=\"" + smoothness.ToString("0.#") +
                                    "\" AbortCondition=\"" + EscapeXml(abortCondition) + "\" Descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor)
                {
                    wStream += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                }
                wStream += "/>";
            }
            else
            {
                wStream += " x=\"" + targetPos.mat[0, 3].ToString("0.##") + "\" y=\"" + targetPos.mat[1, 3].ToString("0.##") + "\" z=\"" + targetPos.mat[2, 3].ToString("0.##") + "\" a=\"" + targetPos.A.ToString("0.##") + "\" b=\"" + targetPos.B.ToString("0.##") + "\" c=\"" + targetPos.C.ToString("0.##") + "\"";
                // All three extra axes go together, as ReadXML reads them only as a set.
                if (nrOfJoints >= 7)
                {
                    wStream += " e1=\"" + targetPos.axis[6].ToString("0.##") + "\"";
                    wStream += " e2=\"" + targetPos.axis[7].ToString("0.##") + "\"";
                    wStream += " e3=\"" + targetPos.axis[8].ToString("0.##") + "\"";
                }
                wStream += " vel=\"" + velMms.ToString("0.#") + "\"" +
                           " acc=\"" + accelerationPercent.ToString("0.#") + "\"" +
                           " smooth=\"" + smoothness.ToString("0.#") + "\"" +
                           " AbortCondition=\"" + EscapeXml(abortCondition) + "\"" +
                           " Descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor)
                {
                    wStream += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                }
                wStream += "/>";
            }

            sw.WriteLine(wStream);

            // Recurses through the successor chain; a cyclic chain would recurse without end.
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
            return ("--- " + cmdNr.ToString() + " Lin:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0"));
        }

    }
}
