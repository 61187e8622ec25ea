/*
 * Turns a short queue of motion commands into joint positions sampled every cycleTime
 * microseconds, and answers position requests by time. A caller sets the start pose and first
 * command with SetFirstCmd, appends up to lookAhead commands with SetNextCmd, runs ComputePath
 * once, and then polls GetJointPosition with rising times. ComputePath slices each command into
 * path, solving cartesian poses through the shared kinematic, and records where one command meets
 * the next. With optimizing on, corners are blended; LimitForward and LimitBackward resample into
 * path2 and path3 to hold the first three joints to their acceleration limit; Turn restores time
 * order into path4 for playback.
 */
using DataTypes;
using Kinematic;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Pathgeneratorclass
    /// calls interpolators and smooth trajectory
    /// user gives setpoints and gets joints back in time
    /// </summary>
    abstract class PathGenerator
    {      
        // Logger instance
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Parameters
        public bool flagPathAvailable;
        /// <summary>
        /// Error caught while building the path. GetJointPosition rethrows it once the requested
        /// time reaches the end of the path, and SetFirstCmd clears it.
        /// </summary>
        public Exception exOnEndOfPath;
        /// <summary>
        /// Stamp of the last sample appended by ComputePath; it is reset to 0 on each call and
        /// grows by cycleTime per kept slice.
        /// </summary>
        public long currentTime;         // current time in program
        public int nrOfJoints = 9;   // use this as parameter, because different kinamatics handle different parameters number of joints
        public RobotKinematic kin;
        public bool flagDebugOutput;
        public bool flagDebugOutputFull;
        public int lookAhead = 10;   // how many commands ahead
        /// <summary>
        /// ComputePath overwrites this from the slicing setting in milliseconds, so 50 ms becomes
        /// 50000.
        /// </summary>
        public long cycleTime = 50000;// slicing time in usec 
        /// <summary>
        /// Per-joint limits start at 200 and are replaced by InitVelAcc. ComputePath sets
        /// maxAccProg from each command before asking for the scaled limits.
        /// </summary>
        public AccHandler accHandler = new AccHandler(200f, 2f);
        /// <summary>
        /// ComputePath reloads this from the blackboard. It decides whether playback reads the
        /// optimized path4 or the raw path.
        /// </summary>
        public bool flagOptimize =true;

        public PathGenerator()
        {
        }

        /// <summary>
        /// Initialize velocities and accelerations
        /// </summary>
        public virtual void InitVelAcc(double[] vel, double[] acc) { }
        // Get points
        public virtual int GetJointPosition(long t, ref double[] j, ref int origProgNr) { return 0; }
        // Set points
        public virtual void SetFirstCmd(Command cmd, RobotState startPos, int progNr, int successor) { }
        public virtual void SetNextCmd(Command cmd, int progNr, int successor) { }
        public virtual int ComputePath(RobotState cp) { return 0; }
        
        
        
    }
    

    /// <summary>
    /// Pathgeneratorclass 01 - Joint interpolation
    /// IPO uses joint position commands
    /// OPT corner smoothing and acceleration limitation
    /// </summary>
    class PathGenerator01Joint: PathGenerator
    {
        /// <summary>
        /// Command queue; progNr and successor are parallel arrays, and nrOfSetPoints counts the
        /// filled entries.
        /// </summary>
        private Command[] setPoints;

        private int[] endTimes;
        private int[] progNr;
        private int[] successor;
        private int nrOfSetPoints;
        /// <summary>
        /// Raw samples, where index k stands for time k * cycleTime; index 0 is the start pose.
        /// </summary>
        private List<JointSet> path;
        /// <summary>
        /// Forward-limited resampling of path, produced by LimitForward.
        /// </summary>
        private List<JointSet> path2;
        /// <summary>
        /// Backward-limited resampling of path2, stored from the last sample back to the first.
        /// </summary>
        private List<JointSet> path3;
        /// <summary>
        /// It is path3 reversed by Turn, so it is back in time order.
        /// </summary>
        private List<JointSet> path4;   // path with limited forward and backward acceleration

        private RobotState startPosition=new RobotState();
        /// <summary>
        /// Index in path at each junction between consecutive commands; cornerSmootingValue holds
        /// the matching smoothness percent at the same position.
        /// </summary>
        private List<int> cornerSmoothing = new List<int>();
        private List<float> cornerSmootingValue = new List<float>();

        
        /// <summary>
        /// Pathgenerator Joint
        /// </summary>
        public PathGenerator01Joint()
        {
            nrOfJoints = 9;
            flagPathAvailable = false;
            // Queue sizes start from lookAhead; SetFirstCmd resizes them when the interpolator has
            // set another lookAhead since.
            setPoints = new Command[lookAhead];
            endTimes = new int[lookAhead];
            progNr = new int[lookAhead];
            successor = new int[lookAhead];
            
        }

        /// <summary>
        /// initialize velocities and accelerations
        /// </summary>
        /// <param name="vel"></param>
        /// <param name="acc"></param>
        public override void InitVelAcc(double[] vel, double[] acc)
        {
            // Initialize velocities and accelerations in program status
            for (int i = acc.Length, j=0;j<i;j++)
            {
                // Only the first acc.Length joints are set, so an acc with more than nine entries
                // throws. Limits below 5 are raised to 5; for example, 2 becomes 5.
                accHandler.maxAccJoint[j] = (float)acc[j];
                if (accHandler.maxAccJoint[j] < 5f)
                {
                    accHandler.maxAccJoint[j] = 5f;
                }
            }
            // Joint 6 is set to 300 after the loop, whatever acc held for it.
            accHandler.maxAccJoint[6] = 300f;
        }


        


        /// <summary>
        /// Requests a position at time [microseconds]
        /// </summary>
        /// <param name="t"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public override int GetJointPosition(long t, ref double[] j, ref int origProgNr)
        {
            // j must hold at least nrOfJoints entries. Sampling past the end of the path yields
            // the last sample, because GetJointsAt clamps the time.
            JointSet js;
            if (flagOptimize)
            {
                js = GetJointsAt(t, path4);
                for (int i = 0; i < (nrOfJoints); i++)
                    j[i] = js.joints[i];
                origProgNr = js.originalProgNr;
                // Example: with 20 samples and a 50000 cycle, any t below 1000000 returns -1. At
                // or after that time, the stored error is thrown if there is one; otherwise the
                // successor of the last sample is returned.
                if (t < path4.Count() * cycleTime)
                    return -1;
                else
                {
                    if (exOnEndOfPath != null) throw exOnEndOfPath;
                    return js.successor;
                }
            }
            else
            {
                js = GetJointsAt(t, this.path);
                for (int i = 0; i < (nrOfJoints); i++)
                    j[i] = js.joints[i];
                origProgNr = js.originalProgNr;
                if (t < path.Count() * cycleTime)
                    return -1;
                else
                {
                    if (exOnEndOfPath != null) throw exOnEndOfPath;
                    return js.successor;
                }
            }
        }

        /// <summary>
        /// Set first set point
        /// </summary>
        public override void SetFirstCmd(Command cmd, RobotState startPos, int progNr, int successor)
        {
            // The path is marked unavailable until ComputePath finishes for the new queue.
            flagPathAvailable = false;
            if (setPoints.Length != lookAhead)
            {
                setPoints = new Command[lookAhead];
                endTimes = new int[lookAhead];
                this.progNr = new int[lookAhead];
                this.successor = new int[lookAhead];
            }
            setPoints[0] = cmd;
            this.progNr[0] = progNr;
            this.successor[0] = successor;
            // A failure from an earlier path must not surface during the new one.
            if (exOnEndOfPath != null) exOnEndOfPath = null;
            nrOfSetPoints = 1;
            startPosition = startPos;
            if (flagDebugOutput)
            {
                log.DebugFormat("FirstCmd set: {0}", setPoints[0].cmdType);
            }
        }

        ///// <summary>
        ///// Set subsequent set points
        ///// </summary>
        public override void SetNextCmd(Command cmd, int progNr, int successor)
        {
            // Commands past lookAhead are dropped and only logged, so the caller has no return
            // value to check.
            if (nrOfSetPoints < lookAhead)
            {
                setPoints[nrOfSetPoints] = cmd;
                this.progNr[nrOfSetPoints] = progNr;
                this.successor[nrOfSetPoints] = successor;
                nrOfSetPoints++;
                if (flagDebugOutput)
                {
                    log.DebugFormat("NextCmd set: {0}", setPoints[0].cmdType);
                }
            }
            else
            {
                log.ErrorFormat("Could not set Position, look-ahead is limited");
            }
        }


        /// <summary>
        /// ComputePath
        /// </summary>
        public override int ComputePath(RobotState cp)
        {
            int msec=0;
            flagPathAvailable = false;
            cornerSmoothing = new List<int>();
            cornerSmootingValue = new List<float>();
            DateTime aTimer = DateTime.Now;
            int pathCounter = 0;
            Vector3 posOld = new Vector3(0,0,0);
            Vector3 tcpPosNew = new Vector3(0, 0, 0);

            // Both settings are read fresh on every call, so a change on the blackboard takes
            // effect with the next computed path.
            flagOptimize = Blackboard.Instance.pathGeneratorFlagOptimize;
            cycleTime=(long)(1000.0*Blackboard.Instance.pathGeneratorSlicingMS);
            if (flagDebugOutput)
            {
                log.InfoFormat("PathGenerator::ComputePath: {0} ms Cycletime",cycleTime);
            }
            
            // Interpolation moves the shared kinematic model, so its joints are saved here and put
            // back after the path is built.
            RobotState backupRS = new RobotState();
            kin.GetJoints(ref backupRS.axis);
            try
            {
                accHandler.ResetAcc();
                currentTime = 0;
                path = new List<JointSet>();

                // Init start position
                // Robot kinematic has the latest position
                RobotState tempRS = new RobotState(startPosition);
                // The start sample carries the limits of the first command, e.g. 200 at 50 percent
                // gives 100 per joint.
                accHandler.maxAccProg = setPoints[0].accelerationPercent;
                path.Add(new JointSet(nrOfJoints, this.startPosition.axis, currentTime, cycleTime,
                    this.progNr[0], this.successor[0], accHandler.RequestAcc(0f)));
                // The slice is built in whole milliseconds, so any part of cycleTime below 1000
                // microseconds is dropped.
                TimeSpan timeSlice = new TimeSpan(0, 0, 0, 0, (int)( cycleTime / 1000));
                
                for (int i = 0; i < nrOfSetPoints; i++)
                {
                    Type type = setPoints[i].GetType();
                    accHandler.maxAccProg = setPoints[i].accelerationPercent;
                    if (flagDebugOutput)
                    {
                        log.DebugFormat("PathGenerator::ComputePath SetPoint {0}: Type {1}, Acc {2}, Smoothness {3}", i, type.Name, accHandler.maxAccProg, setPoints[i].smoothness);
                    }
                    int slicingReturn = -1;

                    //Interpolate according to movement type
                    if (setPoints[i].cmdType == CommandType.cmdTypeMotionJoint)
                    {
                        // Interpoaltion in joint space, if command contains several Points calculate all
                        while (slicingReturn == -1)
                        {
                            // Interpolate returning -1 means more slices remain; every slice adds
                            // one sample one cycleTime later than the one before.
                            slicingReturn = setPoints[i].Interpolate(timeSlice, 1f, ref tempRS, ReplayMode.Single);
                            // Forward kinematic keeps tempRS.mat in step with the joints, so a
                            // cartesian command that follows starts from the right pose.
                            kin.SetJoints(tempRS.axis,true);
                            kin.GetPosition(ref tempRS.mat);
                            if (this.flagDebugOutputFull)
                            {
                                log.DebugFormat("{0} {1} {2}", tempRS.axis[0], tempRS.axis[1], tempRS.axis[2]);
                            }
                            this.currentTime = this.currentTime + cycleTime;
                            path.Add(new JointSet(nrOfJoints, tempRS.axis, currentTime, cycleTime, 
                                this.progNr[i], this.successor[i], accHandler.RequestAcc(0f)));
                            pathCounter++;
                        }
                    }else
                    {
                        // Interpolation in cartesian space, if command contains severall points eliminate small glitches
                        // Interpoaltion 
                        kin.SetJoints(tempRS.axis,true);
                        kin.GetPosition(ref tempRS.mat);
                        while (slicingReturn == -1)
                        {
                            slicingReturn = setPoints[i].Interpolate(timeSlice, 1f, ref tempRS, ReplayMode.Single);
                            if (flagDebugOutputFull)
                            {
                                double aa = 0.0;
                                double bb = 0.0;
                                double cc = 0.0;
                                tempRS.mat.MatrixToABC(ref aa, ref bb, ref cc);
                            }
                            tcpPosNew=tempRS.mat.GetColumnVector(3);
                            // A slice whose tool point moved less than 0.001 from the last kept
                            // one is dropped. It adds no sample and does not advance currentTime,
                            // so near-still stretches are compressed out of the timed path. posOld
                            // starts at the origin.
                            if (Vector3.Magnitude(tcpPosNew-posOld)<0.001)
                            {
                                if (flagDebugOutputFull)
                                {
                                    log.InfoFormat(".................. Skipping posiiton................. ");
                                }
                            }
                            else
                            {
                                posOld=new Vector3(tcpPosNew);
                                // The pose goes to inverse kinematic together with the current
                                // joints, and GetJoints writes the solved joints back into
                                // tempRS.axis for the next slice.
                                kin.SetPosition(tempRS.mat, tempRS.axis);
                                kin.GetJoints(ref tempRS.axis);
                                this.currentTime = this.currentTime + cycleTime;
                                path.Add(new JointSet(nrOfJoints, tempRS.axis, currentTime, cycleTime, 
                                    this.progNr[i], this.successor[i],accHandler.RequestAcc(0f)));
                                pathCounter++;
                            }

                        }
                    }
                    // Corner smoothing?
                    if (i < nrOfSetPoints - 1)
                    {
                        cornerSmoothing.Add(pathCounter - 1);
                        cornerSmootingValue.Add(setPoints[i].smoothness);
                    }
                }


            }
            catch (Exception e)
            {
                // The error is kept, not thrown. The samples built so far stay in path,
                // optimization still runs on them, and playback throws the error at the end.
                exOnEndOfPath = e;
                string str = "(PathGen-IPO) " + e.Message;
                log.Error(str);
            }

            try
            {
                // The order matters: SmoothCorner edits path in place, LimitForward reads path,
                // LimitBackward reads path2, and Turn reads path3.
                if (flagOptimize)
                {
                    SmoothCorner(path);
                    LimitForward();
                    LimitBackward();
                    Turn();
                }
            }    
            catch (Exception e)
            {
                exOnEndOfPath = e;
                string str = "(PathGen-OPT) " + e.Message;
                log.Error(str);
                // The error is both stored and thrown, so ComputePath stops before the path is
                // marked available.
                throw new System.Exception(str);
            }

            flagPathAvailable = true;
            // This line is only reached when optimization did not throw; in the other case the
            // kinematic keeps the last interpolated joints.
            kin.SetJoints(backupRS.axis, false);
            
            // The return value is the wall-clock time spent building the path, in milliseconds.
            msec = (int)(DateTime.Now - aTimer).TotalMilliseconds;
            if (flagDebugOutput)
            {
                msec = (int)(DateTime.Now - aTimer).TotalMilliseconds;
                log.DebugFormat("PathGenerator01Joint with {0} points: {1}/{2} Iterations in {3} ms", nrOfSetPoints, pathCounter, this.path.Count(), msec);
            }
            return msec;
        }

        /// <summary>
        /// Smmoothing of sharp corners
        /// SmoothCorner
        ///                   i                    j         
        /// ps0---ps1---ps2---ps3---ps4---ps5---ps6---ps7---ps8
        ///            |  \        ^        /  |
        ///            |   a-------b-------c   |
        ///            |                       |
        ///            ----------Blend----------
        ///            
        /// set up new pathes on either side
        /// a= ps i -s
        /// b= ps i = ps j
        /// c= ps i +s
        /// 
        /// </summary>
        /// <param name="path"></param>
        public void SmoothCorner(List<JointSet> path)
        {
            int i=0;
            int j=0;
            try
            {
                int nrOfCorners = cornerSmoothing.Count();
                // Is there a corner?
                if (nrOfCorners == 0) return;
                float maxBlend = 50f;
                for (i = 0; i < nrOfCorners; i++)
                {
                //  s is a quarter of the points of the subinterval where we do smoothing
                    int s = (int)(maxBlend * cornerSmootingValue[i] / 100f);
                    int j0 = cornerSmoothing[i];
                    // The window is clamped so it fits inside the path. With j0 = 10, s = 20
                    // shrinks to 10, giving minIdx 0 and maxIdx 20; s = 0 changes nothing.
                    if (s > j0) s = j0;
                    if (s > path.Count - j0 - 1) s = path.Count - j0 - 1;
                    int minIdx, maxIdx;
                    minIdx = j0 - s;
                    maxIdx = j0 + s;
                    // The curve is built from the samples at the window start, at the corner and
                    // at the window end.
                    BezierCasteljau bez = new BezierCasteljau(nrOfJoints);
                //  Set the three points

                    bez.AddStartPoint(path[minIdx].joints);
                    bez.AddStartPoint(path[j0].joints);
                    bez.AddStartPoint(path[maxIdx].joints);
                //  Interpolate 
                //  The division is always by 2
                    int divSmooth = (int)(2 * s);
                    for (j = 0; j < divSmooth; j++)
                    {
                        float jPos = j / (float)divSmooth;
                        // Samples minIdx to maxIdx - 1 get new joint arrays from the curve, while
                        // their times and program numbers stay. Corners are done in order, so a
                        // blend can read samples that an overlapping earlier blend has already
                        // changed.
                        path[minIdx + j].joints = bez.Interpolate(jPos);
                    }
                }
            }
            catch (Exception e)
            {
                throw new System.Exception("Error in Smooth Corner, Nr. " + i.ToString() + " " + e.Message);
            }
        }

       /// <summary>
       /// Turn result
       /// </summary>
        public void Turn()
        {
            // The samples themselves are shared with path3, not copied.
            path4 = new List<JointSet>();
            for (int i=path3.Count,j=0; j<i; j++)
            {
                path4.Add(path3[i-1-j]);
            }
        }
        

        // Limit Speed and acceleration
        //
        // delta-t .. cycle time in usec
        // page.In blackboard
        //
        // v2=v1+delta-t * a1
        // a1=delta v/delta-t
        //
        // v1=(path[i+1] .... path[i] ) / delta-t ... joint speed at path[i]
        // v0=(path[i] ... path[i-1] ) / (delta-t) ... joint speed at [i-1]
        //
        // a1=((path[i+1] .... path[i] ) - (path[i] ... path[i-1]))/(delta-t delta-t)
        //
        // a1_max .. 200 * (pageMaxAcc/100);    j
        // 
        // a1 less or equal to a1_max
        //
        // ND-t> (((path[i+1] .... path[i] ) /  (path[i] ... path[i-1]))/200)-1
        // 
        // a = ((path[2] -path[1]) - (path[1] - path[0]) / delta-t^2
        // v0 v1 a0 a1
        //

        /// <summary>
        /// Get end time of sequnce
        /// v1=v0+delta-t * a0
        /// v2=v1+delta-t * a1
        /// 
        /// delta-antegt = cycle-time *1000
        /// path[i+1] ... path[i] /delta-antegt = v1
        /// 
        /// path[i] ... path[i-1] / delta-antegt = v0
        /// 
        /// a0=v1-v0 /delta-antegt
        /// </summary>
        public void LimitForward()
        {
            long t = 0;
            long tend = 0;
            int counter = 0;
            try
            {
                path2 = new List<JointSet>();
                t = 0;
                // Holds the cycle in seconds, e.g. 50000 gives 0.05.
                float delta_t_to_ms = cycleTime/1000000f;
                // Time of the last raw sample; that sample is appended separately after the loop.
                tend = (path.Count() - 1)*cycleTime;
                path2.Add(new JointSet(path[0]));
                JointSet setPoint;

            // starting point   
                int i = 1;
                // The first output sample is treated as standing still.
                for (int j = 0; j < 9; j++) path2[0].jointVelocities[j] = 0;
                // Output samples are taken one cycleTime apart, while t walks source time.
                // Shortening the step in source time therefore slows the motion in the output.
                while (t + cycleTime < tend)
                {
                  //  Time jumps in cycle time ticks
                    setPoint = GetJointsAt(t + cycleTime, path);
                    // The loop is capped at 5000 iterations, so a result needing more samples, or
                    // a step that stops advancing t, ends with this exception.
                    if (counter < 5000) counter++;
                    else
                    {
                        log.Error("LimitForward stalled...");
                        throw new System.Exception("Reason: stalled at i=" + counter.ToString());
                    }
                    // Velocity and acceleration are taken against the last output sample, not the
                    // last source sample.
                    ComputeAcceleration(ref setPoint, path2[i - 1]);
                    bool hit = false;
                    float factor = 1f;
                    for (int j = 0; j < nrOfJoints; j++)
                    {
                        // if that outer joints should have a > 0 but actually a < 0 set flag for accerleration violation 
                        // only limit inner joints
                        if (j < 3) // Only limit inner joints
                        {
                            // Only joints 0 to 2 are checked, and only when acceleration and
                            // velocity share a strict sign, i.e. the joint is speeding up.
                            if ((setPoint.jointAccelerations[j] <= 0 && setPoint.jointVelocities[j] >= 0)||
                                (setPoint.jointAccelerations[j] >= 0 && setPoint.jointVelocities[j] <= 0))
                                { }//accdeleration violation do nothing, kinematic will be reversed
                            else if (!(Math.Abs(setPoint.jointAccelerations[j]) < setPoint.progAccel[j]))
                            {
                                // The allowed velocity is the previous velocity plus the limit
                                // times the cycle, divided by the velocity found. Example:
                                // previous 100, limit 100 and cycle 0.05 give 105; against 200,
                                // factor is 0.525.
                                float v1 = setPoint.jointVelocities[j];
                            //  Another formula, care of sign!
                                float diff_t_to_ms2 = Math.Abs(path2[i - 1].jointVelocities[j] + 
                                    Math.Sign(setPoint.jointAccelerations[j]) * setPoint.progAccel[j] * delta_t_to_ms)/Math.Abs(v1);
                                hit = true;
                                // A ratio above 1 becomes 1/factor, which is at least 1, so it
                                // never lowers factor; the slowest joint sets the step.
                                if (diff_t_to_ms2 > 1) diff_t_to_ms2 = 1f / factor;
                                if (diff_t_to_ms2 < factor) factor = diff_t_to_ms2;
                            }
                        }
                    }
                    if (hit == false)
                    {
                        t = t + cycleTime;
                        this.path2.Add(setPoint);
                        i++;
                    }
                    else
                    {
                        // With factor 0.525 and a 50000 cycle, t advances 26250 instead, and the
                        // source is sampled again at that time.
                        t = t + (long)(factor * cycleTime);
                        setPoint = GetJointsAt(t, path);
                        ComputeAcceleration(ref setPoint, path2[i - 1]);
                        this.path2.Add(setPoint);
                        i++;
                    }
                }
                // The final raw sample is appended as is, so the result ends exactly at the target
                // pose.
                this.path2.Add(path.Last());
            }
            catch (Exception e)
            {
                throw new System.Exception("Error in LimitForward, Time " + t.ToString() + " / " + tend.ToString()+" "+e.Message);
            }
        }
         
        /// <summary>
        /// Limit acceleration backwards along the path
        /// </summary>
        public  void LimitBackward()
        {
            long t = 0;
            long tend = 0;
            try
            {
                path3 = new List<JointSet>();
                t = 0;
                float delta_t_to_ms = cycleTime / 1000000f;
                int maxIdx = path2.Count - 1;
                tend =(path2.Count - 1) * cycleTime;
                // Starts from a copy of the last forward-limited sample, treated as standing
                // still.
                path3.Add(new JointSet(path2[maxIdx]));

                JointSet setPoint;
                int i = 1;
   
                for (int j = 0; j < nrOfJoints; j++) path3[0].jointVelocities[j] = 0;
                while (t + cycleTime < tend)
                { 
                    // tNew walks path2 from its end toward its start, so each output sample lies
                    // earlier in time than the one before it. Braking toward the end shows up here
                    // as speeding up, and the same rule as in LimitForward limits it.
                    long tNew=tend-(t + cycleTime);
                    if (tNew < 0)
                    {
                        log.ErrorFormat("neg Time *********** {0}", tNew);
                        tNew = 0;
                    }
                    setPoint = GetJointsAt(tNew, path2);
                    ComputeAcceleration(ref setPoint, path3[i - 1]);
                    bool hit = false;
                    float factor = 1f;
                    for (int j = 0; j < nrOfJoints; j++)
                    {
                        // if that outher joints should have a > 0 but actually a < 0 set flag for accerleration violation 
                        // only limit inner joints
                        if (j < 3) // Only limit inner joints
                        {
                            if ((setPoint.jointAccelerations[j] <= 0 && setPoint.jointVelocities[j] >= 0) ||
                                (setPoint.jointAccelerations[j] >= 0 && setPoint.jointVelocities[j] <= 0))
                            { }//accdeleration violation do nothing, kinematic will be reversed
                            else if (!(Math.Abs(setPoint.jointAccelerations[j]) < setPoint.progAccel[j]))
                            {
                                float ve = setPoint.jointVelocities[j];
                                float diff_t_to_ms2 = Math.Abs(path3[i - 1].jointVelocities[j]
                                        + Math.Sign(setPoint.jointAccelerations[j])* setPoint.progAccel[j] * delta_t_to_ms) / Math.Abs(ve);
                                // A joint with zero velocity that already matches the previous one
                                // gives 0/0; that NaN is skipped so it cannot set factor.
                                if (!float.IsNaN(diff_t_to_ms2))
                                {
                                    hit = true;
                                    if (diff_t_to_ms2 > 1) diff_t_to_ms2 = 1f / factor;
                                    if (diff_t_to_ms2 < factor) factor = diff_t_to_ms2;
                                }
                            }
                        }
                    }
                    if (hit == false)
                    {
                        t = t + cycleTime;
                        this.path3.Add(setPoint);
                        i++;
                    }
                    else
                    {
                        t = t + (long)(factor * cycleTime);
                        // The source time is clamped at 0, so the last step never samples before
                        // the start.
                        setPoint = GetJointsAt(Math.Max(0,tend - t), path2);
                        ComputeAcceleration(ref setPoint, path3[i - 1]);
                        this.path3.Add(setPoint);
                        i++;
                    }
                } 
                // The first source sample is appended as is, so the limited path starts exactly
                // at the start pose.
                this.path3.Add(path2[0]);
             }
            catch (Exception e)
            {
                throw new System.Exception("Error in LimitBackward, Time " + t.ToString() + " / " + tend.ToString() + " " + e.Message);
            }
        }   
        
        /// <summary>
        /// Compute velocity and acceleration from prev and current set point
        /// a1=((path[i+1] .... path[i] ) - (path[i] ... path[i-1]))/(delta-t delta-t)
        /// </summary>
        /// <param name="curr"></param>
        /// <param name="before"></param>
        public void ComputeAcceleration(ref JointSet curr, JointSet before)
        {
            // Example: a 50000 cycle gives 20. A joint that moved 0.5 gets velocity 10, and with a
            // previous velocity of 4 its acceleration is (10 - 4) * 20 = 120.
            float cycleTime_to_s = 1000000f / cycleTime;
            curr.maxAccel = 0f;
            curr.jointWithMaxAccel = 0;
            for (int i = 0; i < nrOfJoints; i++)
            {
                float v = (curr.joints[i] - before.joints[i]) *
                    cycleTime_to_s;
                curr.jointVelocities[i] = v;

                // a1=((path[i+1] .... path[i] ) - (path[i] ... path[i-1]))/(delta-t delta-t)
                float a = ((curr.jointVelocities[i] - before.jointVelocities[i]) * cycleTime_to_s);


                curr.jointAccelerations[i] = a;
                // The joint with the largest magnitude wins, and its signed value is kept.
                if (Math.Abs(a) > Math.Abs(curr.maxAccel))
                {

                    curr.maxAccel = a;
                    curr.jointWithMaxAccel = i;
                }
            }
        }

        /// <summary>
        /// Compute velocity and acceleration for a list of joint sets
        /// </summary>
        /// <param name="path"></param>
        public void ComputeAcceleration(List<JointSet> path)
        {
            float v = 0.0f;
            float a = 0.0f;
            int nr = path.Count();
            float cycleTime_to_s = 1000000f / cycleTime;
            float maxAcc=0.0F;
            int maxIdx=0;
            // The first sample is given zero velocity and acceleration, so differences start from
            // rest.
            for (int j = 0; j < nrOfJoints; j++)
            {
                path[0].jointVelocities[j] = 0;
                path[0].jointAccelerations[j] = 0;
            }
            for (int i = 1; i < nr; i++)
            {
                maxAcc = 0f;
                maxIdx = -1;
                for (int j = 0; j < nrOfJoints; j++)
                {
                    // v1=(path[i+1] ... path[i] ) / delta-t = 
                    v = (path[i].joints[j] - path[i - 1].joints[j]) * cycleTime_to_s;
                    path[i].jointVelocities[j] = v;
                    // a1=((path[i+1] .... path[i] ) - (path[i] ... path[i-1]))/(delta-t delta-t)
                    a = ((path[i].jointVelocities[j] - path[i - 1].jointVelocities[j]) * cycleTime_to_s);
                    path[i].jointAccelerations[j] = a;
                    // Unlike the single-sample version, only positive accelerations are compared
                    // here. A sample without any has maxAccel 0 and jointWithMaxAccel -1.
                    if (a > maxAcc)
                    {
                        maxAcc = a;
                        maxIdx = j;
                    }
                }
                path[i].maxAccel = maxAcc;
                path[i].jointWithMaxAccel = maxIdx;
            }
        }

        ///// <summary>
        ///// Compute Velocity profile by stopping after last point
        ///// </summary>
        public void ComputeBrake()
        {
        }

        #region Utilities
        /// <summary>
        /// Gets the Joint values at time [t]
        /// </summary>
        /// <param name="t"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private JointSet GetJointsAt(long t, List<JointSet> path)
        {
            JointSet js = new JointSet(nrOfJoints);
            try
            {
                // Example: with a 50000 cycle, t = 125000 gives idx 2 and ratio 0.5, halfway
                // between path[2] and path[3].
                int idx = (int)(t / cycleTime);
                float timeRatio = (float)(t % cycleTime) / cycleTime;
                // At or past the last sample time, a copy of the last sample is returned. An empty
                // path indexes -1 and ends in the wrapped exception below.
                if (t >= (path.Count() - 1) * cycleTime)
                {
                    return new JointSet(path[path.Count()-1]);
                }
                if (idx == path.Count() - 1)
                {
                    js=new JointSet(path[idx]);
                }
                else
                {

                    js = new JointSet(nrOfJoints);
                    for (int i = 0; i < nrOfJoints; i++)
                    {
                        // Only positions are blended; velocities and accelerations of the result
                        // stay zero.
                        js.joints[i] = (1 - timeRatio) * path[idx].joints[i] + timeRatio * path[idx + 1].joints[i];
                        if (float.IsNaN(js.joints[i])) log.Error("NAN");
                    }
                    // Program numbers and limits come from the earlier sample idx.
                    js.originalProgNr =  path[idx].originalProgNr;
                    js.successor = path[idx].successor;
                    // The result shares this array with path[idx] instead of holding its own copy.
                    js.progAccel = path[idx].progAccel;
                }
            }
            catch (Exception e)
            {
                throw new System.Exception("Error in GetJointsAt:  " + t.ToString() + " " + e.Message);
            }
            return js;

        }
        private void PrintPath(string nm, List<JointSet> path)
        {
            // The file is created two directory levels above the working directory and replaced if
            // it exists. Each sample becomes one line through JointSet.ToString.
            StreamWriter nwX = new StreamWriter("../../" + nm);
            for (int i = path.Count(), j = 0; j < i; j++)
            {
                nwX.WriteLine(path[j].ToString());
            }
            nwX.Flush();
            nwX.Close();
        }
        #endregion Utilities
    }
}
