using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Command for calling an action (at the moment only record picture)
    /// </summary>
    public class CommandAction : Command
    {
        /// <summary>
        /// logging
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Function is read from and written back to XML, but Interpolate always records a picture
        /// whatever it holds.
        /// </summary>
        public string function = "RecordPicture"; // available functions: RecordPicture

        public CommandAction()
        {
        }

        /// <summary>
        /// Construct a new Action command
        /// </summary>
        /// <param name="type">Action type</param>
        public CommandAction(int type)
        {
            valid = true;
            log.InfoFormat("recording Action");
        }

        /// <summary>
        /// Instantiate an Action command from the given XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public CommandAction(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }


        /// <summary>
        /// action command interpolation
        /// </summary>
        /// <param name="dt">time span</param>
        /// <param name="ovr">current override</param>
        /// <param name="cp">current position</param>
        /// <param name="mode">current replay mode</param>
        public override Int32 Interpolate(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            // In Fast mode no picture is taken and the command is skipped.
            if (mode == ReplayMode.Fast)
            {
                return Successor;
            }

            recordPicture();

            return Successor;
        }

        /// <summary>
        /// Records a new picture from the selected camera
        /// </summary>
        private void recordPicture()
        {
            log.Info("Action: taking picture...");
            DataTypes.Blackboard.Instance.RecordPicture();
        }

        /// <summary>
        /// Read an action command from the XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                // A missing or non-numeric Nr throws into the catch below. valid stays false and
                // the error is only logged, not rethrown like the other commands.
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"));
                function = reader.GetAttribute("Function");
                Description = reader.GetAttribute("Descr");
                if (!silent)
                    log.InfoFormat("line {0} - Action: {1}",
                                   reader.LineNumber, function);
                valid = true;
            }
            catch
            {
                log.ErrorFormat("Could not read Action command correctly (line {0})", reader.LineNumber);
            }
            // A missing Descr attribute yields null from GetAttribute. It is normalised to empty
            // so the writers never emit null.
            if (Description == null) Description = "";
        }

        /// <summary>
        /// Write an action command to the XmlWriter
        /// </summary>
        /// <param name="writer">XmlWriter to write</param>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Action");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Function", function);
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
        /// Write the action command to the file
        /// </summary>
        public override Int32 WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            Int32 cnt = 0;
            // Values are escaped before they are put into the text.
            string tmp = "\t<Action Nr=\"" + cmdNr.ToString() + "\" Function=\"" + EscapeXml(function) + "\" Descr=\"" + EscapeXml(Description) + "\" />";
            sw.WriteLine(tmp);

            // recursive call at the end
            if (Successor > 0)
            {
                // Recursion follows Successor through the list. The result counts this command
                // plus all written after it.
                cnt = cmdList[Successor].WriteXML(cmdList, sw);
            }
            cnt++;
            return cnt;
        }
    }
}
