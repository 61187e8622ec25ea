/*
 * Defines a program step that moves the robot by a fixed offset from wherever it is when the step
 * starts. The offset can be per-joint angles, a translation in the base frame, or a translation
 * turned by the tool's current orientation. ReadXML fills the offset, speed and abort expression
 * from a "Relative" element. On each control tick the player calls Interpolate, which routes to
 * InterpolateJoint or InterpolateLinear. Both fix the absolute target on the first tick and move
 * cp a step closer each tick until they hand over to Successor. InterpolateLogic checks the abort
 * expression on its own, and WriteXML writes this step and then the rest of the chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using log4net;
using System.Xml;
using DataTypes;
using System.Reflection;
using BooleanLogicParser;

namespace Programs
{
	/// <summary>
	/// Stores the offset in deltaPos: axis[] is used for Joint mode and the translation column of
	/// mat for the Cartesian modes. The firstTime flag is shared by both interpolators and tells
	/// them to recompute targetPos from the pose they are handed.
	/// </summary>
	public class CommandRelative : Command
	{	/// <summary>
		/// Relative Movement command: move X mm in joint or cartesian space
		/// </summary>
		public enum RelMoType : int
		{
			/// <summary>
			/// Each axis gets the delta added to its current value, at velPercent of the per-axis
			/// limits.
			/// </summary>
			Joint,
			/// <summary>
			/// The x/y/z offset is added straight to the current position, so it is expressed in
			/// base coordinates.
			/// </summary>
			CartBase,
			/// <summary>
			/// The x/y/z offset is turned by the current orientation before being added, so it is
			/// expressed in tool coordinates.
			/// </summary>
			CartTool
		}
		/// <summary>
		/// Set when the first tick runs, as the start pose plus deltaPos, and kept fixed until the
		/// move ends.
		/// </summary>
		public RobotState deltaPos;	// the relative position (only X,Y,Z is used)
		public RobotState targetPos;	// the absolute target position
		public RelMoType moType = RelMoType.CartBase;

		/// <summary>
		/// True until the first tick of a run. The completion paths and Init set it again, so the
		/// next run recomputes the target from the pose at that time.
		/// </summary>
		private bool firstTime;			// first time cbe that this is called?
		/// <summary>
		/// The override value used when stepTrans was last computed. InterpolateLinear compares
		/// against it to detect an override change during the move.
		/// </summary>
		private double lastOvr;
		/// <summary>
		/// Distance per tick in the Cartesian modes: velMms times the tick length in seconds times
		/// the override.
		/// </summary>
		private double stepTrans;          // distance traveled in translation

		/// <summary>
		/// Only replaced by an AbortCondition attribute longer than two characters, so the default
		/// expression stays in force otherwise.
		/// </summary>
		public string abortCondition = "false";	// when can we abbort this motion command?
		/// <summary>
		/// Holds the parsed abortCondition, and InterpolateLogic evaluates it each tick.
		/// </summary>
		public BooleanLogicParserFrontend booleanParser;

		//log4net logger
		public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Assigns indices 0 to 8 of jointMaxVelocities, so NRAxis must be at least 9. Index 6 gets
        /// a much higher limit than the other axes.
        /// </summary>
        public CommandRelative()	// used by navigation command 
		{
			cmdType = CommandType.cmdTypeMotionCartesian;
			firstTime = true;
			deltaPos = new RobotState();
			jointMaxVelocities = new double[NRAxis];
			jointMaxVelocities[0] = 90.0;
			jointMaxVelocities[1] = 90.0;
			jointMaxVelocities[2] = 90.0;
			jointMaxVelocities[3] = 90.0;
			jointMaxVelocities[4] = 90.0;
			jointMaxVelocities[5] = 90.0;
			jointMaxVelocities[6] = 500.0;
			jointMaxVelocities[7] = 90.0;
			jointMaxVelocities[8] = 90.0;
			booleanParser = new BooleanLogicParserFrontend();
		}
        /// <summary>
        /// Copies dp, so later changes to the caller's state do not move the target. Always uses
        /// base-frame Cartesian mode with vel in velMms.
        /// </summary>
        public CommandRelative(RobotState dp,  double vel)	// used by navigation command 
		{	
			cmdType = CommandType.cmdTypeMotionCartesian;
			deltaPos = new RobotState(dp);
			velMms = vel;
			firstTime = true;
			moType = RelMoType.CartBase;
			jointMaxVelocities = new double[NRAxis];
			jointMaxVelocities[0] = 90.0;
			jointMaxVelocities[1] = 90.0;
			jointMaxVelocities[2] = 90.0;
			jointMaxVelocities[3] = 90.0;
			jointMaxVelocities[4] = 90.0;
			jointMaxVelocities[5] = 90.0;
			jointMaxVelocities[6] = 500.0;
			jointMaxVelocities[7] = 90.0;
			jointMaxVelocities[8] = 90.0;
            booleanParser = new BooleanLogicParserFrontend();
        }
        /// <summary>
        /// The parser is created before ReadXML because ReadXML calls SetExpression on it. ReadXML
        /// may throw, and then the joint limits below are never set.
        /// </summary>
        public CommandRelative(XmlTextReader reader, bool silent)	// read from XML
		{
			cmdType = CommandType.cmdTypeMotionCartesian;
			firstTime = true;
			deltaPos = new RobotState();
            booleanParser = new BooleanLogicParserFrontend();
            ReadXML(reader, silent);
			jointMaxVelocities = new double[NRAxis];
			jointMaxVelocities[0] = 90.0;
			jointMaxVelocities[1] = 90.0;
			jointMaxVelocities[2] = 90.0;
			jointMaxVelocities[3] = 90.0;
			jointMaxVelocities[4] = 90.0;
			jointMaxVelocities[5] = 90.0;
			jointMaxVelocities[6] = 500.0;
			jointMaxVelocities[7] = 90.0;
			jointMaxVelocities[8] = 90.0;
		}

		//---------------------------------------------------------------------
		public override void Init(ReplayMode mode)
		{
			// Forces the next Interpolate call to take the current pose as the start again instead
			// of reusing an old targetPos.
			firstTime = true;
			base.Init(mode);
		}
        //---------------------------------------------------------------------
        public override int InterpolateLogic(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
        {
            // Runs independently of the motion. It returns Successor as soon as the abort
            // expression evaluates true against memory, digital inputs, global signals and the
            // current pose, and returns -1 otherwise.
            booleanParser.Memory = Memory;
            //check end conditions
            bool exit = booleanParser.GetCurrentResult(Memory, cp.digitalIn, GlobalSignalsSingleton.Instance.GetSignals(), cp);
            if (exit)
                return Successor;
            return -1;
        }
        //---------------------------------------------------------------------
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
		{
			// Any mode other than Joint, both CartBase and CartTool, goes through the linear
			// interpolator.
			if (moType == RelMoType.Joint)
				return InterpolateJoint(dt, ovr, ref cp, mode);
			else
				return InterpolateLinear(dt, ovr, ref cp, mode);
		}
		//---------------------------------------------------------------------
		private int InterpolateJoint(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
		{	double[] jointSequence = new double[NRAxis];
			// Starts below zero so the first axis always sets the maximum, even when its remaining
			// distance is 0.
			double maxTotalJointPath = -1.0;
			// Each tick advances by a fraction of the joint speed limit: velPercent 50, a 10 ms dt
			// and ovr 1 give 0.5 × 10 × 1 / 1000 = 0.005.
			double stepJ = (this.velPercent / 100.0) * dt.Milliseconds * ovr / 1000.0;

			if(firstTime)
			{
				firstTime = false;
				// The target is the pose at the first tick plus the delta, so the motion is
				// relative to where the previous command ended.
				targetPos = new RobotState(cp);
				for (int i = 0; i < NRAxis; i++)
					targetPos.axis[i] += deltaPos.axis[i];
			}

			//generate joint sequence
			for (int i = 0; i < NRAxis; i++)
			{
				// The remaining distance is divided by that axis's speed limit, giving how long
				// the axis needs at full speed. The largest value belongs to the axis that limits
				// the move.
				jointSequence[i] = (targetPos.axis[i] - cp.axis[i]) / jointMaxVelocities[i];
				if (Math.Abs(jointSequence[i]) > maxTotalJointPath)
				{
					maxTotalJointPath = Math.Abs(jointSequence[i]);
				}
			}
			//Check if target ist reached
			if (maxTotalJointPath < stepJ)
			{
				// The slowest axis would overshoot within one step, so every axis snaps exactly to
				// the target and the step finishes. If all axes are already there, the maximum is
				// 0 and the step ends on the first tick.
				for (int i = 0; i < NRAxis; i++)
					cp.axis[i] = targetPos.axis[i];
				firstTime = true;
				// Copies cp's Cartesian pose into targetPos so that the stored target matches the
				// pose at completion.
				targetPos.mat = new Matrix44(cp.mat);
				targetPos.A = cp.A;
				targetPos.B = cp.B;
				targetPos.C = cp.C;

                return Successor;
			}

			// calculate the new target value for each axis
			for (int i = 0; i < NRAxis; i++)
			{	jointSequence[i] /= maxTotalJointPath;
				jointSequence[i] *= stepJ;
				jointSequence[i] *= jointMaxVelocities[i];
				cp.axis[i] += jointSequence[i];
			}
			return -1;
		}
		//---------------------------------------------------------------------
		private int InterpolateLinear(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
		{		
			// The target is built only on the first tick. Later ticks compare against the same
			// targetPos, so moving cp does not shift the goal.
			if (firstTime)
			{
				if (moType == RelMoType.CartBase)
				{
					// Column 3 of the matrix is the translation. Only the translation changes, and
					// the orientation is carried over from cp.
					Vector3 start = cp.mat.GetColumnVector(3) + deltaPos.mat.GetColumnVector(3);
					targetPos = new RobotState(cp);
					targetPos.mat.SetColumnVector(3, start);
				}
				else if (moType == RelMoType.CartTool)
				{
					targetPos = new RobotState(cp);
					Vector3 start = cp.mat.GetColumnVector(3);
					// The translation is zeroed before the multiply and the current position is
					// added afterwards, so only the current orientation turns the offset into base
					// coordinates.
					targetPos.mat.SetColumnVector(3, new Vector3(0, 0, 0));
					start += targetPos.mat*deltaPos.mat.GetColumnVector(3);
					targetPos.mat.SetColumnVector(3, start);
				}
			}

			// this is our current position (only x,y,z)
			Vector3 pos1 = new Vector3(cp.mat[0, 3], cp.mat[1, 3], cp.mat[2, 3]);
			Vector3 pos2 = new Vector3(targetPos.mat[0, 3], targetPos.mat[1, 3], targetPos.mat[2, 3]);

			// stepTrans is recomputed only on the first tick or when the override changes. After
			// that, a change in dt alone leaves the step length as it was.
			if (firstTime || ovr != lastOvr)
			{
				// For example, vel 100, dt 10 ms and ovr 0.5 give 100 × 10 / 1000 × 0.5 = 0.5 per
				// tick.
				stepTrans = (velMms * dt.TotalMilliseconds / 1000.0);
				stepTrans *= ovr;
				firstTime = false;
                lastOvr = ovr;
            }

			// calculate the new target position in translation
			Vector3 diff = new Vector3(pos2 - pos1);
			// The length is taken before normalizing, because diff becomes a unit direction that
			// the step length scales.
			double mag = Vector3.Magnitude(diff);
			Vector3.Normalize(ref diff);
			// Once the remaining distance is 0.1 or less, the move is treated as arrived and snaps
			// to the target.
			double movPeak = 0.1;
			if (mag > movPeak)
			{
				// Clamping to the remaining distance keeps a long step from passing the target.
				double controlPeak = Math.Min(stepTrans, mag);
				pos1 += controlPeak * diff;
				cp.mat.SetColumnVector(3, pos1);
				return -1;
			}

			// Takes the full target pose, which in the Cartesian modes has cp's orientation from
			// the first tick, and resets firstTime for the next run.
			cp.mat = targetPos.mat;
			firstTime = true;
			return Successor;
		}
		//---------------------------------------------------------------------
		public override void ReadXML(XmlTextReader reader, bool silent)
		{
		// The method has three stages. Missing Nr or MoType, or missing acc, smooth or
		// AbortCondition, are tolerated and leave earlier values. A missing or bad offset or speed
		// attribute in the last stage logs and throws.
		valid = false;
		try
		{	this.cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);	//need to try get, if not existing ignore

			// A missing Nr makes int.Parse throw before this line, so MoType is not read either.
			// An unknown MoType keeps the current mode.
			string moType = (reader.GetAttribute("MoType")).ToLower();
			if (moType == "cartbase")
				this.moType = RelMoType.CartBase;
			else if (moType == "carttool")
				this.moType = RelMoType.CartTool;
			else if (moType == "joint")
				this.moType = RelMoType.Joint;
		}
		catch (Exception)
		{
		}
		try
		{	this.accelerationPercent = float.Parse((reader.GetAttribute("acc")), CultureInfo.InvariantCulture);	//need to try get, if not existing ignore
			this.smoothness = float.Parse((reader.GetAttribute("smooth")), CultureInfo.InvariantCulture);	//need to try get, if not existing ignore
			string cond = reader.GetAttribute("AbortCondition");
			// A missing acc or smooth skips the rest of this block, and the abort condition then
			// stays at its previous value.
			if (cond.Length > 2)
				this.abortCondition = cond;
		}
		catch (Exception)
		{
		}
			// This runs even when the attributes were absent, so the parser always holds some
			// expression.
			booleanParser.SetExpression(this.abortCondition);

			try
		{
			// The local moType string exists only inside the first try block, so this compares the
			// field.
			if (moType == RelMoType.Joint)
			{	this.cmdType = CommandType.cmdTypeMotionJoint;

				double a1 = double.Parse(reader.GetAttribute("a1"), CultureInfo.InvariantCulture);
				double a2 = double.Parse(reader.GetAttribute("a2"), CultureInfo.InvariantCulture);
				double a3 = double.Parse(reader.GetAttribute("a3"), CultureInfo.InvariantCulture);
				double a4 = double.Parse(reader.GetAttribute("a4"), CultureInfo.InvariantCulture);
				double a5 = double.Parse(reader.GetAttribute("a5"), CultureInfo.InvariantCulture);
				double a6 = double.Parse(reader.GetAttribute("a6"), CultureInfo.InvariantCulture);
				double e1=0, e2=0, e3=0;
				// e1 to e3 are optional as a group: if any is missing or malformed, all three
				// become 0.
				try
				{
				e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
				e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
				e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
				}
				catch
				{
					e1=e2=e3=0;
				}
				double vel = double.Parse(reader.GetAttribute("velPercent"), CultureInfo.InvariantCulture);
				this.Description = reader.GetAttribute("Descr");

				this.deltaPos = new RobotState();
				this.deltaPos.axis[0] = a1;
				this.deltaPos.axis[1] = a2;
				this.deltaPos.axis[2] = a3;
				this.deltaPos.axis[3] = a4;
				this.deltaPos.axis[4] = a5;
				this.deltaPos.axis[5] = a6;
				this.deltaPos.axis[6] = e1;
				this.deltaPos.axis[7] = e2;
				this.deltaPos.axis[8] = e3;
				this.velPercent = vel;

				if (!silent) log.InfoFormat("line {0} - Rel Joint {1} {2} {3} {4} {5} {6} ExtJoints {7} {8} {9} velPer {10}", reader.LineNumber,
					a1, a2, a3, a4, a5, a6, e1, e2, e3, vel);
				valid = true;
			}
			else
			{	this.cmdType = CommandType.cmdTypeMotionCartesian;

				double x = double.Parse(reader.GetAttribute("x"), CultureInfo.InvariantCulture);
				double y = double.Parse(reader.GetAttribute("y"), CultureInfo.InvariantCulture);
				double z = double.Parse(reader.GetAttribute("z"), CultureInfo.InvariantCulture);
				double vel = double.Parse(reader.GetAttribute("vel"), CultureInfo.InvariantCulture);
				this.Description = reader.GetAttribute("Descr");

				// Only x, y and z are given; the three angles are 0.
				this.deltaPos = new RobotState(x, y, z, 0, 0, 0);
				this.velMms = vel;

				if (!silent && moType == RelMoType.CartBase) log.InfoFormat("line {0} - Rel CartBase {1} {2} {3}  vel {4}", 
					reader.LineNumber, x, y, z, vel);
				if (!silent && moType == RelMoType.CartTool) log.InfoFormat("line {0} - Rel CartTool {1} {2} {3}  vel {4}",
					reader.LineNumber, x, y, z, vel);

				valid = true;
			}
		}
		catch
		{	
			string err = "Could not read Relative command correctly (line ";
			err += (reader.LineNumber-4).ToString();
			err += ")";
			log.ErrorFormat(err);
			throw new System.Exception(err);
    		}

			// Keeps Description non-null for the writers, which put it into attributes.
			if (this.Description == null) this.Description = "";
		}
		//---------------------------------------------------------------------
		public override bool WriteToXml(XmlTextWriter writer)
		{
			// Writes a single element for this command only and does not follow the successor
			// chain. Any writer exception is swallowed and reported as false.
			try
			{
				writer.WriteStartElement("Relative");
				writer.WriteAttributeString("AbortCondition", this.abortCondition);
				writer.WriteAttributeString("Nr", this.cmdNr.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("acc", this.accelerationPercent.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("smooth", this.smoothness.ToString(CultureInfo.InvariantCulture));
				switch (this.moType)
				{
					case RelMoType.CartBase:
						writer.WriteAttributeString("MoType", "cartbase");
						writer.WriteAttributeString("vel", this.velMms.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("x", this.deltaPos.mat[0, 3].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("y", this.deltaPos.mat[1, 3].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("z", this.deltaPos.mat[2, 3].ToString(CultureInfo.InvariantCulture));
						break;

						case RelMoType.CartTool:
						writer.WriteAttributeString("MoType", "carttool");
						writer.WriteAttributeString("vel", this.velMms.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("x", this.deltaPos.mat[0, 3].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("y", this.deltaPos.mat[1, 3].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("z", this.deltaPos.mat[2, 3].ToString(CultureInfo.InvariantCulture));
						break;
					
						case RelMoType.Joint:
						writer.WriteAttributeString("MoType", "joint");
						writer.WriteAttributeString("velPercent", this.velPercent.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a1", this.deltaPos.axis[0].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a2", this.deltaPos.axis[1].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a3", this.deltaPos.axis[2].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a4", this.deltaPos.axis[3].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a5", this.deltaPos.axis[4].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("a6", this.deltaPos.axis[5].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("e1", this.deltaPos.axis[6].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("e2", this.deltaPos.axis[7].ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("e3", this.deltaPos.axis[8].ToString(CultureInfo.InvariantCulture));
						break;
				}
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
			// Writes this command's element, then recurses into the successor. It returns the
			// number of elements written from here to the end of the chain, where a Successor of 0
			// or less stops.
			int size = 0;
			string text = "";

			switch (this.moType)
			{
				case RelMoType.CartBase:
					// Cartesian offsets are rounded to two decimals and speed to one by the "0.##"
					// and "0.#" formats, so a value like 12.345 is written as 12.35.
					text = "\t<Relative Nr=\"" + this.cmdNr.ToString() +
							"\" MoType=\"CartBase\" x=\"" + this.deltaPos.mat[0, 3].ToString("0.##") +
							"\" y=\"" + this.deltaPos.mat[1, 3].ToString("0.##") +
							"\" z=\"" + this.deltaPos.mat[2, 3].ToString("0.##") +
							"\" vel=\"" + this.velMms.ToString("0.#") +
							"\" acc=\"" + this.accelerationPercent.ToString("0.#") + "\" smooth=\"" + this.smoothness.ToString("0.#") +
							"\" AbortCondition=\"" + EscapeXml(this.abortCondition) +
							"\" Descr=\"" + EscapeXml(Description) + "\"";
					// Successor indices are written only as debug output. ReadXML does not read
					// them.
					if (flagDebugSuccessor)
						text = text + " Successor=\"" + this.Successor.ToString() + " " + this.Successor2.ToString() + " " + this.Successor3.ToString() + "\"";
					text = text + "/>";
					break;

				case RelMoType.CartTool:
					text = "\t<Relative Nr=\"" + this.cmdNr.ToString() +
							"\" MoType=\"CartTool\" x=\"" + this.deltaPos.mat[0, 3].ToString("0.##") +
							"\" y=\"" + this.deltaPos.mat[1, 3].ToString("0.##") +
							"\" z=\"" + this.deltaPos.mat[2, 3].ToString("0.##") +
							"\" vel=\"" + this.velMms.ToString("0.#") +
							"\" acc=\"" + this.accelerationPercent.ToString("0.#") + "\" smooth=\"" + this.smoothness.ToString("0.#") +
							"\" AbortCondition=\"" + EscapeXml(this.abortCondition) +
							"\" Descr=\"" + EscapeXml(Description) + "\"";
					if (flagDebugSuccessor)
						text = text + " Successor=\"" + this.Successor.ToString() + " " + this.Successor2.ToString() + " " + this.Successor3.ToString() + "\"";
					text = text + "/>";
					break;

				 case RelMoType.Joint:
					text = "\t<Relative Nr=\"" + this.cmdNr.ToString() +
							"\" MoType=\"Joint\" a1=\"" + this.deltaPos.axis[0].ToString("0.##") +
							"\" a2=\"" + this.deltaPos.axis[1].ToString("0.##") +
							"\" a3=\"" + this.deltaPos.axis[2].ToString("0.##") +
							"\" a4=\"" + this.deltaPos.axis[3].ToString("0.##") +
							"\" a5=\"" + this.deltaPos.axis[4].ToString("0.##") +
							"\" a6=\"" + this.deltaPos.axis[5].ToString("0.##");

					// External axes are written only for robots that have them, all three
					// together, as ReadXML reads them only as a set.
					if (this.nrOfJoints >= 7)
						text = text + "\" e1=\"" + this.deltaPos.axis[6].ToString("0.##") +
							"\" e2=\"" + this.deltaPos.axis[7].ToString("0.##") +
							"\" e3=\"" + this.deltaPos.axis[8].ToString("0.##");

					// Joint mode writes the joint speed as velPercent, which ReadXML reads for it.
					text = text + "\" velPercent=\"" + this.velPercent.ToString("0.#", CultureInfo.InvariantCulture) +
							"\" acc=\"" + this.accelerationPercent.ToString("0.#") + "\" smooth=\"" + this.smoothness.ToString("0.#") +
							"\" AbortCondition=\"" + EscapeXml(this.abortCondition) +
							"\" Descr=\"" + EscapeXml(Description) + "\"";

					if (flagDebugSuccessor)
						text = text + " Successor=\"" + this.Successor.ToString() + " " + this.Successor2.ToString() + " " + this.Successor3.ToString() + "\"";
					text = text + "/>";
					break;
			}
			sw.WriteLine(text);

			if (this.Successor > 0)
				size = cmdList[this.Successor].WriteXML(cmdList, sw);
			// Adds one for this element to the count returned by the rest of the chain.
			size++;
			return size;
		}
		//--------------------------------------------------------
		public override string ToString()
		{	return "--- " + this.cmdNr.ToString() + " Rela:  " + this.Predecessor.ToString("##0") + "  " + this.Successor.ToString("##0");
		}
	}
}
