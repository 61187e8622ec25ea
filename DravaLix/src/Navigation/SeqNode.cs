using DravaLix;
using DataTypes;
using System;
using System.Globalization;
using System.Linq;

namespace Navigation
{
    /// <summary>
    /// sequencer node
    /// 
    /// </summary>
    public class SeqNode
    {
        const double rad2deg = 180/Math.PI;


		/// <summary>
		/// type of this command,
		/// </summary>
		public SeqType type;

        /// <summary>
        /// end position translation
        /// </summary>
        public Vector3 trans;
        /// <summary>
        /// end position rotation
        /// </summary>
        public float rot;

        /// <summary>
        /// speed in m/s to the waypoint
        /// </summary>
        public float speed;
        /// <summary>
        /// time to wait before jumpin to next node
        /// </summary>
        public float waitTime;

        /// <summary>
        /// Name of robot program 
        /// </summary>
        public string name;

        /// <summary>
        /// Short Version of file name without leading mission path
        /// </summary>
        public string FileNameShort
        {
            get
            {
                var fn = name;
                // Only a name under the data directory's Programs folder is shortened. A name
                // stored without that prefix is returned unchanged, and a null name throws here.
                var prfx = Blackboard.Instance.DataDirectory + @"\Programs\";
                if (fn.StartsWith(prfx))
                {
                    fn = fn.Substring(prfx.Length);
                }
                return fn;
            }
        }

