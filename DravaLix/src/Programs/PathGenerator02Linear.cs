using System;
using System.Collections.Generic;
using System.Linq;
using DataTypes;

namespace Programs
{
    /// <summary>
    /// This path generator is suitable for interpolating between a number of 
    /// joint positions or Cartesian setpoints. For each of these setpoints the
    /// movement style (Joint, Linear, Circunlar) and the velocity have to be
    /// provided. This pathgenerator is suitable for multi-dof robots, as well
    /// as for delta robot style configuration or pick and place robots.
    /// 
    /// For each motion between two setpoints, acceleration limits are checked
    /// and reduced if required. At the corners between two setpoints, the 
    /// path can be smoothened according to the 'Smoothness' parameter.
    /// </summary>
    class PathGenerator02Linear : PathGenerator
    {
        /// <summary>
        /// Command is FIFO storage for Motion Commands
        /// </summary>
        private Command[] setPoints;
        private int[] endTimes;
        private int[] progNr;
		private int[] successor;
        private int nrOfSetPoints;

        private RobotState startPosition = new RobotState();
        private List<JointSetCart> path;
        private List<int> cornerSmoothing = new List<int>();
        private List<float> cornerSmootingValue = new List<float>();

        /// <summary>
        /// Creates an instance of PG02. It also serves as base class for
        /// other Interpolation algorithms.
        /// </summary>
        public PathGenerator02Linear()
        {
            nrOfJoints = 9;
            flagPathAvailable = false;
            // The four buffers share one index: slot k of setPoints, endTimes, progNr and
            // successor describe the same queued command, and all hold at most
            // lookAhead entries.
            setPoints = new Command[lookAhead];
            endTimes = new int[lookAhead];
            progNr = new int[lookAhead];
            successor = new int[lookAhead];
		}

        /// <summary>
        /// Assigns maximum acceleration values to the axes of the robot, which defines
        /// the ability of the path generator to slow down prior to an excessive acceleration.
        /// </summary>
        /// <param name="vel">Double Array of velocities (not used)</param>
        /// <param name="acc">Accelerations to use</param>
        public override void InitVelAcc(double[] vel, double[] acc)
        {
            // Only acc.Length axes are written, so acc must not be longer than maxAccJoint; vel is
            // ignored.
            for (int i = 0; i < acc.Length; i++)
            {
                accHandler.maxAccJoint[i] = (float)acc[i];
                if(accHandler.maxAccJoint[i]<5)
                {
                    // Values below 5 are raised to 5, so a zero or negative acceleration never
                    // reaches the limiter.
                    accHandler.maxAccJoint[i] = 5;
                }
            }
            // Axis 6 is always overwritten after the loop, whatever acc supplied for it.
            accHandler.maxAccJoint[6] = 300;  // Gantry set to something really fast like 3 G
        }



        /// <summary>
        /// Gets the next set of joints for the given path on the specified time.
        /// Implements linear time interpolation of the provided path at time t.
        /// If Smoothing was used, there should no longer be any linear sections.
        /// </summary>
        /// <param name="t">Time in ms</param>
        /// <param name="path">List of Joint Vectors</param>
        /// <returns>JointSetCart class with Cartesian Information on the Internal Joints</returns>
        private JointSetCart GetJointsAt(Int64 t, List<JointSetCart> path)
        {
            JointSetCart joints = new JointSetCart(this.nrOfJoints);
            try
            {
                // An empty path throws here and is rethrown with the requested time; a
                // single-point path is handled by the end check below.
                Int64 pathsize = path.Count;
                // Check if time exceeds length of path
                if (t >= path[(int)pathsize - 1].time)
                {
                    // At or past the last time stamp a copy of the final point is returned, so
                    // callers can poll beyond the end without running off the list.
                    return new JointSetCart(path[(int)pathsize - 1]);
                }

                Int64 start = 0;
                Int64 end = path[1].time;
                int i = 0;
                // Linear scan from the start on every call; i stops at the first segment whose end
                // time is not before t, and the end check above guarantees path[i + 1] exists.
                while (t > end)
                {
                    i++;
                    end = path[i + 1].time;
                }
                start = path[i].time;

                // Interpolation between i and i+1
                float dt = 0;
                // Two points sharing a time stamp give a zero denominator; with float division dt
                // becomes NaN or infinite rather than throwing. Example: start 100, end 120, t 105
                // gives dt 0.25.
                dt = (float)(t - start) / (float)(end - start);
                joints = new JointSetCart(this.nrOfJoints);
                for (int j = 0; j < nrOfJoints; j++)
                    joints.joints[j] = (float)((1 - dt) * path[i].joints[j] + dt * path[i + 1].joints[j]);

                // Program metadata is taken from the earlier point of the segment, so a new
                // program line only shows once its first point is reached.
                joints.originalProgNr = path[i].originalProgNr;
                joints.successor = path[i].successor;
                joints.progAccel = path[i].progAccel;
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetJointsAt:  " + t.ToString() + " " + e.Message);
            }

            return joints;
        }





