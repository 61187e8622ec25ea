/*
 * Represents a call of another program, named by a file, inside a robot program. It loads from a
 * "Sub" XML element through ReadXML and writes back either through an XmlTextWriter (WriteToXml)
 * or as a hand-built text line that then recurses along the Successor chain (WriteXML). During
 * replay it moves nothing and only hands back a negative code built from storageNr.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Reflection;
using log4net;

using DataTypes;

namespace Programs
{
    public class CommandSub:Command
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string fileName;
        /// <summary>
        /// Offset folded into the code Interpolate returns; every constructor here starts it at 0.
        /// </summary>
        public int storageNr;

        public CommandSub()
        {
        }
        public CommandSub(string fn)
        {
            fileName = fn;
            valid = true;
            storageNr = 0;
            log.InfoFormat("recording Subprogram {0}", fileName);
        }
        public CommandSub(XmlTextReader reader, bool silent)
        {
            storageNr = 0;
            ReadXML(reader, silent);
        }
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            // Returns -(10 + storageNr), so storageNr 0 gives -10 and 3 gives -13, which keeps
            // these codes apart from the -1 that CommandWait returns while still waiting.
            return -(10 + storageNr);

        }
        // read XML element
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // valid stays false unless every attribute below was read; a missing or non-numeric Nr
            // makes int.Parse throw and lands in the catch.
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                fileName = reader.GetAttribute("File");
                Description = reader.GetAttribute("Descr");
                if (!silent)
                { log.InfoFormat("line {0} - Sub {1}", reader.LineNumber, fileName); }
                valid = true;
            }
            catch
            {
                string msg = "Could not read Sub command correctly (line ";
                msg += (reader.LineNumber - 4).ToString();
                msg += ")";
                log.ErrorFormat(msg);
                // The failure is logged and rethrown as a new exception carrying only the message,
                // so the caller gets a load error instead of a half-filled command.
                throw new Exception(msg);
            }
            if (Description == null) { Description = ""; }
        }
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Sub");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("File", fileName);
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
            // Attribute values are XML-escaped, so quotes or angle brackets in fileName or
            // Description are written as entities.
            s = s + "<Sub Nr=\"" + cmdNr.ToString() + "\" File=\"" + EscapeXml(fileName) + "\" Descr=\"" + EscapeXml(Description) + "\"";
            if (flagDebugSuccessor)
            {
                s = s + " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }
            s = s + "/>";
            sw.WriteLine(s);

            // Writes the rest of the chain by recursion, and a Successor of 0 or less ends it; the
            // return counts this element plus all written after it, so a chain of three gives 3.
            if (Successor > 0)
            {
                count = cmdList[Successor].WriteXML(cmdList, sw);
            }
            count++;
            return count;

        }
        public override String ToString()
        {
            return "--- " + cmdNr.ToString() + " Sub:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
