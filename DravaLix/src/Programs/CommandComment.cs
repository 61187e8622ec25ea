using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Command for a comment/note line
    /// </summary>
    public class CommandComment : Command
    {
        /// <summary>
        /// logging
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The comment text; a comment keeps it in its description.
        /// </summary>
        public string comment
        {
            get { return Description; }
            set { Description = value; }
        }


        /// <summary>
        /// Construct a new comment command
        /// </summary>
        public CommandComment()
        {
            // Description starts empty so the writers never emit a null attribute.
            Description = "";
        }

        /// <summary>
        /// Construct a new comment command
        /// </summary>
        /// <param name="ch">Channel</param>
        /// <param name="st">Signal state</param>
        public CommandComment(int ch, bool st)
        {
            // nothing to be checked
            valid = true;
            Description = "";
        }

        /// <summary>
        /// Construct a new comment command
        /// </summary>
        /// <param name="loc">Is this a local signal?</param>
        /// <param name="ch">Channel</param>
        /// <param name="st">Signal state</param>
        public CommandComment(bool loc, int ch, bool st)
        {
            valid = true;
            Description = "";
        }

        /// <summary>
        /// Instantiate an comment/note command from the given XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public CommandComment(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        /// <summary>
        /// A comment does nothing, continue with the successor
        /// </summary>
        /// <param name="mode">current replay mode (not used)</param>
        /// <param name="dt">time span</param>
        /// <param name="ovr">current override</param>
        /// <param name="cp">current position</param>
        public override Int32 Interpolate(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            return Successor;
        }

        /// <summary>
        /// Read an comment command from the given XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            Description = "";
            try
            {
                // Parsing uses the invariant culture. A missing Nr throws, and the reader rethrows
                // it as a general Exception.
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                if (!silent)
                    log.InfoFormat("line {0} - Descr: {1}",
                                   reader.LineNumber, Description);
                valid = true;
            }
            catch
            {
                string msg = "Could not read Comment line correctly (line ";
                msg += (reader.LineNumber - 4).ToString();
                msg += ")";
                log.ErrorFormat(msg);
                throw new Exception(msg);
            }
            if (Description == null) Description = "";
        }

        /// <summary>
        /// Write an comment command to the given XmlWriter
        /// </summary>
        /// <param name="writer">XmlWriter to write</param>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Comment");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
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
        /// Write the given Command to the file
        /// </summary>
        public override Int32 WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            Int32 Counter = 0;

            // The description is escaped before it is put into the text, so the XML
            // written stays well-formed.
            string tmp = "\t<Comment Nr=\"" + cmdNr.ToString() + "\" Descr=\"" + EscapeXml(Description) + "\" />";
            sw.WriteLine(tmp);

            // recursive call at the end
            if (Successor > 0)
            {
                // Only successors above 0 are followed. 0 and -2 end the chain.
                Counter = cmdList[Successor].WriteXML(cmdList, sw);
            }
            Counter++;
            return Counter;
        }
    }
}