        /// <summary>
        /// Returns the next command of the current path. This is evaluated every
        /// cycle - usually multiple times during one setpoint interval.
        /// </summary>
        /// <param name="t">Current time in ms</param>
        /// <param name="j">Joint interpolates on the path</param>
        /// <param name="origProgNr">Pointer to the location in the source code</param>
        /// <returns>(int) -1 if still interpolating between points. 
        /// Endcomand Token on Same Motion Type or switches to next type.
        /// Throws Exception, if path bleeds out.</returns>
        public override int GetJointPosition(long t, ref double[] j, ref int origProgNr)
        {
            // Both branches currently do the same work; the flag only selects which one runs.
            if (flagOptimize)
            {
                JointSetCart joints = GetJointsAt(t, this.path);
                for (int i = 0; i < nrOfJoints; i++)
                {
                    j[i] = joints.joints[i];
                }
                origProgNr = joints.originalProgNr;
                // While t is before the last time stamp the call returns -1; at or after it, an
                // error stored during ComputePath is thrown first, otherwise the successor line of
                // the final point is returned.
                Int64 lasttime = this.path.Last().time;
                if (t < lasttime)
                    return -1;
                else
                {
                    if (exOnEndOfPath != null) throw exOnEndOfPath;
                    return joints.successor;
                }
            }
            else
            {
                JointSetCart joints = GetJointsAt(t, this.path);
                for (int i = 0; i < nrOfJoints; i++)
                {
                    j[i] = joints.joints[i];
                }
                origProgNr = joints.originalProgNr;
                Int64 lasttime = this.path.Last().time;

                if (t < lasttime)
                    return -1;
                else
                {
                    if (exOnEndOfPath != null)
                        throw exOnEndOfPath;
                    return joints.successor;
                }
            }
        }





        /// <summary>
        /// Sets the start position, which is the first movement taken by the
        /// robot after being enabled.
        /// </summary>
        /// <param name="cmd">Command to apply first</param>
        /// <param name="startPos">Start Position for all robots of the same type</param>
        /// <param name="progNr">Program line of code</param>
        /// <param name="successor">Successor program line</param>
        /// Looses all User frame and tool tip position information
        public override void SetFirstCmd(Command cmd, RobotState startPos, int progNr, int successor)
        {
            flagPathAvailable = false;
            if (setPoints.Length != lookAhead)
            {
                setPoints = new Command[lookAhead];
                endTimes = new int[lookAhead];
                this.progNr = new int[lookAhead];
                this.successor = new int[lookAhead];
            }
            // Overwriting slot 0 and resetting the count drops any commands still queued from an
            // earlier path.
            setPoints[0] = cmd;  // FIFO will cut off all other preceeding points 
            this.progNr[0] = progNr;
			this.successor[0] = successor;
            nrOfSetPoints = 1;
            // Clearing the stored error here means a fault from the previous path is not rethrown
            // for the new one.
            exOnEndOfPath = null;
            startPosition = new RobotState(startPos);
            if( flagDebugOutput)
                log.DebugFormat("FirstCmd set: {0}", setPoints[0].cmdType);
        }

