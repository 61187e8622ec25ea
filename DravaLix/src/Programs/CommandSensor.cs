/*
 * Defines a program step that switches the sensor flag in the robot state on or off. The flag
 * value comes from a constructor argument during recording or from a "Sensor" element in XML.
 * Interpolate completes in one tick by setting cp.flagSensorOn and returning Successor. WriteXML
 * writes the element and then continues down the chain of successors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using log4net;
using System.Xml;
using DataTypes;
using System.Reflection;

namespace Programs
{
	public class CommandSensor : Command
	{	public bool state;
		//log4net logger
		public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //---------------------------------------------------------------------
        public CommandSensor()	// used by navigation command 
		{	this.state = true;
		}
		//---------------------------------------------------------------------
		public CommandSensor(bool st)	// used in recording
		{	this.state = st;
			// Recorded commands are valid at once because nothing needs to be parsed.
			this.valid = true;
			log.InfoFormat("recording Sensor {0}", this.state);
		}
		//---------------------------------------------------------------------
		public CommandSensor(XmlTextReader reader, bool silent)	// read from XML
		{	ReadXML(reader, silent);
		}
		//---------------------------------------------------------------------
		public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
		{	if (mode == ReplayMode.Fast)	// when replaying fast no need to do anythingg
				return Successor;

			cp.flagSensorOn = state;

			return Successor;
		}
		//---------------------------------------------------------------------
		public override void ReadXML(XmlTextReader reader, bool silent)
		{	// Sensor Nr = "15" State = "True"  Descr = "sensor on"
			// Unlike the relative command, a parse failure here only logs and leaves valid false.
			// Nothing is thrown to the caller.
			valid = false;
			try
			{	this.cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);	//need to try get, if not existing ignore
				// Boolean.Parse accepts "True" or "False" in any case. A missing State throws and
				// makes the command invalid.
				this.state = Boolean.Parse(reader.GetAttribute("State"));
				this.Description = reader.GetAttribute("Descr");
				if (!silent) log.InfoFormat("line {0} - Sensor {1}", reader.LineNumber, this.state);
				valid = true;
			}
			catch
			{	log.ErrorFormat("Could not read Sensor command correctly (line {0})", reader.LineNumber);
			}

			if (this.Description == null) this.Description = "";
		}
		//---------------------------------------------------------------------
		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{	// Sensor Nr = "15" State = "True"  Descr = "sensor on"
				writer.WriteStartElement("Sensor");
				writer.WriteAttributeString("Nr", this.cmdNr.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("State", (this.state).ToString());
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();
				return true;
			}
			catch 
			{
			}
			return false;
		}
		//--------------------------------------------------------
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		{
			// Writes the element and then the successor chain. It returns the count of elements
			// written, including this one.
			int size = 0;
			string text = "\t<Sensor Nr=\"" + this.cmdNr.ToString() +
					"\" State=\"" + state.ToString() +
					"\" Descr=\"" + EscapeXml(Description) +
					"\" />";
			sw.WriteLine(text);

			if (this.Successor > 0)
				size = cmdList[this.Successor].WriteXML(cmdList, sw);
			size++;
			return size;
		}
	}
}
