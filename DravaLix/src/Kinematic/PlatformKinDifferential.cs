/*
 * Reads a differential drive's geometry, CAN ids, speed limits, PID gains and collision rectangle
 * from an XML file in Init, then builds an inner contour and an outer slow-down rectangle from the
 * collision distances. MovePlatform turns forward and rotation velocity commands into two opposed
 * wheel commands, either as velocities or as accumulated position targets in lastJoints. It also
 * dead-reckons m_LastPose and m_LastPoseOdo from the same commands. ReconstructMotionFromTics
 * instead integrates encoder readings into m_LastPoseReconstructed and copies that over
 * m_LastPose. ReplaySequence is called once per cycle to run one sequenced motion by writing
 * seqVelocities, and it does nothing until ResetReplay has set flagDriveNow; it clears that flag
 * when the motion ends.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;
using log4net;
using DataTypes;
using CollisionDetection;
using System.Globalization;
using System.Reflection;

namespace Kinematic
{
    /// <summary>
    /// PlatformDifferential implements differentially driven platforms, with maximum 2 servo drives and two additional switches.
    /// </summary>
    public class PlatformKinDifferential : PlatformKinematic
    {
        #region PrivateData
        // log4net object for logging
        private static readonly ILog log =
           LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // pos filter history lenght:
        private static readonly int FilterLength = 20;       // was 10, was 3, error was small -> smallest valuesget used for filtering
        /// <summary>
        /// Length of each filterTargetPose filter; the constructor creates all three with it.
        /// </summary>
        private static readonly int FilterTargetLength = 3;  // was 10, now smaller for better tracking
        /// <summary>
        /// Length of each filterVelocities filter that the constructor creates.
        /// </summary>
        private static readonly int FilterVelocitiesLength = 10;

        /// <summary>
        /// The constructor fills all four slots with FilterLength filters, and Init later replaces
        /// slots 0 and 1 with length-10 filters.
        /// </summary>
        private readonly FilterAverage[] posFilter = new FilterAverage[4];

        // filter for canpos
        private readonly FilterAverage[] filter = {
            new FilterAverage(FilterLength),
            new FilterAverage(FilterLength),
            new FilterAverage(FilterLength)
        };

        /// <summary>
        /// Three filters of length FilterTargetLength, created in the constructor.
        /// </summary>
        private readonly FilterAverage[] filterTargetPose = new FilterAverage[3];

        /// <summary>
        /// The array has ten slots, but the constructor only fills indices 0 to 2, so any other
        /// index holds null; MovePlatform reads indices 0 and 2.
        /// </summary>
        private readonly FilterAverage[] filterVelocities = new FilterAverage[10];
        #endregion

        #region PublicOperations
        /// <summary>
        /// Builds every filter before Init runs, so Init can replace posFilter slots and
        /// MovePlatform can read filterVelocities without null checks on 0 and 2.
        /// </summary>
        public PlatformKinDifferential()
        {
            // init filter
           
            for (int i=0; i<4; i++)
                posFilter[i] = new FilterAverage(FilterLength);

            // One pass fills matching indices of filterTargetPose and filterVelocities, so both
            // arrays end up with exactly indices 0, 1 and 2 set.
            for (int i=0; i<3; i++)
            {
                filterTargetPose[i] = new FilterAverage(FilterTargetLength);
                filterVelocities[i] = new FilterAverage(FilterVelocitiesLength);
            }

            // Starts the encoder-integrated pose at the default Pose; ReconstructMotionFromTics
            // adds each accepted step to it.
            m_LastPoseReconstructed = new Pose();
            

        }

        ~PlatformKinDifferential() 
        {
        }

        // ----------------------------------------------------------------------

        /// <summary>
        /// Initializes object.
        /// </summary>
        public override void Init(
            string name, string type, string path, out int cnt, out int[] canids, 
            out double[] gearScales, out double tempScale, out double tempZero)
        {
            // These defaults stay in force unless a CANids element overrides ID1 or ID2.
            cnt = 2;
            canids = new int[2];
            canids[0] = 16;    // first axis
            canids[1] = 32;    // second axis

            // Default temperature conversion, also restored by the CANids catch when TempScale or
            // TempZero cannot be parsed.
            tempScale = 0.3125;
            tempZero = -25.6;

            // store file path for stop command -> just copy over from active settings file
            iniFile = path;

            // Builds DataDirectory/MobilePlatforms/<path>/<path without extension>.xml; for path
            // "Diff1" this gives .../MobilePlatforms/Diff1/Diff1.xml.
            string filePath = Blackboard.Instance.DataDirectory;
            filePath = Path.Combine(filePath, "MobilePlatforms");
            filePath = Path.Combine(filePath, path);
            filePath = Path.ChangeExtension(Path.Combine(filePath, Path.GetFileNameWithoutExtension(path)), ".xml");

            // read settings from XML document
            log.InfoFormat("Initing PlatformKinDifferential: {0} from {1}", type, path);
            // Opening the reader lies outside the per-element try, so a missing or unreadable file
            // throws out of Init before SignalInitialized.
            using (XmlTextReader reader = new XmlTextReader(filePath))
            {
                // Moves to the root element; the first Read in the loop already advances past it,
                // so attributes on the root itself are never examined.
                reader.MoveToContent();

                // Every node is visited, and elements may come in any order; a repeated element
                // overwrites values set by an earlier one.
                while (reader.Read())
                {
                    // A parse failure here is logged with the element name. Attributes parsed
                    // earlier in the same element stay assigned, the rest of that element is
                    // skipped, and reading goes on with the next node.
                    try
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Each Drive attribute is optional; a missing attribute keeps the
                            // value already held.
                            if (reader.Name == "Drive")
                            {
                                // Differential parameters
                                string str = reader.GetAttribute("WheelRadius");
                                string strWidth = reader.GetAttribute("PlatformWidth");
                                string strLength = reader.GetAttribute("PlatformLength");
                                string gear = reader.GetAttribute("GearScale");
                                string commandType = reader.GetAttribute("CommandType");
                                string velocityScale = reader.GetAttribute("VelocityScale");
                                // Parsing uses the invariant culture, so "0.5" works, while "0,5"
                                // throws and drops every later Drive attribute, including the mode
                                // and the log line.
                                if (str != null)
                                {
                                    wheelRadius = float.Parse(str, CultureInfo.InvariantCulture);
                                }
                                if (strWidth != null)
                                {
                                    platformWidth = float.Parse(strWidth, CultureInfo.InvariantCulture);
                                }
                                if (strLength != null)
                                {
                                    platformLength = float.Parse(strLength, CultureInfo.InvariantCulture);
                                }
                                // A single GearScale value is applied to both wheels.
                                if (gear != null)
                                {
                                    double g = Double.Parse(gear, CultureInfo.InvariantCulture);
                                    SetGearScale(0, g);
                                    SetGearScale(1, g);
                                }
                                // Only the exact, case-sensitive strings "Position" and "Velocity"
                                // change the mode; any other value leaves flagMoveInVelMode
                                // unchanged.
                                if (commandType != null)
                                {
                                    if (commandType.Equals("Position"))
                                        flagMoveInVelMode = false;
                                    else if (commandType.Equals("Velocity"))
                                        flagMoveInVelMode = true;
                                }
                                // m_VelocityScale multiplies the wheel velocities written in
                                // MovePlatformVelocityMode.
                                if (velocityScale != null)
                                    m_VelocityScale = Double.Parse(velocityScale, CultureInfo.InvariantCulture);

                                // The format arguments are not in index order: GearScale is {3},
                                // VelocityScale {4} and the mode string {5}.
                                string strMode = flagMoveInVelMode == true ? "Velocity" : "Position";
                                log.Info(string.Format( "Differential Drive: GearScale={3:F3} WheelRadius={0:F1} PlatformWidth={1:F1} PlatformLength={2:F3} CommandType={5} VelocityScale={4:F3}",
                                    wheelRadius, platformWidth, platformLength, this.GearScale(0), m_VelocityScale, strMode));
                            }
                            else if (reader.Name == "CANids")
                            {
                                // ID1 and ID2 override the default CAN ids 16 and 32 one by one.
                                string str = reader.GetAttribute("ID1");
                                string str2 = reader.GetAttribute("ID2");
                                if (str != null)
                                {
                                    canids[0] = int.Parse(str, CultureInfo.InvariantCulture);
                                }
                                if (str2 != null)
                                {
                                    canids[1] = int.Parse(str2, CultureInfo.InvariantCulture);
                                }

                                // GetAttribute returns null for a missing attribute and
                                // Double.Parse(null) throws, so if either value is absent or bad,
                                // both are reset to the defaults, even one that had parsed.
                                try
                                {
                                    tempScale = Double.Parse(reader.GetAttribute("TempScale"), CultureInfo.InvariantCulture);
                                    tempZero = Double.Parse(reader.GetAttribute("TempZero"), CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                    // defaults
                                    tempScale = 0.3125;
                                    tempZero = -25.6;
                                }

                            }
                            else if (reader.Name == "Velocities")
                            {
                                // Differential parameters
                                string str = reader.GetAttribute("MaxForward");
                                // The rotation limit is the one used for turns in ReplaySequence
                                // and MovePlatform. MovePlatform compares mm/s commands against
                                // 1000 * velMaxForward.
                                string strLat = reader.GetAttribute("MaxLateral");
                                string strRot = reader.GetAttribute("MaxRotation");
                                string wheelSpeed = reader.GetAttribute("MaxWheelRotation");
                                if (str != null)
                                {
                                    // mm/s
                                    velMaxForward = float.Parse(str, CultureInfo.InvariantCulture);
                                }
                                if (strLat != null)
                                {
                                    // mm/s
                                    velMaxLateral = float.Parse(strLat, CultureInfo.InvariantCulture);
                                }
                                if (strRot != null)
                                {
                                    // deg/s
                                    velMaxRot = float.Parse(strRot, CultureInfo.InvariantCulture);
                                }
                                // 300 is used as the wheel limit when MaxWheelRotation is absent.
                                double wheelRot = 300;
                                if (wheelSpeed != null)
                                {
                                    wheelRot = float.Parse(wheelSpeed, CultureInfo.InvariantCulture);
                                }
                                log.Info( string.Format("Differential Velocities: MaxForward={0:F1} MaxLateral={1:F1} MaxRotation={2:F1} WheelRotation={3:F1}",
                                    velMaxForward, velMaxLateral, velMaxRot, wheelRot));

                                // Both wheels get the same limit, which the clamping loops in both
                                // move modes divide by.
                                SetSpeedLimit(0, wheelRot);
                                SetSpeedLimit(1, wheelRot);
                            }

                            // These name checks are separate ifs, not an else chain, but each name
                            // differs, so at most one matches per element. All five attributes are
                            // required; any missing or bad value is swallowed silently and the
                            // previous controller is kept, with no log line.
                            if (reader.Name == "MotionReplayPIDx")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidX = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for X motion replay: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Same scheme as the X controller, filling pidY.
                            if (reader.Name == "MotionReplayPIDy")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidY = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for Y motion replay: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Same scheme, filling the rotation controller pidR.
                            if (reader.Name == "MotionReplayPIDr")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidR = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for R motion replay: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception)
                                {
                                }

                            }
                            // Precision-align gains follow the same all-or-nothing parse as the
                            // replay gains and fill pidXPrecision.
                            if (reader.Name == "MotionPrecisionPIDx")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidXPrecision = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for X precision align: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception) { }
                            }
                            // Same scheme for pidYPrecision.
                            if (reader.Name == "MotionPrecisionPIDy")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidYPrecision = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for Y precision align: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception) { }
                            }
                            // Same scheme for pidRPrecision.
                            if (reader.Name == "MotionPrecisionPIDr")
                            {
                                try
                                {
                                    double kp = Double.Parse(reader.GetAttribute("P"), CultureInfo.InvariantCulture);
                                    double ki = Double.Parse(reader.GetAttribute("I"), CultureInfo.InvariantCulture);
                                    double kd = Double.Parse(reader.GetAttribute("D"), CultureInfo.InvariantCulture);
                                    double antiwindup = Double.Parse(reader.GetAttribute("AW"), CultureInfo.InvariantCulture);
                                    double max = Double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);
                                    pidRPrecision = new PIDController(kp, ki, kd, antiwindup, max);
                                    log.InfoFormat("PID values for R precision align: P={0} D={1} I={2} AW={3} Max={4}", kp.ToString("0.000"), kd.ToString("0.000"), ki.ToString("0.000"), antiwindup.ToString("0.000"), max.ToString("0.000"));
                                }
                                catch (Exception) { }
                            }

                            // All six attributes are required. A missing one throws to the outer
                            // catch and is logged, and because the fields are assigned only after
                            // every parse succeeds, a failure leaves all six unchanged.
                            if (reader.Name == "CollisionStop")
                            {
                                double inner_front = Double.Parse(reader.GetAttribute("CenterToFront"), CultureInfo.InvariantCulture);
                                double inner_back = Double.Parse(reader.GetAttribute("CenterToBack"), CultureInfo.InvariantCulture);
                                double inner_side = Double.Parse(reader.GetAttribute("CenterToSide"), CultureInfo.InvariantCulture);
                                double slow_front = Double.Parse(reader.GetAttribute("SlowDownZoneFront"), CultureInfo.InvariantCulture);
                                double slow_back = Double.Parse(reader.GetAttribute("SlowDownZoneBack"), CultureInfo.InvariantCulture);
                                double slow_side = Double.Parse(reader.GetAttribute("SlowDownZoneSide"), CultureInfo.InvariantCulture);

                                // The inner distances form the contour rectangle and, with the
                                // zone widths added, the outer perimeter built at the end of Init.
                                m_CollDistFront = inner_front;
                                m_CollDistBack = inner_back;
                                m_CollDistSide = inner_side;
                                m_CollZoneFront = slow_front;
                                m_CollZoneBack = slow_back;
                                m_CollZoneSide = slow_side;

                                log.Info( string.Format("Mecanum Collision Stop SetUp: "));
                                log.Info( string.Format("     Inner Perimeter: Front {0:F1}   Back {1:F1}   Side {2:F1}", inner_front, inner_back, inner_side));
                                log.Info( string.Format("     Slow Down:       Front {0:F1}   Back {1:F1}   Side {2:F1}", slow_front, slow_back, slow_side));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Names the element that failed, because the outer catch covers every
                        // branch above.
                        log.Error( "Differential: error parsing " + reader.Name + ": " + ex.Message);
                    }
                }//while

            } // using

            // now we are initialized
            PlatformType = type;
            // Two driven axes, matching cnt and the two canids.
            nrOfAxis = 2;

            // set initial pose
            m_LastPose.HeadingDeg = 0;
            // Only headings are reset here; the x and y positions of both poses keep their prior
            // values.
            m_LastPoseOdo.HeadingDeg = 0;

            // flush filters
            for (int i = 0; i < 2; i++)
            {
                // Replaces the first two position filters with fresh length-10 filters, dropping
                // their history; slots 2 and 3 keep their FilterLength filters. lastJoints
                // restarts at zero for both wheels.
                posFilter[i] = new FilterAverage(10);
                lastJoints[i] = 0.0;
            }

            // Returns the gear scales as they stand after the XML, so a Drive GearScale shows up
            // here for both axes.
            gearScales = new double[2] { GearScale(0), GearScale(1) };

            // set up contour
            contourSegments.Clear();
            // x points forward and y sideways: a is the front distance, b the half-width and c the
            // back distance. The four segments below form a closed loop at z = 0.
            double a;
            double b;
            double c;
            a = m_CollDistFront;
            b = m_CollDistSide;
            c = m_CollDistBack;

            // With front 500, side 300, back 400 the corners run (500,300) → (500,-300) →
            // (-400,-300) → (-400,300) and back to the start.
            LineSegment ls = new LineSegment(a, b, 0, a, -b, 0);
            contourSegments.Add(ls);
            ls = new LineSegment(a, -b, 0, -c, -b, 0);
            contourSegments.Add(ls);
            ls = new LineSegment(-c, -b, 0, -c, b, 0);
            contourSegments.Add(ls);
            ls = new LineSegment(-c, b, 0, a, b, 0);
            contourSegments.Add(ls);

            // set up outer perimeter and store indices of crossing segments
            outerPerimeterSegments.Clear();
            // The outer rectangle adds each slow-down zone to its inner distance; front 500 with
            // zone 200 places the front edge at 700.
            a = m_CollDistFront + m_CollZoneFront;
            b = m_CollDistSide + m_CollZoneSide;
            c = m_CollDistBack + m_CollZoneBack;
            ls = new LineSegment(a, b, 0, a, -b, 0);
            outerPerimeterSegments.Add(ls);
            ls = new LineSegment(a, -b, 0, -c, -b, 0);
            outerPerimeterSegments.Add(ls);
            ls = new LineSegment(-c, -b, 0, -c, b, 0);
            outerPerimeterSegments.Add(ls);
            ls = new LineSegment(-c, b, 0, a, b, 0);
            outerPerimeterSegments.Add(ls);
                        

            // Five fresh closest-point vectors replace whatever a previous Init left in the array.
            for (int i = 0; i < 5; i++)
            {
                m_ClosestPoints[i] = new Vector3();
            }

            // Called last, after the filters, gear scales and both rectangles are in place.
            SignalInitialized();
        }

        /// <summary>
        /// Stop.
        /// </summary>
        public override void Stop()
        {
            // Only clears the flag and logs once; repeated calls are silent. Afterwards
            // ReplaySequence returns false at once without writing seqVelocities.
            if (flagDriveNow)
            {
                flagDriveNow = false;
                log.InfoFormat("PlatformKinDifferential - Stopped.");
            }
        }

        /// <summary>
        /// Start a new motion sequence, with PID controller reinitialization
        /// </summary>
        public override void ResetReplay()
        {
            // All six controllers are reset, both the replay and the precision ones, whichever
            // motion type follows.
            pidX.Reset();
            pidY.Reset();
            pidR.Reset();
            pidXPrecision.Reset();
            pidYPrecision.Reset();
            pidRPrecision.Reset();
                                        
            // MaxValue lets the first drive-phase test distNow <= m_LastDistTrans + 0.001 pass.
            m_LastDistTrans = Double.MaxValue;
            m_LastDistAngle = Double.MaxValue;
            // Makes a MovePos or MovePosOri sequence turn toward the target first.
            flagRotDone = false;

            // Enables ReplaySequence; until this runs, ReplaySequence returns false immediately.
            flagDriveNow = true;
            flagMoveInOmniMotion = 0;
        }

        /// <summary>
        /// Drive the trajectory 
        /// </summary>
        public override bool ReplaySequence(float ovr, bool debugOutput)
        {
            // Returns false without touching seqVelocities, the same result a running motion
            // gives.
            if (!flagDriveNow)
                return false;

            // Heading tolerance of one degree in radians for both turn phases of MovePos and
            // MovePosOri.
            double eps = 1 * deg2rad;

            // Wait holds velocities at zero until waitTimeSec * 1000 ms have passed since
            // waitStartTime; waitTimeSec 2 means 2000 ms.
            if (motionType == seqType.Wait)
            {
                // just wait for cycle count cycles to be done
                if ((DateTime.Now - waitStartTime).TotalMilliseconds < waitTimeSec * 1000)
                {
                    seqVelocities[0] = 0;            // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = 0;
                    return false;
                }
                else
                {
                    if (debugOutput)
                        log.InfoFormat("... sequencer.wait done...");

                    flagDriveNow = false;

                    return true;
                }
            }

            // Drives straight until the distance from approachRotStartPose reaches
            // |approachRotDist|; a negative approachRotDist reverses the direction. m_TargetSpeed
            // 0.5 and ovr 0.8 give 1000 * 0.4 = 400 in seqVelocities[0].
            if (motionType == seqType.Approach)
            {
                if (Pose.Distance(m_LastPose, approachRotStartPose) < Math.Abs(approachRotDist))
                {
                    float vel = 1000 * m_TargetSpeed * ovr;

                    if (approachRotDist < 0)
                        vel *= -1f;

                    seqVelocities[0] = vel;          // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = 0;
                    return false;
                }
                else
                {
                    if (debugOutput)
                        log.InfoFormat("... sequencer.approach done...");

                    flagDriveNow = false;
                    return true;
                }
            }

            // Rotate compares the heading change in radians against |approachRotDist|. The turn
            // rate scales velMaxRot by the speed fraction: velMaxRot 30, velMaxForward 1,
            // m_TargetSpeed 0.5 and ovr 1 give 15.
            if (motionType == seqType.Rotate)
            {
                if (Math.Abs(m_LastPose.HeadingRad - approachRotStartPose.HeadingRad) < Math.Abs(approachRotDist))
                {
                    float velFwd = m_TargetSpeed * ovr;  // 0.01 - 1.0
                    float vel = (velMaxRot * velFwd) / velMaxForward;
                    if (approachRotDist < 0)
                        vel *= -1f;

                    seqVelocities[0] = 0;            // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = vel;
                    return false;
                }
                else
                {
                    if (debugOutput)
                        log.InfoFormat("... sequencer.rotate done...");

                    flagDriveNow = false;
                    return true;
                }
            }

            // Returns done at once and leaves flagDriveNow set.
            if(motionType == seqType.Precision)
            {
                // nothing to do, seqVelocities or LastJoint are not being used for precision motions on this platform
                return true;
            }

            // Three phases: turn toward the target, drive straight, and for MovePosOri a final
            // turn to the target heading.
            if (motionType == seqType.MovePos || motionType == seqType.MovePosOri)
            {
                // While a position update is pending, the sequence waits and seqVelocities keep
                // their previous values.
                if (flagRequestPosUpdate > 0)
                    return false;

                // Bearing to the target relative to the current heading, normalized. From (0,0) at
                // heading 0 toward (1,1) it is 45°, above the 1° tolerance, so a positive turn is
                // commanded.
                Vector3 dist = new Vector3(m_TargetPose.Position - m_LastPose.Position);
                double angle = Pose.NormalizeAngle(Math.Atan2(dist.y, dist.x) - m_LastPose.HeadingRad);

                // The first turn only runs until flagRotDone is set; after that, heading drift
                // during the drive phase is not corrected.
                if (!flagRotDone && Math.Abs(angle) > eps)
                {
                    float vel = velMaxRot * (m_TargetSpeed / velMaxForward) * ovr;
                    if (angle < 0)
                        vel *= -1f;

                    // save value for basaic convergence test
                    m_LastDistAngle = angle;

                    seqVelocities[0] = 0;            // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = vel;

                    // reset trans logic
                    m_LastDistTrans = Double.MaxValue;
                    return false;
                }
                // Set on the first call where the bearing is within tolerance, so later calls go
                // straight to the drive test.
                flagRotDone = true;
                                
                // Straight-line distance in the pose units, which the odometry writes in metres.
                double distNow = dist.Magnitude();

                // Keeps driving while the distance is not growing by more than 0.001 and is above
                // 0.02. Distances 0.5, 0.3, 0.1 continue; a next reading of 0.1015 exceeds 0.1 +
                // 0.001 and ends the drive, as does any reading of 0.02 or less.
                if (distNow <= m_LastDistTrans + 0.001 && distNow > 0.02)
                {
                    // Storing the shrinking distance lets the next call detect overshoot, when the
                    // distance starts to grow again.
                    m_LastDistTrans = distNow;
                    float vel = 1000 * m_TargetSpeed * ovr;
                    seqVelocities[0] = vel;          // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = 0;
                    return false;
                }
                else
                {
                    // MovePos ends after the drive phase. MovePosOri continues and turns to the
                    // target heading.
                    if(motionType == seqType.MovePos)
                    {
                        // Plain MovePos finishes here without turning to the target heading.
                        if (debugOutput)
                            log.InfoFormat("... sequencer.Pos done...");

                        flagDriveNow = false;
                        return true;
                    }
                }

                // now rotate again
                angle = Pose.NormalizeAngle(m_TargetPose.HeadingRad - m_LastPose.HeadingRad);
                // Final turn of MovePosOri toward m_TargetPose's heading, with the same rate and
                // the same 1° tolerance as the first turn.
                if (Math.Abs(angle) > eps)
                {
                    float vel = velMaxRot * (m_TargetSpeed / velMaxForward) * ovr;
                    if (angle < 0)
                        vel *= -1f;

                    // save value for basaic convergence test
                    m_LastDistAngle = angle;

                    seqVelocities[0] = 0;            // target velocities
                    seqVelocities[1] = 0;
                    seqVelocities[2] = vel;
                    return false;
                }
                else
                {
                    if (debugOutput)
                        log.InfoFormat("... sequencer.PosOri done...");

                    flagDriveNow = false;
                    return true;
                }
            }

            // Any other motion type ends at once and clears flagDriveNow.
            flagDriveNow = false;
            return true;
        }
        #endregion

        #region ProtectedMethods

        /// <summary>
        /// Convert current hardware position (e.g encoder tics) to pose (x,y,z,Rx,Ry,Rz) orientation.
        /// </summary>
        /// <param name="currHWPosition"></param>
        public override void ReconstructMotionFromTics(double[] currHWPosition)
        {
            // at program start we need to set the initialPose and sync the odoDifference
            if (initialCnt == 0)
            {
                // Encoder integration runs only once initialCnt has counted down to zero; before
                // that, only lastHWPosition is synced in the else branch, so the first real update
                // measures from a recent reading.
                double[] odoDifference = new double[2]; // odo difference since last update in odoTics -> axis0, axis2
                // Differences are last minus current, so every value below has the opposite sign
                // of the wheel motion that MovePlatformPositionMode commands.
                odoDifference[0] = lastHWPosition[0] - currHWPosition[0];
                odoDifference[1] = lastHWPosition[1] - currHWPosition[1];

                // average the odometry of eacht driving wheel
                double lat = (odoDifference[0] + odoDifference[1]) / 2.0;
                // transferring the difference of the tics per second into mm per second
                double altOdoForward = ((odoDifference[0] - odoDifference[1]) / 2.0) * ((wheelRadius * Math.PI) / 180.0);
                // transferring the difference of the velocities of the wheels into a yaw velocity
                // we devide the wheelRadius with the wheelDistance to get how many turns of the wheel we need to turn
                // on the spot. That number of turns multiplied by 2pi gives us the ange in rad.

                // This gives us the way that each wheel rolled off the ground.
                double odoForward = lat * 2 * wheelRadius / platformWidth;

                // multiply the difference back onto the wheels have turned in the incrament count
                double odoRotZ = altOdoForward * scaleForward;

                // use the calibration factor to increase the accuracy
                odoForward *= scaleRotation;

                // creating a Differenz vector of the way the wheels have rolled in 3dimensional space
                Vector3 odoTrans = new Vector3(odoRotZ, 0, 0);
                // rotating the difference vector over the odo angle using the quaternonen
                odoTrans.RotateZRad(m_LastPoseReconstructed.HeadingRad + odoForward * deg2rad / 2);
                // Step length in mm. With wheel radius 100 and width 500, a 10 mm forward command
                // gives wheel targets ±5.73°; here the half-difference is -5.73 and times 100π/180
                // yields -10 mm, while the half-sum cancels to zero rotation.
                float odoPos = odoTrans.Magnitude();
                   
                // Steps longer than 250 mm are rejected as corrupt. lastHWPosition is still
                // updated, so the next call measures from the current reading.
                if (odoPos > 250) // max: 250 mm
                {
                    // A step above 250 mm leaves the pose unchanged; lastHWPosition is synced
                    // anyway, so the bad jump is not measured again on the next call.
                    log.ErrorFormat("*********** ERROR - corrupted odometry values, cannot move by {0}m in one step! *************************", (odoPos / 1000.0).ToString("0.00"));
                    lastHWPosition[0] = currHWPosition[0];
                    lastHWPosition[1] = currHWPosition[1];
                    return;
                }
                else
                {
                    // odoTrans points opposite to the travel, because of the last-minus-current
                    // differences, so it is subtracted after converting mm to m. The heading turns
                    // by the degrees recovered from the half-sum, scaled by scaleRotation.
                    m_LastPoseReconstructed.x -= odoTrans.x / 1000.0;       // mm to m
                    m_LastPoseReconstructed.y -= odoTrans.y / 1000.0;
                    m_LastPoseReconstructed.HeadingDeg += odoForward;

                    // Replaces the dead-reckoned m_LastPose from MovePlatform with a copy of the
                    // encoder estimate, so later changes to one do not alter the other.
                    m_LastPose = new Pose(m_LastPoseReconstructed);
                }
            }
            else
            {
                // skip update
                initialCnt--;
            }

            // Synced on every path, including the countdown, so each call measures against the
            // previous reading.
            lastHWPosition[0] = currHWPosition[0];
            lastHWPosition[1] = currHWPosition[1];
                        
        }

        /// <summary>
        /// Makes the platform move forward and rotate simulateously
        /// </summary>
        /// <param name="mmPerSecForward"> Forward velocity in mm/s
        /// </param>
        /// <param name="mmPerSecLateral"> Lateral velocity in mm/s, not used on this platform
        /// </param>
        /// <param name="degPerSecRotation"> Rotational velocity in deg/s
        /// </param>
        public override void MovePlatform(double mmPerSecForward, double mmPerSecLateral, double degPerSecRotation, 
            bool ignoreCollision, bool bFiltered = true)
        {
            // check for collisions
            if (!ignoreCollision)
            {
                // One collision factor scales forward and rotation alike, so the ratio between
                // them, and thus the curve radius, is kept; lateral is passed as 0.
                m_CollisionOverride = CheckCollisionRectangle(mmPerSecForward, 0, degPerSecRotation);
                mmPerSecForward *= m_CollisionOverride;
                degPerSecRotation *= m_CollisionOverride;
            }
            
            // clamp velocity commands in [-v,v]
            double wishSpeedFraction = Math.Abs(mmPerSecForward / (1000.0 * velMaxForward));
            // The larger of the forward and rotation fractions decides the clamp. With
            // velMaxForward 1 and velMaxRot 45, commands of 1500 mm/s and 30 deg/s give 1.5 and
            // 0.667, so both are divided by 1.5 to 1000 mm/s and 20 deg/s.
            wishSpeedFraction = Math.Max(wishSpeedFraction, Math.Abs(degPerSecRotation / velMaxRot));

            if (wishSpeedFraction > 1.0)
            {
                mmPerSecForward /= wishSpeedFraction;
                degPerSecRotation /= wishSpeedFraction;
            }

            // filter targetvalues
            mmPerSecForward = filterVelocities[0].GetNewAverage(mmPerSecForward);
            // Uses filterVelocities indices 0 and 2, both of which the constructor created.
            degPerSecRotation = filterVelocities[2].GetNewAverage(degPerSecRotation);
            
            // division by 1000.0, because mmPerSec are commanded
            double distForward = mmPerSecForward * (cycleTimeMS * 0.001);
            // Per-cycle travel in mm and degrees: 400 mm/s at a cycleTimeMS of 50 is 20 mm. Both
            // are computed before either mode method runs.
            double distRot = degPerSecRotation * (cycleTimeMS * 0.001);

            // position to velocity conversion is done in another command
            if (flagMoveInVelMode)
                MovePlatformVelocityMode(ref mmPerSecForward, ref degPerSecRotation);
            else
                MovePlatformPositionMode(distForward, 0, distRot);

            // update pose estimate odometry
            Vector3 vmove = new Vector3(distForward, 0, 0);                                     // mm
            // Adding π/2 · distRot/180, which is half the heading step in radians, rotates the
            // step along the mean heading of the cycle rather than its start.
            vmove.RotateZRad(m_LastPoseOdo.HeadingRad + (Math.PI / 2.0 * (distRot / 180.0)));
            vmove /= 1000.0;                                                    // m
            m_LastPoseOdo.x += vmove.x;
            m_LastPoseOdo.y += vmove.y;
            m_LastPoseOdo.HeadingDeg += distRot;

            // update pose estimate2 last pose should always be the pose without correction
            vmove = new Vector3(distForward, 0, 0);                                     // mm
            // The same step applied to m_LastPose, which ReconstructMotionFromTics can later
            // overwrite with its encoder estimate.
            vmove.RotateZRad(m_LastPose.HeadingRad + (Math.PI / 2.0 * (distRot / 180.0)));
            vmove /= 1000.0;                                                    // m
            m_LastPose.x += vmove.x;
            m_LastPose.y += vmove.y;
            m_LastPose.HeadingDeg += distRot;
        }

        /// <summary>
        /// Converts body velocities to wheel angular rates, clamps them together and writes scaled
        /// rates to lastVelocities; the ref parameters carry the clamped values back to the caller.
        /// </summary>
        private void MovePlatformVelocityMode(ref double mmPerSecForward, ref double degPerSecRotation)
        {
            // in /s
            double degPerSecTics = 360 * mmPerSecForward / (2.0 * wheelRadius * Math.PI);
            // Each wheel travels an arc of (deg/360) · width · π for a turn in place. With radius
            // 100 and width 500, 314.16 mm/s gives 180 deg/s forward and 36 deg/s of turning gives
            // 157.08 mm, which is 90 deg/s.
            double rotDistMM = (degPerSecRotation / 360) * platformWidth * Math.PI;
            double degPerSecTicsRot = (360 * rotDistMM) / (2.0 * wheelRadius * Math.PI);

            double [] wish = new double[2];
            // The wheels take opposite signs for forward motion and the same sign for rotation;
            // the example gives 180 - 90 = 90 and -180 - 90 = -270.
            wish[0] = degPerSecTics;
            wish[1] = -degPerSecTics;

            wish[0] -= degPerSecTicsRot;
            wish[1] -= degPerSecTicsRot;

            // clamp -> maxTics
            double maxOverSpeed = 0;
            for (int axis = 0; axis < 2; ++axis)
            {
                // Ratio of the wished rate to π · SpeedLimit / 180; a limit of 300 gives a divisor
                // of 5.236, so -270 yields about 51.6 and forces scaling.
                double wishRPM = wish[axis] / (Math.PI *SpeedLimit(axis)/180);
                maxOverSpeed = Math.Max(maxOverSpeed, Math.Abs(wishRPM));
            }

            // clamp to range
            if (maxOverSpeed > 1)
            {
                // Both wheels are divided by the same factor, so their ratio, and with it the path
                // shape, is kept.
                for (int axis = 0; axis < 2; ++axis)
                {
                    wish[axis] /= maxOverSpeed;
                }

                // adjust global vcomponenets
                mmPerSecForward /= maxOverSpeed;
                degPerSecRotation /= maxOverSpeed;
            }

            // inverse kinematics - lastjoints shoule be in deg velocity
            lastVelocities[0] = m_VelocityScale * wish[0];
            lastVelocities[1] = m_VelocityScale * wish[1];

            lastJoints[0] += wish[0] * cycleTimeMS / 1000;
            lastJoints[1] += wish[1] * cycleTimeMS / 1000;
        }

        /// <summary>
        /// Converts one cycle's travel in mm and degrees into wheel angle increments and adds them
        /// to lastJoints.
        /// </summary>
        private void MovePlatformPositionMode(double wayForward, double wayLateral, double wayRotZ)
        {
            // forward kinematics: transform vehicle movements to joint targets
            double degForward = wayForward * 180 / (wheelRadius * Math.PI);
            // Wheel degrees for a turn are wayRotZ · width / (2 · radius). With radius 100 and
            // width 500, 20 mm and 1.8° give 11.46 and 4.5, so targets 6.96 and -15.96.
            double degRotation = wayRotZ * 0.5 * platformWidth / wheelRadius;

            // arrange conversion rule in tics
            double[] targetTics = new double[2];
            targetTics[0] = degForward;
            targetTics[1] = -degForward;

            // rotation, front
            targetTics[0] -= degRotation;
            targetTics[1] -= degRotation;

            // clamp -> maxTics
            double maxOverSpeed = 0;
            for (int axis = 0; axis < 2; ++axis)
            {
                // Same divisor as velocity mode applied to the per-cycle degrees; with limit 300,
                // 15.96 / 5.236 ≈ 3.05 scales both targets down.
                double wishRPM = targetTics[axis] / (Math.PI * SpeedLimit(axis) / 180);
                maxOverSpeed = Math.Max(maxOverSpeed, Math.Abs(wishRPM));
            }

            // clamp to range
            if (maxOverSpeed > 1)
            {
                // Dividing both by the same factor keeps the wheel ratio; the clamped targets are
                // then added to lastJoints.
                for (int axis = 0; axis < 2; ++axis)
                {
                    targetTics[axis] /= maxOverSpeed;
                }
            }

            // inverse kinematics
            for (int axis = 0; axis < 2; ++axis)
                lastJoints[axis] += targetTics[axis];
        }
        #endregion
    }
}
