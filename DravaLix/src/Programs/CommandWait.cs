/*
 * Pauses a robot program either for a fixed time or until a boolean condition holds. ReadXML picks
 * the kind from the Type attribute and sets type to 0 for Time or 1 for Conditional, filling
 * waitTime in milliseconds or handing the condition text to booleanParser. Interpolate is called
 * repeatedly during replay and returns -1 while the wait lasts and Successor once it ends, and
 * Init clears the timer so a new run waits the full time. WriteToXml and WriteXML write the same
 * attributes back, the latter following the Successor chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Reflection;
using log4net;

using DataTypes;
using BooleanLogicParser;

namespace Programs
{
    public class CommandWait : Command
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 0 means a timed wait and 1 a conditional one; WriteToXml returns false for any other
        /// value.
        /// </summary>
        public int type;
        public long waitTime;
        public long currentPeriod;
        public BooleanLogicParserFrontend booleanParser;

        /// <summary>
        /// DateTime.MinValue marks a timed wait that has not started yet.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;

        public string expression = "";

        public CommandWait()
        {
            cmdType = CommandType.cmdTypeLogic;
            booleanParser = new BooleanLogicParserFrontend();
        }
        public CommandWait(int ms)
        {
            cmdType = CommandType.cmdTypeLogic;
            booleanParser = new BooleanLogicParserFrontend();
            currentPeriod = 0;
            waitTime = ms;
            valid = true;
        }
        public CommandWait(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            booleanParser = new BooleanLogicParserFrontend();
            currentPeriod = 0;
            waitTime = 0;
            ReadXML(reader, silent);
        }
        public override void Init(ReplayMode mode)
        {
            // A wait left running by a stopped program starts afresh.
            currentPeriod = 0;
            startTime = DateTime.MinValue;
        }
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            // In fast replay both kinds of wait finish at once.
            if (mode == ReplayMode.Fast)
            {
                return Successor;
            }
            if (type == 0)
            {
                // The clock starts on the first call, not when the command is built, so the wait
                // covers only the time this command is active.
                if (startTime == DateTime.MinValue) { startTime = DateTime.Now; }
                // The comparison is strict: with waitTime 1500 the wait ends on the first call
                // after more than 1.5 s have passed, so its real length also depends on how often
                // Interpolate is called.
                if ((DateTime.Now - startTime).TotalMilliseconds > waitTime)
                {
                    // Reset so the same command waits again in full the next time the program
                    // reaches it.
                    startTime = DateTime.MinValue;
                    return Successor;
                }
                return -1;
            }
            else
            {
                // The condition is evaluated afresh on every call against the current memory, the
                // digital inputs of cp, the global signals and the robot state, so it can turn
                // true in any cycle.
                booleanParser.Memory = Memory;
                bool result = booleanParser.GetCurrentResult(Memory, cp.digitalIn, GlobalSignalsSingleton.Instance.GetSignals(), cp);

                if (result) { return Successor; } else { return -1; };
            }
        }
        // read XML element
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                string typeString = reader.GetAttribute("Type");
                if (typeString == "Time")
                {
                    type = 0;
                    // Seconds is parsed in the invariant culture and its sign dropped, so "1.5"
                    // and "-1.5" both give 1500 ms; the cast to long cuts off fractions of a
                    // millisecond.
                    double val = double.Parse(reader.GetAttribute("Seconds"), System.Globalization.CultureInfo.InvariantCulture);
                    waitTime = (long)(Math.Abs(val) * 1000.0);
                    if (!silent) { log.InfoFormat("line {0} - Wait {1} ms", reader.LineNumber, waitTime); }
                }
                else if (typeString == "Conditional")
                {
                    type = 1;
                    expression = reader.GetAttribute("Condition");
                    booleanParser.SetExpression(expression);
                    if (!silent) { log.InfoFormat("line {0} - Wait until {1}", reader.LineNumber, expression); }
                }
                else
                {
                    // Any other Type is thrown into the catch below, so the command is reported as
                    // unreadable.
                    throw (new Exception());
                }
                valid = true;
            }
            catch
            {
                string msg = "Could not read Wait command correctly (line ";
                msg += (reader.LineNumber - 4).ToString();
                msg += ")";
                log.ErrorFormat(msg);
                throw new Exception(msg);
            }
            if ((Description == null)) { Description = ""; }
        }
        // write in Programs
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Wait");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                if (type.Equals(0))
                {
                    writer.WriteAttributeString("Type", "Time");
                    // Converts back to seconds in the invariant culture, so 1500 ms is written as
                    // "1.5".
                    writer.WriteAttributeString("Seconds", (0.001 * waitTime).ToString(CultureInfo.InvariantCulture));
                }
                else if (type.Equals(1))
                {
                    writer.WriteAttributeString("Type", "Conditional");
                    writer.WriteAttributeString("Condition", expression);
                }
                else
                { return false; }
                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            { return false; }
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int count = 0;

            string ind = "\t";
            string s = ind;
            s = s + "<Wait Nr=\"" + cmdNr.ToString() + "\"";
            if (type == 0)
            {
                s = s + " Type=\"Time\"";
                // Unlike WriteToXml this uses the current culture, which WriteProgram sets to the
                // invariant format that ReadXML parses.
                s = s + " Seconds=\"" + ((double)waitTime / 1000.0).ToString() + "\"";
                s = s + " Descr=\"" + EscapeXml(Description) + "\"";
            }
            else if (type == 1)
            {
                s = s + " Type=\"Conditional\"";
                s = s + " Condition=\"" + EscapeXml(expression) + "\"";
                s = s + " Descr=\"" + EscapeXml(Description) + "\"";
            }

            if (flagDebugSuccessor)
            {
                s = s + " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }
            s = s + "/>";
            sw.WriteLine(s);

            if (Successor > 0)
            {
                count = cmdList[Successor].WriteXML(cmdList, sw);
            }
            count++;
            return count;
        }

        public override String ToString()
        {
            return "--- " + cmdNr.ToString() + " Wait:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
