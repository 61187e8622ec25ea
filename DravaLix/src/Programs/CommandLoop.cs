/*
 * Implements a loop command in a program whose commands are linked by successor indices.
 * Interpolate chooses what runs next: Successor2 leads into the loop body and Successor leads past
 * the loop. In counter mode the body runs a fixed number of times. In condition mode it reruns
 * while a boolean expression over memory, digital inputs and global signals is false. ReadXML and
 * WriteToXml convert the command to and from a single Loop element, while WriteXML writes the
 * loop, its body chain, an EndLoop marker and then the chain after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace Programs
{
    public class CommandLoop : Command
    {
        /// <summary>
        /// Hides the base class logger so messages from this class are logged under its own type.
        /// </summary>
        public static new readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// 0 selects counter mode and 1 condition mode; with any other value Interpolate falls
		/// straight through to Successor.
		/// </summary>
		public int opMode = 1;
        public int loopCnt = 3;
        public int loopsDone = 0;
        /// <summary>
        /// Set when the loop is entered fresh, so the first Interpolate call clears a counter left
        /// over from an earlier run.
        /// </summary>
        bool flagFirstStep = true;
		public string expression = "True";
		/// <summary>
		/// Guards WriteXML against writing this loop again while its own body chain is being
		/// written recursively.
		/// </summary>
		bool writtenFlag = false;
		public BooleanLogicParser.BooleanLogicParserFrontend booleanParser = null;

		public CommandLoop()
			: base()    // constructor
        {
            loopCnt = 3;
            loopsDone = 0;
            // Successors that are not positive are never followed by WriteXML, which only recurses
            // for indices greater than zero.
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
            flagFirstStep = true;
            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
        }

        public CommandLoop(XmlTextReader reader, bool silent) : base()   // constructor
        {
            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
            ReadXML(reader, silent);
        }

        public override void Init(ReplayMode mode)
        {
            loopsDone = 0;
            flagFirstStep = true;
        }
        
        /// <summary>
        /// Counter example with loopCnt 3: calls one to three raise loopsDone to 1, 2 and 3 and
        /// return Successor2. The fourth call fails 3 &lt; 3, resets the counter and returns
        /// Successor, so the body runs three times.
        /// </summary>
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            if (flagFirstStep)
            {
                loopsDone = 0;
                flagFirstStep = false;
            }
            if (opMode == 0)        // mode counter
            {
                if (loopsDone < loopCnt)
                {
                    loopsDone++;
                    return Successor2;
                }
                loopsDone = 0;
                flagFirstStep = true;
                return Successor;
            }
            if (opMode == 1)        // mode DIn
            {
                // In fast replay the condition is not evaluated and the loop is left at once, so
                // the body is skipped.
                if (mode == ReplayMode.Fast)
                {
                    return Successor;
                }
                // The parser is given the current program memory before each evaluation, so
                // variable references resolve against present values.
                booleanParser.Memory = Memory;
                // A false result reruns the body; only a true result ends the loop and rearms the
                // first-step reset for the next entry.
                if (booleanParser.GetCurrentResult(Memory, cp.digitalIn, DataTypes.GlobalSignalsSingleton.Instance.GetSignals(), cp) == false)
                {
                    return Successor2;
                }
                flagFirstStep = true;
                return Successor;
            }
            return Successor;
        }

        /// <summary>This method reads a loop command from XML code. </summary>
        /// <param name="reader">The XmlReader is the file which is just read. </param>
        /// <param name="silent">If true, the commands are not logged. </param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            // Loop:
            //	<Nr>
            //	<Mode>
            //	[<Times>]
            //	[<Condition>]

            loopsDone = 0;
            Description = "";
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                string s = reader.GetAttribute("Mode");
                // Only the exact text DIn selects condition mode; any other or missing Mode is
                // treated as a counter and then requires a Times attribute.
                if (s == "DIn")
                {
                    opMode = 1;
                    this.expression = reader.GetAttribute("Condition");
                    booleanParser.SetExpression(expression);
                }
                else
                {
                    opMode = 0;
                    // A missing or non-numeric Times makes Int32.Parse throw, which lands in the
                    // catch below.
                    loopCnt = Int32.Parse(reader.GetAttribute("Times"), System.Globalization.CultureInfo.InvariantCulture);
                }
                valid = true;
                Description = reader.GetAttribute("Descr");
                if (silent == false)
                {
                    if (opMode == 1)
                    {
                        log.InfoFormat("line {0} - Loop: Condition: {1} , Descr {2}", reader.LineNumber, expression, Description);
                    }
                    else
                    {
                        log.InfoFormat("line {0} - Loop: {1} times, Descr {2}", reader.LineNumber, loopCnt, Description);
                    }
                }
            }
            catch
            {
                // Any read failure is logged and rethrown as a plain Exception, so a malformed
                // Loop element stops loading.
                string exec = "Could not read Loop command correctly (line ";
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

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Loop");
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if (opMode == 0)
				{
					writer.WriteAttributeString("Mode", "Count");
					writer.WriteAttributeString("Times", loopCnt.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					writer.WriteAttributeString("Mode", "DIn");
					writer.WriteAttributeString("Condition", expression);
				}
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (Exception exec)
            {
                return false;
            }
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            // Holds the number of commands written for the body chain and for the chain after
            // EndLoop.
            int[] thenEndif = new int[2] { 0, 0 };
			string s;
			int cnt = 0;

			if (writtenFlag == false)
			{
				writtenFlag = true;

				if (opMode == 0)
				{
					s = "<Loop Nr=\"";
					s += cmdNr.ToString() + "\"";
					s += " Mode=\"Count\" Times=\"" + loopCnt.ToString() + "\"";
					s += " Descr=\"" + EscapeXml(Description) + "\"";
					if (flagDebugSuccessor == true)
					{
						s += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
					}
					s += "/>";
					sw.WriteLine(s);
				}
				else if (opMode == 1)
				{
					s = "<Loop Nr=\"";
					s += cmdNr.ToString() + "\"";
					s += " Mode=\"DIn\"";
					s += " Condition=\"" + EscapeXml(this.expression) + "\"";
					s += " Descr=\"" + EscapeXml(Description) + "\"";
					if (flagDebugSuccessor == true)
					{
						s += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
					}
					s += "/>";
					sw.WriteLine(s);
				}
				if (Successor2 > 0)
				{
					thenEndif[0] = cmdList[Successor2].WriteXML(cmdList, sw);
				}

				s = "<EndLoop Nr=\"" + cmdNr.ToString() + "\" />";
				sw.WriteLine(s);

				if (Successor > 0)
				{
					thenEndif[1] = cmdList[Successor].WriteXML(cmdList, sw);
				}
				// The total counts this loop once plus both chains; a nested call that reaches
				// this loop while writtenFlag is set skips the block and returns 0.
				cnt = 1 + thenEndif[0] + thenEndif[1];
			}
			// Cleared on the way out so a later, separate write of the program emits this loop
			// again.
			writtenFlag = false;
            return cnt;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Loop:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0") + "  " + Successor2.ToString("##0");
        }
    }
}