        /// <summary>
        /// Sets the next command position, which is the second movement taken
        /// by the robot after being enabled.
        /// </summary>
        /// <param name="cmd">Command to follow after the first command has been completed.</param>
        /// <param name="progNr">Program line of code</param>
        /// <param name="successor">Successor program line</param>
        public override void SetNextCmd(Command cmd, int progNr, int successor)
        {
            // Commands beyond lookAhead are dropped with only an error log; the caller is not
            // told.
            if (nrOfSetPoints < lookAhead)
            {
                setPoints[nrOfSetPoints] = cmd;
                this.progNr[nrOfSetPoints] = progNr;
				this.successor[nrOfSetPoints] = successor;
                nrOfSetPoints++;
                if (flagDebugOutput) log.DebugFormat("NextCmd set: {0}", setPoints[0].cmdType);
            }
            else
                log.ErrorFormat("Could not set Position, look-ahead is limited");
                
        }

        /// <summary>
        /// Computes a path between all the Cartesian setpoints using LIN, 
        /// CIRC, TIN methods, interpolates additional setpoints with the 
        /// preset Cycle time and stores them in a path list. The maximum
        /// speed and acceleration is first respected when specifying the 
        /// linear or circular movement.
        /// 
        /// If smoothing (optimization) was selected, a fitting circular path
        /// is computed between two moves. This produces a more sleek trajectory
        /// without lowering the entry- exit- point speed below what was 
        /// originally specified. The path is then adjusted to respect the 
        /// acceleration limits by backwards and forwards computation of the 
        /// acceleration curve.
        /// </summary>
        /// <param name="cp">The current Robot State</param>
        /// <returns>Computation time in ms</returns>
        public override int ComputePath(RobotState cp)
        {
            int dt = 0;
            flagPathAvailable = false;
            cornerSmoothing = new List<int>();
            cornerSmootingValue = new 
                List<float>();
            DateTime t0 = DateTime.Now;
            int cnt = 0;
            Vector3 lastVec = new Vector3();
            Vector3 newVec = new Vector3();
            flagOptimize = Blackboard.Instance.pathGeneratorFlagOptimize;
            // cycleTime is held in microseconds: a slicing of 4 ms gives 4000, and the TimeSpan
            // below divides by 1000 to get back to milliseconds.
            cycleTime = (long)(1000.0 * Blackboard.Instance.pathGeneratorSlicingMS);
			if( flagDebugOutput)
            log.InfoFormat("PathGenerator::ComputePath: {0} ms Cycletime", cycleTime);
            // The kinematics are seeded from the current axes so the inverse solutions below start
            // near the actual pose.
            kin.SetJoints(cp.axis, false);

            try
            {
                accHandler.ResetAcc();
                currentTime = 0;
                path = new List<JointSetCart>();
                // Interpolation starts from the stored start position, not from cp; cp only seeds
                // the kinematics.
                RobotState rs = new RobotState(startPosition);
                accHandler.maxAccProg = setPoints[0].accelerationPercent;
                // The first path point carries time 0 and the first command's velocity and program
                // line.
                JointSetCart joints = new JointSetCart(this.nrOfJoints, startPosition, (float)setPoints[0].velMms, currentTime, cycleTime, progNr[0], successor[0], accHandler.RequestAcc(0f));
                path.Add(joints);

                // Iterate over all setpoints
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, (int)(cycleTime / 1000)); // Time interval between two setpoints
                for (int i = 0; i < nrOfSetPoints; i++)
                {
                    Type tp = setPoints[i].GetType();
                    accHandler.maxAccProg = setPoints[i].accelerationPercent;
					if( flagDebugOutput)
                	log.DebugFormat("PathGenerator::ComputePath SetPoint {0}: Type {1}, Acc {2}, Smoothness {3}", i, tp.Name, accHandler.maxAccProg, setPoints[i].smoothness);
                    int res = -1;
                    float vel = 0;
                    float dist = 0;
                    Vector3 newtip = new Vector3();
                    // Each Interpolate call advances rs by one slice and returns -1 while the
                    // command is still moving.
                    while (res == -1)
                    {
                        res = setPoints[i].Interpolate(ts, 1, ref rs, ReplayMode.Single); 
                        if (setPoints[i].cmdType == CommandType.cmdTypeMotionJoint)
                        {
                            kin.SetJoints(rs.axis, true);
                            kin.GetPosition(ref rs.mat);

                            newtip = rs.mat.GetColumnVector(3);
                            dist = Vector3.Magnitude(newtip - lastVec);
                            // For joint moves the Cartesian speed is derived from tip travel per
                            // slice: 0.5 mm in a 4000 µs slice gives 0.5 * 250 = 125 mm/s.
                            vel = dist * (1000000.0f / cycleTime);
                        }
                        else
                        {
                            kin.SetPosition(rs.mat, rs.axis);
                            kin.GetJoints(ref rs.axis);

                            newtip = rs.mat.GetColumnVector(3);
                            dist = Vector3.Magnitude(newtip - lastVec);
                            vel = (float)setPoints[i].velMms;
                        }

                        // Steps shorter than 0.001 produce no path point and no time advance, so a
                        // command that barely moves the tip adds nothing, and lastVec stays at the
                        // last kept point.
                        if (dist < 0.001)
                        {
                            if( flagDebugOutputFull)
                                log.InfoFormat(".................. Skipping posiiton................. ");
                            continue;
                        }

                        if (flagDebugOutputFull)
                        {
                        double[] rpy = new double[3];
                        rs.mat.MatrixToABC(ref rpy[0], ref rpy[1], ref rpy[2]);

                        log.DebugFormat("PG Pos:    {0} {1} {2} Ori {3} {4} {5}  VelMms: {6}", 
                           rs.mat[0, 3].ToString("0.000"), rs.mat[1, 3].ToString("0.000"), rs.mat[2, 3].ToString("0.000"),
                           rpy[0].ToString("0.0"), rpy[1].ToString("0.0"), rpy[2].ToString("0.0"),
                           vel);
                        }

                        // Only kept points advance lastVec and the clock, so every path point is
                        // one cycleTime after the previous one before optimizing.
                        lastVec = new Vector3(newtip);
                        currentTime += cycleTime;
                        joints = new JointSetCart(nrOfJoints, rs, vel, currentTime, cycleTime, progNr[i], successor[i], accHandler.RequestAcc(0));
                        path.Add(joints);
                        cnt++;
                    }
                    // A corner is recorded between consecutive commands only; cnt - 1 is the last
                    // point produced so far, and with skipped steps two corners can share an
                    // index.
                    if (i < nrOfSetPoints - 1)
                    {
                        cornerSmoothing.Add(cnt - 1);    // Number of path element before new command
                        cornerSmootingValue.Add(setPoints[i].smoothness);
                    }
                        
                }
            }
            catch (Exception e)
            {
                // An interpolation failure does not abort: the path built so far is kept and the
                // error is rethrown from GetJointPosition when playback reaches its end.
                exOnEndOfPath = e;
                string msg = "(PathGen-IPO) " + e.Message;
                log.DebugFormat(msg);
            }


