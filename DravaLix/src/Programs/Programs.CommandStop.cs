/*
 * Implements a program command that, in non-fast replay, stops both interpolators of the active
 * robot and returns -2 instead of a successor index. In fast replay it returns Successor, so
 * execution carries on past it. The command is read from and written to XML as a Stop element with
 * Nr and Descr, and an unparsable Nr throws after logging.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using DataTypes;
using Kinematic;

namespace Programs
{
	/// <summary>
	/// Description of CommandStop.
	/// </summary>
	public class CommandStop : Command
	{
		public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary> Default constructor</summary>
		public CommandStop()
		{
			valid = true;
		}

		/// <summary> Constructor with xml input stream</summary>
		public CommandStop(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}

		/// <inheritdoc />
		public override void Init(ReplayMode mode) { }

		/// <inheritdoc />
		public override int Interpolate(System.TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
		{
			// Only fast replay passes through this command to the successor.
			if(mode == ReplayMode.Fast) //fast
				return Successor;
			
			// If the active robot number is invalid, nothing is stopped, yet -2 is still returned.
			if(KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
			{
				RobotMaster active = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
				active.Ipo.StopInterpolation();
				active.Ipo2.StopInterpolation();
			}
			// This is -2 rather than Successor, the same value the camera command returns on
			// error.
			return -2;
		}

		/// <inheritdoc />
		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			// Reset before parsing so the command stays invalid if an exception occurs.
			valid = false;
			try
			{
				// A missing Nr gives null, which int.Parse rejects, so control goes to the catch
				// block.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
				Description = reader.GetAttribute("Descr");
				valid = true;
			}
			catch
			{
				string msg = "Could not read Stop command correctly (line ";
				msg += (reader.LineNumber - 4).ToString();
				msg += ")";
				log.ErrorFormat(msg);
				// The exception propagates to whoever is loading the program.
				throw new Exception(msg);
			}

			if (Description == null)
			{
				Description = "";
			}
		}

		/// <inheritdoc />
		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				// Any exception while writing is turned into a false return instead of
				// propagating.
				writer.WriteStartElement("Stop");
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
		
		/// <inheritdoc />
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		{
			// The count starts at zero and is raised by the recursive write of the successor chain
			// plus one for this command.
			int nrWritten = 0;
			string line = "\t<Stop Nr=\"" + cmdNr.ToString() + "\"";
			// Description is escaped so quotes or angle brackets in it keep the XML valid.
			line += " Descr=\"" + EscapeXml(Description) + "\"";
			if (flagDebugSuccessor)
				line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
			line += "/>";
			sw.WriteLine(line);
			// A Successor of 0 or less ends the chain here.
			if (Successor > 0)
				nrWritten = cmdList[Successor].WriteXML(cmdList, sw);
			nrWritten++;
			return nrWritten;
		}

		/// <summary> String representation</summary>
		public override string ToString()
		{
			// For example, command 7 with predecessor 6 and successor 8 gives "--- 7 Stop:  6  8".
			return "--- " + cmdNr.ToString() + " Stop:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
