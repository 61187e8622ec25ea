using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using DataTypes;
using CollisionDetection;

namespace Kinematic
{
    /// <summary>
    /// Base of the mobile platform kinematics. Holds the platform pose (m, rad), the queued motion
    /// (one sequence step at a time, added by the mission sequencer), the drive limits and the
    /// collision contour; the subclass converts motions into wheel joints.
    /// </summary>
    public abstract class PlatformKinematic
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected const double deg2rad = Math.PI / 180.0;

        public string PlatformType = "";
        protected string iniFile = "";
        public int nrOfAxis = 0;
        /// <summary>Control cycle of MovePlatform in ms.</summary>
        public int cycleTimeMS = 10;

        /// <summary>Wheel joints in degrees, and their velocities (velocity command mode).</summary>
        public double[] lastJoints = new double[4];
        public double[] lastVelocities = new double[4];
        protected double[] lastHWPosition = new double[4];

        // geometry (mm) and limits (forward/lateral in m/s, rotation in deg/s)
        protected float wheelRadius = 100.0f;
        protected float platformWidth = 500.0f;
        protected float platformLength = 600.0f;
        protected float velMaxForward = 0.5f;
        protected float velMaxLateral = 0.0f;
        protected float velMaxRot = 45.0f;
        protected bool flagMoveInVelMode = false;
        protected double m_VelocityScale = 1.0;
        /// <summary>Odometry calibration factors.</summary>
        protected double scaleForward = 1.0;
        protected double scaleRotation = 1.0;
        /// <summary>Number of odometry updates skipped after the start, to sync the encoder values.</summary>
        protected int initialCnt = 2;

        private readonly double[] gearScale = { 1.0, 1.0, 1.0, 1.0 };
        private readonly double[] speedLimit = { 300.0, 300.0, 300.0, 300.0 };

        // poses in m and rad
        protected Pose m_LastPose = new Pose();
        protected Pose m_LastPoseOdo = new Pose();
        protected Pose m_LastPoseReconstructed = new Pose();
        protected Pose m_TargetPose = new Pose();

        // motion sequence
        protected seqType motionType = seqType.Wait;
        protected bool flagDriveNow = false;
        protected bool flagRotDone = false;
        protected int flagMoveInOmniMotion = 0;
        /// <summary>Velocities of the running sequence step: forward, lateral (mm/s), rotation (deg/s).</summary>
        public double[] seqVelocities = new double[3];
        protected float m_TargetSpeed = 0.0f;
        protected Pose approachRotStartPose = new Pose();
        protected float approachRotDist = 0.0f;
        protected DateTime waitStartTime = DateTime.Now;
        protected float waitTimeSec = 0.0f;
        protected double m_LastDistTrans = double.MaxValue;
        protected double m_LastDistAngle = double.MaxValue;

        /// <summary>Set by the localisation while a pose update is pending; position moves wait for it.</summary>
        public int flagRequestPosUpdate = 0;