            try
            {
                // Order matters: corners are reshaped first, then speeds are limited forward,
                // times recomputed, limited backward, and times recomputed again so the stored
                // times match the final speeds.
                if (flagOptimize)
                {
                    SmoothCorner(path);
                    ComputeVelocitiesForward(path);
                    ComputeTimes(path);
                    ComputeVelocitiesBackward(path);
                    ComputeTimes(path);
                }
            }
            catch (Exception e)
            {
                exOnEndOfPath = e;
                string msg = "(PathGen-OPT) " + e.Message;
                log.DebugFormat(msg);
            }

            // The path is flagged available even when an error was stored, so playback always gets
            // whatever was computed.
            flagPathAvailable = true;

			if( flagDebugOutput)
            {
            // dt is measured only with debug output on; otherwise 0 is returned.
            dt = (int)(DateTime.Now - t0).TotalMilliseconds;
            log.DebugFormat("PathGenerator02Linear with {0} points: {1}/{2} Iterations in {3} ms", this.nrOfSetPoints, cnt, path.Count, dt);
            }
			return dt;
        }






        /// <summary>
        /// Computes forward acceleration and de-acceleration limits along the path.
        /// The forward direction will start off at v=0 and progressively increase 
        /// the velocity until an accelearation limit is reached. At this point the
        /// velocity is flattened to respect the maximum acceleration. Due to this
        /// procedure, it is to be expected that the velocity will be pushed into
        /// negative values, which signals uncontrolled acceleration at the end of the path.
        /// </summary>
        /// <param name="path"></param>
        private void ComputeVelocitiesForward(List<JointSetCart> path)
        {
            float maxAcc = 3000f;
            float vz = 0;
            float v1 = 1;
            float t = 0;
            int npath = path.Count;
            // iterate over path and set speeds as initial values
            for (int i = 1; i < npath; i++)
            {
                // vz accumulates the allowed speed; v1 is how far the programmed speed lies above
                // it.
                v1 = path[i].progVel - vz;               // diff in velocity [mm/s]
                // The multiply and divide by 1000 cancel, so t is the slice length in path time
                // units.
                t = 1000 * ((float)(path[i].time - path[i - 1].time) / 1000);
                // a1 is a ratio against the fixed 3000 limit; above 1 the step is too steep and
                // only 1/a1 of the gap is closed, and the ratio is capped at 10 so at least a
                // tenth is closed. Example: v1 200, t 20 gives a1 1.33 and vz rises by 150.
                float a1 = (v1 * t) / maxAcc;        // Abbreemsung [s]
                if (a1 <= 1)
                    vz = path[i].progVel;

                // Reduce velocity until its acceleration is smaller than forward
                if (a1 > 1)  // Adjust by factor of a1 more than one
                {
                    

                    // Points with a1 at or below 1 keep their programmed speed, and vz follows
                    // it.
                    if (a1 > 10.0)
                        a1 = 10.0f;

                    vz += v1 / a1;
                    path[i].progVel = vz;
                }

            }
        }