		/// <summary>
		/// constructor without parmeters, initialize the members
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "<Ausstehend>")]
        public SeqNode()
        {
            type = SeqType.MovePos;
            trans = new Vector3(0, 0, 0);
            rot = 0;
            waitTime = 0;
            speed = 500;
        }
		/// <summary>
		/// constructor which initialize the node with the given parameters
		/// </summary>
		/// <param name="t">waypoint type</param>
		/// <param name="x">end position x in m</param>
		/// <param name="y">end position y in m</param>
		/// <param name="rotation">in radian .</param>
		/// <param name="speed">speed in m/s</param>
		/// <param name="wait">wait time in seconds</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "<Ausstehend>")]
        public SeqNode(SeqType t, float x, float y, float rotation, float speed, float wait)
        {
            type = t;
            trans = new Vector3(x, y, 0);
            rot = rotation;
            this.speed = speed;
            waitTime = wait;
        }

        /// <summary>
        /// set the waypoint translation and rotation with the given parameters
        /// </summary>
        /// <param name="position">the position</param>
        /// <param name="rotation">the rotation in radian</param>
        public void SetPosition(Vector3 position, float rotation)
        {
            trans = new Vector3(position);
            rot = rotation; // in radian
        }

        /// <summary>
        /// Updates startend in place with the pose reached after this command. Commands that are
        /// not handled leave it untouched, and startend is read as the start pose by Approach.
        /// </summary>
        public void GetEndPosition(ref Pose startend)
        {
            // A Wait does not move the platform, so the start pose is also the end pose.
            if (type == SeqType.Wait)
            {
                return;
            }
            else if (type == SeqType.MovePos)
            {
                // MovePos sets only the position. The heading carries over from the start pose.
                startend.x = trans.x;
                startend.y = trans.y;
                return;
            }
            else if (type == SeqType.MovePosOri)
            {
                startend.x = trans.x;
                startend.y = trans.y;
                startend.HeadingRad = rot;
                return;
            }
            else if (type == SeqType.Approach || type == SeqType.BackOut)
            {
                // Approach drives trans.x metres along the current heading. For example, with
                // heading pi/2 and trans.x 0.5, the unit x vector turns to (0,1), so y grows by
                // 0.5 and x stays the same.
                Vector3 v = new Vector3(1, 0, 0);
                v.RotateZRad(startend.HeadingRad);
                startend.x = startend.x + (v.x * trans.x);
                startend.y = startend.y + (v.y * trans.x);
                return;
            }
            else if (type == SeqType.TurnLeft || type == SeqType.TurnRight)
            {
                // rot is the signed change of heading in radian.
                startend.HeadingRad = startend.HeadingRad + rot;
                return;
            }

            // Precision and RobotArmCommand fall through here and do not change the pose.
            return;
        }

        /// <summary>
        /// fill the waypoint from the string
        /// </summary>
        /// <param name="parts">the string</param>
        /// <returns></returns>
        public bool FromCRIString(string[] parts)
        {
            if (parts.Length == 0)
            {
                return false;
            }

            // Numbers are parsed with the invariant culture, so a comma decimal separator fails to
            // parse rather than being read in the local format.
            NumberStyles nst = NumberStyles.Any;
            CultureInfo loc = CultureInfo.InvariantCulture;
            switch (parts[0])
            {
                // Movepos: x y speed
                case "MovePos":
                    if (parts.Length == 5)
                    {
                        type = SeqType.MovePos;
                        // A failed parse may already have overwritten earlier fields, because each
                        // TryParse writes straight into the member. The node is then partly
                        // changed.
                        if (!float.TryParse(parts[1], nst, loc, out trans.x))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[2], nst, loc, out trans.y))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[3], nst, loc, out speed))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;

                // MovePosOri: x y ori speed 
                case "MovePosOri":
                    if (parts.Length == 6)
                    {
                        type = SeqType.MovePosOri;
                        if (!float.TryParse(parts[1], nst, loc, out trans.x))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[2], nst, loc, out trans.y))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[3], nst, loc, out rot))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[4], nst, loc, out speed))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // Wait: waittime 
                case "Wait":
                    // Wait expects three tokens but reads only parts[1]. parts[2] is ignored.
                    if (parts.Length == 3)
                    {
                        type = SeqType.Wait;
                        if (!float.TryParse(parts[1], nst, loc, out waitTime))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // Approach: dx vel
                // BackOut: -dx vel
                case "Approach":
                    // Approach reads parts[1] and parts[2] from four tokens. The sign of the
                    // distance picks the type: zero and positive give Approach, negative gives
                    // BackOut.
                    if (parts.Length == 4)
                    {
                        if (!float.TryParse(parts[1], nst, loc, out trans.x))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[2], nst, loc, out speed))
                        {
                            return false;
                        }

                        if (trans.x >= 0)
                        {
                            type = SeqType.Approach;
                        }
                        else
                        {
                            type = SeqType.BackOut;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // Precision: dx dy rdot speed
                case "Precision":
                    if (parts.Length == 6)
                    {
                        type = SeqType.Precision;
                        if (!float.TryParse(parts[1], nst, loc, out trans.x))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[2], nst, loc, out trans.y))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[3], nst, loc, out rot))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[4], nst, loc, out speed))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // RobotArmCommand: Name
                case "RobotArmCommand":
                    // Only the name is taken. The second value token is not read, and speed keeps
                    // its previous value.
                    if (parts.Length == 3)
                    {
                        type = SeqType.RobotArmCommand;
                        name = parts[1];
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // TurnLeft/Right: omega speed
                case "Turn":
                    // The sign of rot picks the direction: zero and positive give TurnLeft,
                    // negative gives TurnRight. rot keeps its sign, so a TurnRight stores a
                    // negative angle.
                    if (parts.Length == 4)
                    {
                        if (!float.TryParse(parts[1], nst, loc, out rot))
                        {
                            return false;
                        }

                        if (!float.TryParse(parts[2], nst, loc, out speed))
                        {
                            return false;
                        }

                        if (rot >= 0)
                        {
                            type = SeqType.TurnLeft;
                        }
                        else
                        {
                            type = SeqType.TurnRight;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                default:
                    // An unknown keyword leaves the node unchanged.
                    return false;
            }
            return true;
        }

        /// <summary>
        /// translate the waypoint to the string with the CRI format
        /// </summary>
        /// <returns>  the waypoint as string with the CRI format
        /// "MovePos x y speed"
        /// or
        /// "MovePosOri x y ori speed"
		/// or
		/// "Wait waitTime"
		/// or
		/// "Approach dx speed"
		/// or
		/// "Precision dx dy dOri speed"
		/// or
		/// "Turn dOri speed"
		/// or
		/// "RobotArmCommand name"
        /// </returns>
        public string ToCRIString()
        {
            // Numbers use "0.000" with the invariant culture, like ToString, so FromCRIString can
            // parse them back on every machine locale.
            var c = CultureInfo.InvariantCulture;
            string s = "unknown";
            switch (type)
            {
                case SeqType.MovePos:
                    // MovePos writes three values. FromCRIString expects five tokens for MovePos,
                    // so this output does not round-trip directly.
                    s = string.Format("MovePos {0} {1} {2}", trans.x.ToString("0.000", c), trans.y.ToString("0.000", c), speed.ToString("0.000", c));
                    break;
                case SeqType.MovePosOri:
                    s = string.Format("MovePosOri {0} {1} {2} {3}", trans.x.ToString("0.000", c), trans.y.ToString("0.000", c), rot.ToString("0.000", c), speed.ToString("0.000", c));
                    break;
                case SeqType.Wait:
                    // Wait writes a single value, while FromCRIString requires three tokens for
                    // Wait.
                    s = string.Format("Wait {0}", waitTime.ToString("0.000", c));
                    break;
                case SeqType.Approach:
                case SeqType.BackOut:
                    // BackOut is written as Approach with a negative dx. When parsed back, the
                    // sign sets the type to BackOut again.
                    s = string.Format("Approach {0} {1}", trans.x.ToString("0.000", c), speed.ToString("0.000", c));
                    break;
                case SeqType.Precision:
                    s = string.Format("Precision {0} {1} {2} {3}", trans.x.ToString("0.000", c), trans.y.ToString("0.000", c), rot.ToString("0.000", c), speed.ToString("0.000", c));
                    break;
                case SeqType.RobotArmCommand:
                    // The full stored name is written, which may include the Programs path prefix.
                    s = "RobotArmCommand " + name;
                    break;
                case SeqType.TurnLeft:
                case SeqType.TurnRight:
                    // The angle is written in radians, keeping its sign.
                    s = string.Format("Turn {0} {1}", rot.ToString("0.000", c), speed.ToString("0.000", c));
                    break;
            }

            // A type that is not handled yields "unknown".
            return s;
        }
        /// <summary>
        /// representation of the waypoint for ui
        /// </summary>
        /// <returns></returns>
        public string ToUIString()
        {
            string s;
            switch (type)
            {
                // Sequencer_TSUI_MovePos = MovePos: {0} {1}, Speed {2} m/s
                case SeqType.MovePos:
                    // Angles are shown in degrees, while rot is held in radians.
                    s = App.LoadString("Sequencer_TSUI_MovePos", trans.x.ToString("0.00"), trans.y.ToString("0.00"), speed.ToString("0.0"));
                    break;
                // Sequencer_TSUI_MovePosOri = MovePosOri: {0} {1} {2}°, Speed {3} m/s
                case SeqType.MovePosOri:
                    s = App.LoadString("Sequencer_TSUI_MovePosOri", trans.x.ToString("0.00"), trans.y.ToString("0.00"), (rot * rad2deg).ToString("0.00"), speed.ToString("0.0"));
                    break;
                // Sequencer_TSUI_Wait = Wait: {0} s
                case SeqType.Wait:
                    s = App.LoadString("Sequencer_TSUI_Wait", waitTime.ToString("0.0"));
                    break;
                // Sequencer_TSUI_Approach = Approach: {0} m, Speed {1} m/s
                case SeqType.Approach:
                    s = App.LoadString("Sequencer_TSUI_Approach", trans.x.ToString("0.00"), speed.ToString("0.0"));
                    break;
                // Sequencer_TSUI_BackOut = BackOut: {0} m, Speed {1} m/s
                case SeqType.BackOut:
                    // BackOut holds a negative trans.x. It is negated so the UI shows a positive
                    // distance. For example, trans.x -0.5 is shown as 0.50.
                    s = App.LoadString("Sequencer_TSUI_BackOut", (-trans.x).ToString("0.00"), speed.ToString("0.0"));
                    break;
                // Sequencer_TSUI_Precision = Precision: {0} {1} {2}°, Speed {3} m/s
                case SeqType.Precision:
                    s = App.LoadString("Sequencer_TSUI_Precision", trans.x.ToString("0.00"), trans.y.ToString("0.00"), (rot * rad2deg).ToString("0.00"), speed.ToString("0.0"));
                    break;
                // Sequencer_TSUI_RobotArm = RobotArm: {0}
                case SeqType.RobotArmCommand:
                    s = App.LoadString("Sequencer_TSUI_RobotArm", name);
                    break;
                // Sequencer_TSUI_TurnLeft = TurnLeft: {0}°, Speed {1} m/s
                case SeqType.TurnLeft:
                    s = App.LoadString("Sequencer_TSUI_TurnLeft", (rot * rad2deg).ToString("0.0"), speed.ToString("0.0"));
                    break;
                case SeqType.TurnRight:
                    // This uses the TurnLeft resource text with a negated angle. For example, rot
                    // -pi/2 is shown as 90.0.
                    s = App.LoadString("Sequencer_TSUI_TurnLeft", (-rot * rad2deg).ToString("0.0"), speed.ToString("0.0"));
                    break;
                // EditMissionCommTypeNotImpl=EditMission: command type not implemented! 
                default:
                    s = App.LoadString("EditMissionCommTypeNotImpl");
                    break;
            }
            return s;
        }

        /// <summary>
        /// string representation of the class SeqNode
        /// </summary>
        /// <returns> string with the command tye and the data as string e.g: "MovePos: 2.00 0.20, Speed 0.5 m/s" </returns>
        public override string ToString()
        {
            // The invariant culture keeps this text the same on every machine locale, for use in
            // logs.
            var c = CultureInfo.InvariantCulture;

            string s = "Not Implemented";
            switch (type)
            {
                case SeqType.MovePos:
                    s = "MovePos: " + trans.x.ToString("0.00", c) + " " + trans.y.ToString("0.00", c) + ", Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.MovePosOri:
                    s = "MovePosOri: " + trans.x.ToString("0.00", c) + " " + trans.y.ToString("0.00", c) + " " + (rot * rad2deg).ToString("0.00", c) + ", Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.Wait:
                    s = "Wait: " + waitTime.ToString("0.0", c) + " s";
                    break;
                case SeqType.Approach:
                    s = "Approach: " + trans.x.ToString("0.00", c) + " Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.BackOut:
                    // Negated for the same reason as in ToUIString: -0.5 is shown as 0.50.
                    s = "BackOut: " + (-trans.x).ToString("0.00", c) + ", Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.Precision:
                    s = "Precision: " + trans.x.ToString("0.00", c) + " " + trans.y.ToString("0.00", c) + " " + (rot * rad2deg).ToString("0.00", c) + ", Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.RobotArmCommand:
                    s = "RobotArm: " + name;
                    break;
                case SeqType.TurnLeft:
                    s = "TurnLeft: " + (rot * rad2deg).ToString("0.0", c) + "°, Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
                case SeqType.TurnRight:
                    // rot is negative for right turns, so negating it shows a positive angle in
                    // degrees.
                    s = "TurnRight: " + (-rot * rad2deg).ToString("0.0", c) + "°, Speed " + speed.ToString("0.0", c) + " m/s";
                    break;
            }
            return s;
        }
    }
}
