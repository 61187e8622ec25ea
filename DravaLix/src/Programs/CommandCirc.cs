using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// circular move command
    /// </summary>
    public class CommandCirc : Command
    {
        /// <summary>
        /// logging
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DataTypes.RobotState startPoint;
        public DataTypes.RobotState endPoint;
        public DataTypes.RobotState auxPoint;
        public bool flagCoordValid = false;
        bool writtenFlag = false;
        /// <summary>
        /// target position during reproduction
        /// </summary>
        public DataTypes.RobotState targetPos;

        bool flagFirstTime = true;
        public double velmms = 100;

        public List<DataTypes.Vector3> wayPoints = new List<DataTypes.Vector3>();

        public CommandCirc()
        {
            // initially disconnect from remaining program so that nothing gets deleted
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
        }

        public CommandCirc(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override void Init(ReplayMode mode)
        {
            // every run captures its own start point
            flagFirstTime = true;
        }

        /// <summary>
        /// circle through start, aux and end point, and the angle reached on it so far
        /// </summary>
        CircleParameters circle;
        double currentAngle;

        /// <summary>
        /// Reads a Circ element for the editor together with its two reference points: the Linear
        /// elements that follow it (as children or as siblings) become the aux and the end point,
        /// and the closing CircEnd is consumed.
        /// </summary>
        public static CommandCirc FromXMLWithReferences(XmlTextReader reader)
        {
            CommandCirc circ = new CommandCirc(reader, false);
            int refNr = 0;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.Name == "Linear" && refNr < 2)
                {
                    circ.AddReference(refNr, new CommandLinear(reader, true));
                    refNr++;
                }
                else if (reader.Name == "CircEnd")
                {
                    break;
                }
                else
                {
                    throw new Exception("Circ: unexpected element " + reader.Name + " before CircEnd");
                }
            }
            return circ;
        }

        /// <summary>
        /// Move with constant cartesian velocity using two targets
        /// </summary>
        /// <param name="dt">time span</param>
        /// <param name="ovr">current override</param>
        /// <param name="cp">current position</param>
        /// <param name="mode">current replay mode</param>
        /// <returns></returns>
        public override Int32 Interpolate(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            // The current pose is captured as start on the first call of each pass; Init and the
            // arrival below set the flag again.
            if (flagFirstTime)
            {
                if (auxPoint == null || endPoint == null)
                {
                    throw new Exception("Circ " + cmdNr.ToString() + ": aux or end point missing");
                }
                startPoint = new DataTypes.RobotState(cp);
                flagFirstTime = false;
                wayPoints.Clear();
                wayPoints.Add(cp.mat.GetColumnVector(3));
                // The arc runs from the current position through the aux point to the end point.
                circle = new CircleParameters(cp.mat.GetColumnVector(3), auxPoint.mat.GetColumnVector(3), endPoint.mat.GetColumnVector(3));
                currentAngle = 0;
            }

            DataTypes.Vector3 cur = new DataTypes.Vector3(cp.mat[0, 3], cp.mat[1, 3], cp.mat[2, 3]);

            // Remaining distance along the arc, used for the stop test below.
            double dist = (circle.TargetAngle - currentAngle) * circle.CircleRadius;

            // The step length is velocity in mm/s times the elapsed seconds times the override.
            // For example, 100 mm/s over 20 ms at override 0.5 gives a 1 mm step.
            double ds = velmms * dt.TotalMilliseconds / 1000.0;
            ds *= ovr;

            // The move counts as arrived within 0.2 mm, which avoids ending up just short of the
            // target.
            double allowedDist = 0.2;
            if (dist > allowedDist)
            {
                // The step is limited to the remaining distance, so the point never goes past the
                // target.
                double di = Math.Min(ds, dist);
                currentAngle += di / circle.CircleRadius;
                cur = circle.CalculatePosition(currentAngle);
                cp.mat.SetColumnVector(3, cur);

                // -1 means the move is still running.
                return -1;
            }
            else
            {
                cp.mat.SetColumnVector(3, circle.CalculatePosition(circle.TargetAngle));
                wayPoints.Add(new DataTypes.Vector3(cp.mat.GetColumnVector(3)));
                flagFirstTime = true;
                return Successor;
            }
        }
        /// <summary>
        /// add a reference for inter/extrapolation
        /// </summary>
        /// <param name="nr"></param>
        /// <param name="pos"></param>
        public void AddReference(int nr, CommandLinear pos)
        {
            // Reference 0 is the aux point and 1 is the end point. Other numbers are only logged.
            // Both are copied from the linear command's target.
            if (nr == 0) auxPoint = new DataTypes.RobotState(pos.targetPos);
            if (nr == 1) endPoint = new DataTypes.RobotState(pos.targetPos);
            log.DebugFormat("Circ: adding reference {0}: {1}", nr, pos.targetPos.mat.GetColumnVector(3).ToString());
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            Description = "";
            try
            {
                // The program writer uses nr/descr, older editor output Nr/Descr.
                cmdNr = Int32.Parse(reader.GetAttribute("nr") ?? reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                double vel = Double.Parse(reader.GetAttribute("vel"), CultureInfo.InvariantCulture);
                velmms = vel;

                valid = true;
                Description = reader.GetAttribute("descr") ?? reader.GetAttribute("Descr");
                if (!silent)
                    log.InfoFormat("line {0} - Circ: Vel {1}, Descr {2}",
                                   reader.LineNumber, velmms, Description);
            }
            catch
            {
                string msg = "Could not read Circ command correctly (line ";
                // The line reported is 4 less than the reader's current line.
                msg += (reader.LineNumber - 4).ToString();
                msg += ")";
                log.ErrorFormat(msg);
                throw new Exception(msg);
            }
            if (Description == null) Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                // The Circ element holds its aux and end point as two Linear children followed by
                // CircEnd, the same sequence of elements that the program file has.
                writer.WriteStartElement("Circ");
                writer.WriteAttributeString("nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("vel", velmms.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("descr", Description);
                WriteLinXml(auxPoint, writer);
                WriteLinXml(endPoint, writer);
                writer.WriteStartElement("CircEnd");
                writer.WriteEndElement();
                writer.WriteEndElement();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override Int32 WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            Int32[] subCounter = new Int32[2];
            string tmp;
            Int32 Counter = 0;
            // writtenFlag prevents writing the same circ twice if the successor chain leads back
            // to it during this call. It is cleared before returning.
            if (writtenFlag == false)
            {
                writtenFlag = true;
                tmp = "\t<Circ nr=\"" + cmdNr.ToString() + "\" vel=\"" + velmms.ToString("0.#", CultureInfo.InvariantCulture)
                + "\" descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor)
                {
                    tmp = tmp + " Successor=\"" + @Successor.ToString() + " " + Successor2.ToString() + " " +
                        Successor3.ToString() + "\"";
                }
                tmp += "/>";
                sw.WriteLine(tmp);
                // The aux and end points are written as linear moves with fixed orientation,
                // velocity and acceleration. Both must be set by AddReference, or this throws.
                WriteLin(auxPoint.mat.GetColumnVector(3), sw);
                WriteLin(endPoint.mat.GetColumnVector(3), sw);
                tmp = "\t<CircEnd />";
                sw.WriteLine(tmp);
                if (Successor > 0)
                {
                    subCounter[1] = cmdList[Successor].WriteXML(
                        cmdList, sw);
                }
                // The count includes this command and the successors. subCounter[0] is never
                // filled, so it adds 0.
                Counter = 1 + subCounter[0] + subCounter[1];
            }
            writtenFlag = false;
            return Counter;
        }

        private void WriteLin(DataTypes.Vector3 p, StreamWriter sw)
        {
            // Invariant culture and a numeric smoothness, so CommandLinear reads the points back.
            string s = "\t<Linear Nr=\"01\" x=\"" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + "\" y=\"" + p.y.ToString("0.00", CultureInfo.InvariantCulture) + "\" z=\"" + p.z.ToString("0.00", CultureInfo.InvariantCulture) +
                "\" a=\"180\" b=\"0\" c=\"180\" e1=\"0\" e2=\"0\" e3=\"0\" vel=\"100\" acc=\"40\" smooth=\"0\" Descr=\"\" />";
            sw.WriteLine(s);
        }

        private void WriteLinXml(DataTypes.RobotState p, XmlTextWriter writer)
        {
            DataTypes.Vector3 v = (p != null) ? p.mat.GetColumnVector(3) : new DataTypes.Vector3();
            writer.WriteStartElement("Linear");
            writer.WriteAttributeString("Nr", "1");
            writer.WriteAttributeString("x", v.x.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y", v.y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("z", v.z.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("a", (p != null ? p.A : 180).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("b", (p != null ? p.B : 0).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("c", (p != null ? p.C : 180).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("e1", (p != null ? p.axis[6] : 0).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("e2", (p != null ? p.axis[7] : 0).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("e3", (p != null ? p.axis[8] : 0).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("vel", velmms.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("acc", "40");
            writer.WriteAttributeString("smooth", "0");
            writer.WriteAttributeString("Descr", "");
            writer.WriteEndElement();
        }

    }
}
