using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Command for setting a digital output signal
    /// </summary>
    public class CommandDIO : Command
    {
        /// <summary>
        /// logging
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// channel number
        /// </summary>
        public int channel;
        /// <summary>
        /// state of channel to set
        /// </summary>
        public bool state;
        /// <summary>
        /// distinction if it is a local or global key
        /// </summary>
        public bool local;

        /// <summary>
        /// Construct a new DIO command
        /// </summary>
        public CommandDIO()
        {
            // The default is a local output. Channel and state keep their field defaults of 0 and
            // false.
            local = true;
        }
        /// <summary>
        /// Construct a new DIO command
        /// </summary>
        /// <param name="ch">Channel</param>
        /// <param name="st">Signal state</param>
        public CommandDIO(int ch, bool st)
        {
            // nothing to be checked
            valid = true;
            channel = ch;
            state = st;
            local = true;
            Description = "";
        }

        /// <summary>
        /// Construct a new DIO command
        /// </summary>
        /// <param name="loc">Is this a local signal?</param>
        /// <param name="ch">Channel</param>
        /// <param name="st">Signal state</param>
        public CommandDIO(bool loc, int ch, bool st)
        {
            valid = true;
            channel = ch;
            state = st;
            local = loc;
            Description = "";
        }

        /// <summary>
        /// Instantiate an DIO command from the given XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public CommandDIO(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        /// <summary>
        /// Set the global signal state.
        /// If it is a local DIO, set the value in the current
        /// status object
        /// </summary>
        /// <param name="mode">current replay mode</param>
        /// <param name="dt">time span</param>
        /// <param name="cp">current position</param>
        public override Int32 Interpolate(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            // don't do anything in simulation mode
            if (mode == ReplayMode.Fast)
            {
                return Successor;
            }
            if (local)
            {
                // A local output is written into the position state passed by ref. A channel
                // outside the digitalOut array throws.
                cp.digitalOut[channel] = state;
            }
            else
            {
                DataTypes.GlobalSignalsSingleton.Instance.SetSignalState(channel, state);
            }
            return Successor;
        }

        /// <summary>
        /// Read an DIO command from the given XmlReader
        /// </summary>
        /// <param name="reader">XmlReader to read</param>
        /// <param name="silent">Suppress log output if true</param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Fields are reset first, so a failed read cannot keep values from an earlier read.
            valid = false;
            channel = 0;
            state = false;
            local = true;
            Description = "";
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                string chstr = reader.GetAttribute("Channel");

                // The prefix sets local or global. The number after it is 1-based in the XML and
                // 0-based in memory, so DOut1 becomes channel 0.
                if (chstr.StartsWith("DOut"))
                {
                    local = true;
                    channel = Int32.Parse(chstr.Remove(0, 4), CultureInfo.InvariantCulture) - 1;
                }
                else if (chstr.StartsWith("GSig"))
                {
                    local = false;
                    channel = Int32.Parse(chstr.Remove(0, 4), CultureInfo.InvariantCulture) - 1;
                }
                else
                    throw new Exception();

                // Boolean.Parse accepts only "True" or "False", in any case. Anything else makes
                // the read fail.
                state = Boolean.Parse(reader.GetAttribute("State"));
                Description = reader.GetAttribute("Descr");
                if (!silent)
                    log.InfoFormat("line {0} - Local: {1} DIO: {2} to {3} - {4}",
                                   reader.LineNumber, local, channel, state, Description);
                valid = true;
            }
            catch
            {
                string msg = "Could not read DIO command correctly (line ";
                msg += (reader.LineNumber - 4).ToString();
                msg += ")";
                log.ErrorFormat(msg);
                throw new Exception(msg);
            }
            if (Description == null) Description = "";
        }

        /// <summary>
        /// Write an DIO command to the given XmlWriter
        /// </summary>
        /// <param name="writer">XmlWriter to write</param>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Output");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // The channel is converted back to the 1-based form ReadXML expects, so reading
                // and writing round-trip.
                if (local)
                    writer.WriteAttributeString("Channel", "DOut" + (channel + 1).ToString(CultureInfo.InvariantCulture));
                else
                    writer.WriteAttributeString("Channel", "GSig" + (channel + 1).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("State", state.ToString());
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
            string tmp2 = "";
            if (local)
                tmp2 = "DOut" + (channel + 1).ToString();
            else
                tmp2 = "GSig" + (channel + 1).ToString();
            Int32 Counter = 0;

            // State is written as True or False, which Boolean.Parse reads back.
            string tmp = "\t<Output Nr=\"" + cmdNr.ToString() + "\" Channel=\"" + tmp2 + "\" State=\"" + state.ToString()
                + "\" Descr=\"" + EscapeXml(Description) + "\"";
            if (flagDebugSuccessor)
            {
                tmp = tmp + " Successor=\"" + @Successor.ToString() + " " + Successor2.ToString() + " " +
                    Successor3.ToString() + "\"";
            }
            tmp += "/>";
            sw.WriteLine(tmp);

            // recursive call at the end
            if (Successor > 0)
            {
                Counter = cmdList[Successor].WriteXML(cmdList, sw);
            }
            Counter++;
            return Counter;
        }

        /// <summary>
        /// override from base class
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The format "##0" prints -2 for a missing link.
            return "--- " + cmdNr.ToString() + " DIO:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }

    }
}