        /// <summary>
        /// Computes backwards acceleration limits along the path.
        /// The backwards direction will start from the velocity computed
        /// by the forwards direction. If the backwards velocity then 
        /// exceeds the acceleration maximum, it will be reduced to be below
        /// maximum acceleration. The speed at the end of the path is chosen
        /// to the smaller value of v(n-1) or 0.
        /// </summary>
        /// <param name="path">The path to which the acceleration limits are now applied</param>
        private void ComputeVelocitiesBackward(List<JointSetCart> path)
        {
            float maxAcc = 3000f;
            float vz = 0;
            float v1 = 1;
            float t = 0;
            int npath = path.Count;
            // iterate over path to check for acceleration and flatten if required
            path[npath - 1].progVel = 0;
            for (int i = npath - 2; i >= 0; i--)
            {
                v1 = path[i].progVel - vz;   // diff in velocity [mm/s]
                t = 1000 * ((float)(path[i+1].time - path[i].time) / 1000.0f);
                float a1 = (v1 * t) / maxAcc;        // Abbremsung [s]
                if (a1 <= 1)
                    vz = path[i].progVel;
                // Reduce velocity until its acceleration is smaller than forward
                if (a1 > 1)  // Adjust by factor of a1 more than one
                {
                    
                    if (a1 > 10.0)
                        a1 = 10.0f;

                    vz += v1 / a1;
                    path[i].progVel = vz;
                }
                
            }
            // Both ends are reset after the pass: the start to 0 and the end to the speed of the
            // point before it, so ComputeTimes does not divide by a zero end speed.
            path[0].progVel = 0;
            // A path with one point makes npath - 2 negative and throws here.
            path[npath - 1].progVel = path[npath - 2].progVel;	// Velocity reduced to last speed or zero
        }