        // motion replay controllers
        protected PIDController pidX = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);
        protected PIDController pidY = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);
        protected PIDController pidR = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);
        protected PIDController pidXPrecision = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);
        protected PIDController pidYPrecision = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);
        protected PIDController pidRPrecision = new PIDController(1.0, 0.0, 0.0, 0.0, 1.0);

        // collision stop: inner contour (stop) and outer perimeter (slow down), platform frame in mm
        protected double m_CollDistFront = 400.0;
        protected double m_CollDistBack = 400.0;
        protected double m_CollDistSide = 300.0;
        protected double m_CollZoneFront = 300.0;
        protected double m_CollZoneBack = 300.0;
        protected double m_CollZoneSide = 200.0;
        protected List<LineSegment> contourSegments = new List<LineSegment>();
        protected List<LineSegment> outerPerimeterSegments = new List<LineSegment>();
        /// <summary>Closest obstacle points around the platform (platform frame, mm); a zero vector is no obstacle.</summary>
        protected Vector3[] m_ClosestPoints = new Vector3[5];
        /// <summary>Speed factor of the last collision check (0 = stop, 1 = free).</summary>
        protected double m_CollisionOverride = 1.0;

        /// <summary>Mounting of the robot arm on the platform.</summary>
        public Matrix44 TransformRobotToPlatform = new Matrix44();

        public event ChangedHandler LastPositionChanged;

        private bool m_Initialized = false;
        public bool IsInitialized => m_Initialized;

        protected PlatformKinematic()
        {
            for (int i = 0; i < m_ClosestPoints.Length; i++)
            {
                m_ClosestPoints[i] = new Vector3();
            }
        }

        #region Overridables

        public abstract void Init(string name, string type, string path, out int cnt, out int[] canids,
            out double[] gearScales, out double tempScale, out double tempZero);

        public abstract void Stop();

        public abstract void ResetReplay();

        /// <summary>Drives the running sequence step; true when it is done.</summary>
        public abstract bool ReplaySequence(float ovr, bool debugOutput);

        public abstract void ReconstructMotionFromTics(double[] currHWPosition);

        public abstract void MovePlatform(double mmPerSecForward, double mmPerSecLateral, double degPerSecRotation,
            bool ignoreCollision, bool bFiltered = true);

        #endregion

        #region Pose

        /// <summary>Platform pose in the world: translation in mm, rotation about z by the heading.</summary>
        public Matrix44 TransformWorldToPlatform
        {
            get
            {
                Matrix44 m = new Matrix44();
                m.SetRotationRad("z", m_LastPose.HeadingRad);
                m.SetTranslation(m_LastPose.x * 1000.0, m_LastPose.y * 1000.0, 0.0);
                return m;
            }
        }

        public Matrix44 TransformPlatformToRobot => Matrix44.inverse(TransformRobotToPlatform);

        /// <summary>Platform pose in the world (m, rad), a copy.</summary>
        public Pose LastPose => new Pose(m_LastPose);

        /// <summary>Pose (m, rad) to x, y in mm and rotation about z in degrees.</summary>
        public static void PoseToPosition2D(Pose pose, out float x, out float y, out float rz)
        {
            x = (float)(pose.x * 1000.0);
            y = (float)(pose.y * 1000.0);
            rz = (float)pose.HeadingDeg;
        }

        /// <summary>Takes over the pose found by the localisation.</summary>
        public void UpdatePoseToSensorPose(Pose sensorPose)
        {
            m_LastPose = new Pose(sensorPose);
            m_LastPoseOdo = new Pose(sensorPose);
            m_LastPoseReconstructed = new Pose(sensorPose);
            LastPositionChanged?.Invoke();
        }

        protected void SignalInitialized()
        {
            m_Initialized = true;
            LastPositionChanged?.Invoke();
        }

        #endregion

        #region Drives

        public double GearScale(int axis) => gearScale[axis];

        public void SetGearScale(int axis, double scale)
        {
            gearScale[axis] = scale;
        }

        /// <summary>Wheel speed limit in deg/s.</summary>
        public double SpeedLimit(int axis) => speedLimit[axis];

        public void SetSpeedLimit(int axis, double limit)
        {
            speedLimit[axis] = limit;
        }

        #endregion

        #region Motion sequence

        private void StartStep(seqType type, float speed)
        {
            motionType = type;
            m_TargetSpeed = speed;
            approachRotStartPose = new Pose(m_LastPose);
            ResetReplay();
        }

        /// <summary>Drive to target (m) with speed (m/s).</summary>
        public void AddMovePos(Vector3 target, float speed)
        {
            m_TargetPose = new Pose(target.x, target.y, m_LastPose.HeadingRad);
            StartStep(seqType.MovePos, speed);
        }

        /// <summary>Drive to target (m), then turn to ori.x (rad).</summary>
        public void AddMovePosOri(Vector3 target, Vector3 ori, float speed)
        {
            m_TargetPose = new Pose(target.x, target.y, ori.x);
            StartStep(seqType.MovePosOri, speed);
        }

        /// <summary>Drive straight by dist (m, negative backwards).</summary>
        public void AddApproach(float dist, float speed)
        {
            approachRotDist = dist;
            StartStep(seqType.Approach, speed);
        }

        /// <summary>Turn on the spot by angle (rad, negative clockwise).</summary>
        public void AddRotate(float angle, float speed)
        {
            approachRotDist = angle;
            StartStep(seqType.Rotate, speed);
        }

        /// <summary>Align precisely to target (m) and ori.x (rad).</summary>
        public void AddPrecisionTarget(Vector3 target, Vector3 ori, float speed)
        {
            m_TargetPose = new Pose(target.x, target.y, ori.x);
            StartStep(seqType.Precision, speed);
        }

        /// <summary>Wait for time seconds.</summary>
        public void AddWait(float time)
        {
            waitTimeSec = time;
            waitStartTime = DateTime.Now;
            StartStep(seqType.Wait, 0.0f);
        }

        #endregion

        #region Collision

        /// <summary>
        /// Speed factor for a motion: 0 when an obstacle point ahead lies within the inner contour,
        /// rising to 1 across the slow-down zone, 1 when nothing is near.
        /// </summary>
        protected double CheckCollisionRectangle(double forward, double lateral, double rotation)
        {
            double factor = 1.0;
            foreach (Vector3 p in m_ClosestPoints)
            {
                if (p == null || (p.x == 0 && p.y == 0 && p.z == 0))
                    continue;
                // only obstacles in the direction of travel count; turning on the spot checks all
                if (forward > 0 && p.x < 0) continue;
                if (forward < 0 && p.x > 0) continue;
                if (lateral > 0 && p.y < 0) continue;
                if (lateral < 0 && p.y > 0) continue;

                double inner = p.x >= 0 ? m_CollDistFront : m_CollDistBack;
                double zone = p.x >= 0 ? m_CollZoneFront : m_CollZoneBack;
                // how far the point is outside the inner rectangle, in relation to the zone
                double outX = Math.Abs(p.x) - inner;
                double outY = Math.Abs(p.y) - m_CollDistSide;
                double fx = zone > 0 ? outX / zone : (outX > 0 ? 1 : 0);
                double fy = m_CollZoneSide > 0 ? outY / m_CollZoneSide : (outY > 0 ? 1 : 0);
                double f = Math.Max(0.0, Math.Min(1.0, Math.Max(fx, fy)));
                factor = Math.Min(factor, f);
            }
            if (factor < 1.0)
            {
                log.DebugFormat("Platform collision check: speed factor {0:0.00}", factor);
            }
            return factor;
        }

        #endregion
    }
}
