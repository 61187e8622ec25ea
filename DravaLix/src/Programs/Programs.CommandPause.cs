/*
 * Implements a program command that, in non-fast replay, pauses both interpolators of the active
 * robot and then continues with its successor. If the active robot number is not valid, it
 * continues without pausing anything. The command is read from and written to XML as a Pause
 * element carrying Nr and Descr, and a bad Nr aborts loading with an exception.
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
	/// Description of CommandPause.
	/// </summary>
	public class CommandPause : Command
	{
		public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary> Default constructor</summary>
		public CommandPause()
		{
			valid = true;
		}

		/// <summary> Constructor with xml input stream</summary>
		public CommandPause(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}
		
		
		/// <inheritdoc />
		public override void Init(ReplayMode mode) { }

		
		/// <inheritdoc />
		public override int Interpolate(System.TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
		{
			// Fast replay skips the pause entirely and moves on.
			if(mode == ReplayMode.Fast) //fast
				return Successor;
			
			// With no valid active robot nothing is paused, but execution still proceeds to the
			// successor.
			if(KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
			{
				RobotMaster active = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot);
				// Ipo and Ipo2 are both paused so neither interpolator keeps advancing.
				active.Ipo.PauseInterpolation();
				active.Ipo2.PauseInterpolation();
			}
			return Successor;
		}

		/// <inheritdoc />
		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			// Cleared first so a failed parse leaves the command marked invalid.
			valid = false;
			try
			{
				// The invariant culture makes the number parse the same regardless of the system
				// locale.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
				Description = reader.GetAttribute("Descr");
				valid = true;
			}
			catch {
				string msg = "Could not read Stop command correctly (line ";
				msg += (reader.LineNumber-4).ToString();
				msg += ")";
				log.ErrorFormat(msg);
				// Unlike the camera command, a parse failure is rethrown, so the caller's loading
				// stops here.
				throw new Exception(msg);
			}

			if (Description == null) {
				Description = "";
			}
		}

		/// <inheritdoc />
		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("Pause");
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
			// Returns the count of this command plus everything written along its successor chain,
			// for example 1 when Successor is 0.
			int nrWritten = 0;

			string line = "\t<Pause Nr=\"" + cmdNr.ToString() + "\"";
			line += " Descr=\"" + EscapeXml(Description) + "\"";
			if (flagDebugSuccessor)
				line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
			line += "/>";
			sw.WriteLine(line);
			if (Successor > 0)
				nrWritten = cmdList[Successor].WriteXML(cmdList, sw);
			nrWritten++;
			return nrWritten;
		}

		/// <summary> String representation</summary>
		public override string ToString()
		{
			// "##0" prints at least one digit, so a predecessor of 0 shows as "0" and -1 as "-1".
			return "--- " + cmdNr.ToString() + " Pause:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