        /// <summary>
        /// Computes Velocities, Acceleration and integrates time for the list of joints
        /// based on the next point vectors in cartesian space. The VEL, ACC and Time
        /// parameters of the path are changed by this function.
        /// </summary>
        /// <param name="path">Variable of type List</param>
        private void ComputeTimes(List<JointSetCart> path)
        {
            path[0].dist = 0;
            path[0].vel = 0;
            path[0].acc = 0;
            Vector3 lastVec = path[0].rs.mat.GetColumnVector(3); ;
            int npath = path.Count;
            Int64 t0 = 0;
            float dist = 0;
            float v1 = 0;
            // iterate over path and compute velocity, time and acceleration
            for (int i = 1; i < npath; i++)
            {
                Vector3 newVec = path[i].rs.mat.GetColumnVector(3);;
                dist = Vector3.Magnitude(newVec - lastVec);  // distance at previous speed and time delta
                t0 = path[i - 1].time;                  // previous time stamp
                // A point with progVel 0 gives an infinite or NaN time delta; the backward pass
                // leaves only path[0] at zero, and the loop never uses it.
                v1 = path[i].progVel / 1000.0f;              // current vel in meters / s
                // Example: 2 mm at 100 mm/s gives v1 0.1 and t 20 ms.
                var t = 1000 * (dist / v1);     // Time delta in msec, Distance [m] / Velocity [mm/s] * 1000 [ms]
                path[i].time = t0 + (Int64)t;    // Set new time delta
                path[i].dist = dist;
                path[i].vel = v1;
                
                lastVec = newVec;
            }
        }




