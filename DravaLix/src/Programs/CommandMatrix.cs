/*
 * Runs a loop body once for each point of a grid spanned by three taught positions A, B and C held
 * in program memory. The first Interpolate call reads the three positions and precomputes B minus
 * A and C minus A for translation, orientation angles and joint axes. Each call then places one
 * grid point along both differences, stores it and the counters under configured variable names,
 * and returns Successor2 to run the body. Points go row by row with X fastest, and after the last
 * row control passes to Successor. ReadXML, WriteToXml and WriteXML convert the settings to and
 * from a Matrix element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace Programs
{
    public class CommandMatrix : Command
    {
        /// <summary>
        /// When set, the next Interpolate call rereads A, B and C and recomputes the differences;
        /// it is cleared after that call.
        /// </summary>
        bool flagFirstTime = true;

        /// <summary>
        /// Names of the program variables holding the three corner positions. A is the origin, the
        /// A to B difference is scaled by the X index and the A to C difference by the Y index.
        /// </summary>
        public string varPointA = "myPosVar1";
        public string varPointB = "myPosVar2";
        public string varPointC = "myPosVar3";
        /// <summary>Name of the target position variable. </summary>
        public string varTargetPos = "myTargetPos";
        /// <summary>
        /// Variable names under which the current X and Y indices are stored for the body to read.
        /// </summary>
        public string varCntX = "myCounterX";
        public string varCntY = "myCounterY";

        // intermediate data
        public int cntX = 0;
        /// <summary>
        /// Grid size in Y, read from CntY; cntX above holds the X size.
        /// </summary>
        public int cntY = 0;
        /// <summary>
        /// Index of the next point to emit; currentY reaching cntY marks the grid as finished.
        /// </summary>
        public int currentX = 0;
        public int currentY = 0;

        // auxiliary computation results
        Vector3 dirPosAB;
        /// <summary>
        /// These differences are computed once per pass, so changing the corner variables while the
        /// grid runs has no effect until the next pass.
        /// </summary>
        Vector3 dirPosAC;
        Vector3 dirOriAB;
        Vector3 dirOriAC;
        double[] dirJointAB = new double[NRAxis];
        double[] dirJointAC = new double[NRAxis];
        /// <summary>
        /// Fraction of the full difference covered by one index step.
        /// </summary>
        double stepX;
        double stepY;

        RobotState rsA = null;
        RobotState rsB = null;
        RobotState rsC = null;

        /// <summary>
        /// Guards WriteXML against writing this command again while its own body chain is written.
        /// </summary>
        bool writtenFlag = false;

        /// <summary>
        /// velocity in mm/s (the base's velMms)
        /// </summary>
        public double velmms
        {
            get { return velMms; }
            set { velMms = value; }
        }

        public CommandMatrix() : base()    // constructor
        {
            // Classified as a logic command; the XML constructor sets the same type.
            cmdType = CommandType.cmdTypeLogic;
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
        }

        public CommandMatrix(XmlTextReader reader, bool silent) : base()
        {
            cmdType = CommandType.cmdTypeLogic;
            ReadXML(reader, silent);
        }

        /// <summary>
        /// Resets the grid so the next Interpolate starts at the first point and reloads the
        /// corners.
        /// </summary>
        public override void Init(ReplayMode mode)
        {
            currentX = 0;
            currentY = 0;
            flagFirstTime = true;
        }

        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            if (flagFirstTime == true)
            {
                flagFirstTime = false;
                currentX = 0;
                currentY = 0;

                // The three corners are read from program memory at this moment, on the first call
                // of a pass.
                rsA = Memory.GetPosition(varPointA);
                rsB = Memory.GetPosition(varPointB);
                rsC = Memory.GetPosition(varPointC);

                dirPosAB = new Vector3(rsB.mat[0, 3] - rsA.mat[0, 3], rsB.mat[1, 3] - rsA.mat[1, 3], rsB.mat[2, 3] - rsA.mat[2, 3]);
                dirPosAC = new Vector3(rsC.mat[0, 3] - rsA.mat[0, 3], rsC.mat[1, 3] - rsA.mat[1, 3], rsC.mat[2, 3] - rsA.mat[2, 3]);
                dirOriAB = new Vector3(rsB.A - rsA.A, rsB.B - rsA.B, rsB.C - rsA.C);
                dirOriAC = new Vector3(rsC.A - rsA.A, rsC.B - rsA.B, rsC.C - rsA.C);
                for (int i = 0; i < NRAxis; i++)
                {
                    dirJointAB[i] = rsB.axis[i] - rsA.axis[i];
                    dirJointAC[i] = rsC.axis[i] - rsA.axis[i];
                }
                // With cntX 3, stepX is 0.5, so indices 0, 1 and 2 give fractions 0, 0.5 and 1,
                // and the last column lands exactly on B. A count of 1 or less gives 0, which
                // keeps every point at A's offset in that direction.
                stepX = (cntX > 1) ? 1.0 / (cntX - 1) : 0.0;
                stepY = (cntY > 1) ? 1.0 / (cntY - 1) : 0.0;
            }

            // This check runs before any point is made, so a cntY of 0 or less ends the loop on
            // the first call without running the body.
            if (currentY >= cntY)
            {
                flagFirstTime = true;
                return Successor;
            }

            // The new state starts from the current robot state; only the translation column, A,
            // B, C and the axes are then replaced.
            RobotState rs = new RobotState(cp);
            // Example: A at x 100, B at x 200, C at x 100, cntX 3 and currentX 1 give 100 + 100 *
            // 1 * 0.5 = 150.
            rs.mat[0, 3] = (float)rsA.mat[0, 3] + (float)dirPosAB.x * currentX * (float)stepX + (float)dirPosAC.x * currentY * (float)stepY;
            rs.mat[1, 3] = (float)rsA.mat[1, 3] + (float)dirPosAB.y * currentX * (float)stepX + (float)dirPosAC.y * currentY * (float)stepY;
            rs.mat[2, 3] = (float)rsA.mat[2, 3] + (float)dirPosAB.z * currentX * (float)stepX + (float)dirPosAC.z * currentY * (float)stepY;
            // Orientation angles blend linearly per component in the same way as the translation.
            rs.A = rsA.A + currentX * stepX * dirOriAB.x + currentY * stepY * dirOriAC.x;
            rs.B = rsA.B + currentX * stepX * dirOriAB.y + currentY * stepY * dirOriAC.y;
            rs.C = rsA.C + currentX * stepX * dirOriAB.z + currentY * stepY * dirOriAC.z;

            for (int i = 0; i < NRAxis; i++)
            {
                rs.axis[i] = rsA.axis[i] + currentX * stepX * dirJointAB[i] + currentY * stepY * dirJointAC[i];
            }
            // The body reads the point and the counters from these variables. The counters are
            // stored before being advanced, so they name the point just produced.
            Memory.Store(new MemoryPosition(varTargetPos, rs));
            Memory.Store(new MemoryPosition(varCntX, (double)currentX));
            Memory.Store(new MemoryPosition(varCntY, (double)currentY));

            // After the last column X returns to 0 and Y advances. For a 3 by 2 grid the body runs
            // six times, and the seventh call returns Successor.
            currentX++;
            if (currentX >= cntX)
            {
                currentX = 0;
                currentY++;
            }
            return Successor2;
        }

        /// <summary>This method reads a matrix loop command from XML code. </summary>
        /// <param name="reader">The XmlReader is the file which is just read. </param>
        /// <param name="silent">If true, the commands are not logged. </param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            //  <Nr>												    unique command number, where the successors are stored
            //	<CntX>
            //	<CntY>
            //	<VarPointA>												name of teach position point-1
            //	<VarPointB>												name of teach position point-2
            //	<VarPointC>												name of teach position point-3
            //	<VarTargetPos>											name of target position point
            //	<VarCntX>												name of current cnt variable  x-dir
            //	<VarCntY>												name of current cnt variable  y-dir
            //  [<Descr>] description text


            Description = "";
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);

                // Missing or non-numeric counts throw from Int32.Parse and are reported through
                // the catch below.
                cntX = Int32.Parse(reader.GetAttribute("CntX"), System.Globalization.CultureInfo.InvariantCulture);
                cntY = Int32.Parse(reader.GetAttribute("CntY"), System.Globalization.CultureInfo.InvariantCulture);
                varPointA = reader.GetAttribute("VarPointA");
                varPointB = reader.GetAttribute("VarPointB");
                varPointC = reader.GetAttribute("VarPointC");
                varTargetPos = reader.GetAttribute("VarTargetPos");
                varCntX = reader.GetAttribute("VarCntX");
                varCntY = reader.GetAttribute("VarCntY");

                // A missing variable name raises an exception that the catch turns into a load
                // error.
                if (varPointA == null || varPointB == null || varPointC == null || varTargetPos == null ||
                    varCntX == null || varCntY == null)
                {
                    throw new ArgumentNullException();
                }

                valid = true;
                Description = reader.GetAttribute("Descr");
                if (silent == false)
                {
                    log.InfoFormat("line {0} - Matrix: {1} / {2}, A: {3}, B: {4}, C: {5}, Target: {6}, cntX: {7}, cntY: {8}, {9}",
                        reader.LineNumber, cntX, cntY, varPointA, varPointB, varPointC, varTargetPos, varCntX, varCntY, Description);
                }
            }
            catch
            {
                // Any read failure is logged and rethrown, so loading stops at a malformed Matrix
                // element.
                string exec = "Could not read Matrix command correctly (line ";
                exec += (reader.LineNumber - 4).ToString();
                exec += ")";
                log.ErrorFormat(exec);
                throw new Exception(exec);
            }
            if (Description == null)
            {
                Description = "";
            }
        }

        /// <summary>
        /// Writes only the Matrix element itself; neither the body nor an end marker is part of
        /// this output.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                //  <Nr>												    unique command number, where the successors are stored
                //	<CntX>
                //	<CntY>
                //	<VarPointA>												name of teach position point-1
                //	<VarPointB>												name of teach position point-2
                //	<VarPointC>												name of teach position point-3
                //	<VarTargetPos>											name of target position point
                //	<VarCntX>												name of current cnt variable  x-dir
                //	<VarCntY>												name of current cnt variable  y-dir
                //  [<Descr>] description text

                writer.WriteStartElement("Matrix");
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("CntX", cntX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("CntY", cntY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("VarPointA", varPointA);
                writer.WriteAttributeString("VarPointB", varPointB);
                writer.WriteAttributeString("VarPointC", varPointC);
                writer.WriteAttributeString("VarTargetPos", varTargetPos);
                writer.WriteAttributeString("VarCntX", varCntX);
                writer.WriteAttributeString("VarCntY", varCntY);

                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (Exception exec)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the Matrix line, the body chain from Successor2, a MatrixEnd line and then the
        /// chain from Successor. It returns one plus the number of commands written in both chains.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int[] thenEndif = new int[2] { 0, 0 };
            string s;
            int cnt = 0;

            // A nested call that reaches this command through its body while this flag is set
            // writes nothing and returns 0.
            if (writtenFlag == false)
            {
                writtenFlag = true;

                s = "\t<Matrix Nr=\"" + cmdNr.ToString() + "\" CntX=\"" + cntX.ToString() + "\" CntY=\"" + cntY.ToString() + "\"";
                s += " VarPointA=\"" + varPointA + "\"";
                s += " VarPointB=\"" + varPointB + "\"";
                s += " VarPointC=\"" + varPointC + "\"";
                s += " VarTargetPos=\"" + this.varTargetPos + "\"";
                s += " VarCntX=\"" + this.varCntX + "\"";
                s += " VarCntY=\"" + this.varCntY + "\"";
                s += " Descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor == true)
                {
                    s += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                }
                s += "/>";
                sw.WriteLine(s);

                if (Successor2 > 0)
                {
                    thenEndif[0] = cmdList[Successor2].WriteXML(cmdList, sw);
                }

                s = "\t<MatrixEnd />";
                sw.WriteLine(s);

                if (Successor > 0)
                {
                    thenEndif[1] = cmdList[Successor].WriteXML(cmdList, sw);
                }
                cnt = 1 + thenEndif[0] + thenEndif[1];
            }
            // Cleared after the write so the next, separate save of the program includes this
            // command again.
            writtenFlag = false;
            return cnt;
        }

        public static new readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