        /// <summary>
        /// Inplace smoothing algoritm for corners in input path. Where two commands have been
        /// concatenated, a new bezier path is prepared of sufficient length. 
        /// May be changed in the future to use circular smoothing curves.
        /// Specified on number of points.
        /// </summary>
        /// <param name="path">List of Joint Points describing a full path</param>
        public void SmoothCorner(List<JointSetCart> path)
        {
            int i = 0;
            int j = 0;
            try
            {
                int numberOfCorners = this.cornerSmoothing.Count();
                if (numberOfCorners == 0)
                    return;

                // Factor to transform smoothing into points
                float factor = 100.0f;
                for (i = 0; i < numberOfCorners; i++)
                {

                    // With factor 100 the smoothness value is used directly as the half-width in
                    // points: 30 gives 30 points each side.
                    int smoothfactor = (int)(factor * cornerSmootingValue[i] / 100.0f);
                    // Calculate support points left (l), center (c) and right (r) of corner
                    int c = cornerSmoothing[i];
                    // The half-width is clipped so l stays at or above 0 and r inside the path.
                    if (smoothfactor > c)
                        smoothfactor = c;
                    if (smoothfactor > path.Count - c - 1)
                        smoothfactor = path.Count - c - 1;
                    if (smoothfactor == 0)
                        continue;
                    int l = c - smoothfactor;
                    int r = c + smoothfactor;
                    // Initialize Bezier curve. Convert Quaternions into Eulercurve -> convert back
                    // Velocites are left unchanged and taken to be the average of right and left
                    BezierCasteljau bez = new BezierCasteljau(4); // 3d + vel

                    float[] smoothpoint1 = new float[4] { path[l].rs.mat[0, 3], path[l].rs.mat[1, 3], path[l].rs.mat[2, 3], path[l].progVel };
                    bez.AddStartPoint(smoothpoint1);
                    // The middle control point keeps the corner position but takes the mean of the
                    // outer speeds, so the curve passes near the corner without dropping to its
                    // speed.
                    float[] smoothpoint2 = new float[4] {path[c].rs.mat[0, 3], path[c].rs.mat[1, 3], path[c].rs.mat[2, 3], (path[l].progVel + path[r].progVel) / 2.0f  };
                    bez.AddStartPoint(smoothpoint2);
                    float[] smoothpoint3 = new float[4] {path[r].rs.mat[0, 3], path[r].rs.mat[1, 3], path[r].rs.mat[2, 3], path[r].progVel};
                    bez.AddStartPoint(smoothpoint3);
                    // Points l through r, 2 * smoothfactor + 1 of them, are replaced in place; tt
                    // runs from 0 to 1 so the end points stay on the original path. A corner
                    // with smoothfactor 0 is skipped above.
                    int count = 2 * smoothfactor + 1; // New points between end and start corner
                    if (flagDebugOutput)
                    {
                        log.DebugFormat("PathGenerator SmoothCorner: l {0} c {1} r {2} - Cnt: {3}", l, c, r, count);
                        log.DebugFormat("Points {0} left: {1} {2} {3} Vel: {4}", l, 
                            smoothpoint1[0].ToString("0.0"), smoothpoint1[1].ToString("0.0"), smoothpoint1[2].ToString("0.0"),  smoothpoint1[3].ToString("0.0"));
                        log.DebugFormat("Points {0} cent: {1} {2} {3} Vel: {4}", c,
                            smoothpoint2[0].ToString("0.0"), smoothpoint2[1].ToString("0.0"), smoothpoint2[2].ToString("0.0"), smoothpoint2[3].ToString("0.0"));
                        log.DebugFormat("Points {0} righ: {1} {2} {3} Vel: {4}", r,
                            smoothpoint3[0].ToString("0.0"), smoothpoint3[1].ToString("0.0"), smoothpoint3[2].ToString("0.0"), smoothpoint3[3].ToString("0.0"));

                    }
                    // inplace replacement of points by interpolated values
                    float[] interp = new float[4];
                    for (j = 0; j < count; j++)
                    {

                        // Corners are smoothed in order on the same list, so overlapping windows
                        // read points already changed by the previous corner.
                        float tt = (float)j / (float)(count - 1);
                        interp = bez.Interpolate(tt);

                        // Replacement of XYZ in path
                        path[l + j].rs.mat[0, 3] = interp[0];
                        path[l + j].rs.mat[1, 3] = interp[1];
                        path[l + j].rs.mat[2, 3] = interp[2];
                        path[l + j].progVel = interp[3];

                        // We have changed the cartesian only and have to adjust the joints byy
                        // performing an inverse kinkemat computation.
                        double[] oldAxis = new double[9];
                        for (int k = 0; k < 9; k++) oldAxis[k] = path[l + j].joints[k];
                        kin.SetPosition(path[l + j].rs.mat, path[l + j].rs.axis);
                        kin.GetJoints(ref path[l + j].rs.axis);
                        for (int k = 0; k < 9; k++) path[l + j].joints[k] = (float)path[l + j].rs.axis[k];
                    }

                }

            }
            catch (Exception e)
            {
                throw new Exception("Error in Smooth Corner, Nr. " + i.ToString() + " " + e.Message);
            }
        }

        /// <summary>
        /// As of yet unused function for final deceleration of the robot.
        /// </summary>
        public void ComputeBrake()
        {

        }

        /// <summary>
        /// Dumps the current trajectory in a log file in the defined
        /// logging format.
        /// </summary>
        /// <param name="nm">Filename</param>
        /// <param name="path">List of Joint Points describing the path</param>
        private void PrintPath(string nm, List<JointSetCart> path)
        {
            int count = path.Count();
            // The file goes two directories above the working directory; the writer is not closed
            // if a write throws.
            var write = new System.IO.StreamWriter("../../"+nm);
            for (int i = 0; i < count; i++)
            {
                write.WriteLine(path[i].ToString());
            }
            write.Flush();
            write.Close();
        }


    }
}
