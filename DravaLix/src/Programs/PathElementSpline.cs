/*
 * Moves a robot pose along a Bezier curve built from three or four robot states. Tool position,
 * the X and Z axes of the orientation and the three extra axes each get their own de Casteljau
 * curve, and all four share one parameter t. InitSpline fills the control points.
 * PrepareAcceleration then samples the position curve into numTable, which maps t to elapsed time
 * and travelled distance while speed blends from velStart to velEnd, and sets duration.
 * GetPosition inverts that table for a time on the path, evaluates every curve at the found t and
 * rebuilds an orthonormal frame, so PrepareAcceleration must run before GetPosition, IsTimeInRange
 * or GetDuration.
 */
using System;
using System.Linq;

using log4net;
using DataTypes;

using DravaLix;

namespace Programs
{
    class PathElementSpline : PathElementSplineBase
    {
        /// <summary>
        /// Control points for position, taken from column 3 (the translation) of each state's
        /// matrix.
        /// </summary>
        public Vector3 splineStart, spline1, spline2, splineEnd;
        /// <summary>
        /// Control points for the orientation X axis, from column 0 of each state's matrix; the
        /// interpolated vectors are re-normalised in GetPosition.
        /// </summary>
        public Vector3 oriXStart, oriX1, oriX2, oriXEnd;
        /// <summary>
        /// Control points for the orientation Z axis, from column 2; Y is never stored and is
        /// rebuilt from X and Z.
        /// </summary>
        public Vector3 oriZStart, oriZ1, oriZ2, oriZEnd;
        /// <summary>
        /// Control points for the extra axes, packed from axis[6], axis[7] and axis[8] of each
        /// state.
        /// </summary>
        public Vector3 extStart, ext1, ext2, extEnd;

        /// <summary>
        /// GetPosition evaluates these four curves at the same parameter, which keeps position,
        /// orientation and extra axes in step along the path.
        /// </summary>
        private readonly BezierCasteljau splinePos = new BezierCasteljau(3);
        private readonly BezierCasteljau splineOriX = new BezierCasteljau(3);
        private readonly BezierCasteljau splineOriZ = new BezierCasteljau(3);
        private readonly BezierCasteljau splineExt = new BezierCasteljau(3);

        /// <summary>
        /// Both defaults are replaced by PrepareAcceleration through CreateLookUpTable; until then
        /// IsTimeInRange treats the path as lasting 1 time unit.
        /// </summary>
        private float length = 50;
        private float duration = 1;


        public PathElementSpline()
            : base()
        {
            type = "Spline";
        }

        public PathElementSpline(int cmdNr, int succ)
            : base()
        {
            type = "Spline";
            this.cmdNr = cmdNr;
            this.successor = succ;
        }

        /// <summary>
        /// Three states give three control points per curve, so each curve is quadratic and passes
        /// through p0 and p2 but only bends toward p1. The acc arguments are not read here.
        /// </summary>
        public override void InitSpline(RobotState p0, RobotState p1, RobotState p2, float velMms, float velStart, float velEnd, float acc, float accStart, float accEnd)
        {
            splineStart = new Vector3(p0.mat.GetColumnVector(3));
            oriXStart = new Vector3(p0.mat.GetColumnVector(0));
            oriZStart = new Vector3(p0.mat.GetColumnVector(2));

            spline1 = new Vector3(p1.mat.GetColumnVector(3));
            oriX1 = new Vector3(p1.mat.GetColumnVector(0));
            oriZ1 = new Vector3(p1.mat.GetColumnVector(2));

            splineEnd = new Vector3(p2.mat.GetColumnVector(3));
            oriXEnd = new Vector3(p2.mat.GetColumnVector(0));
            oriZEnd = new Vector3(p2.mat.GetColumnVector(2));

            extStart = new Vector3(p0.axis[6], p0.axis[7], p0.axis[8]);
            ext1 = new Vector3(p1.axis[6], p1.axis[7], p1.axis[8]);
            extEnd = new Vector3(p2.axis[6], p2.axis[7], p2.axis[8]);
            this.velSetPoint = velMms;
            this.velStart = velStart;
            this.velEnd = velEnd;

            this.splinePos.AddStartPoint(splineStart.ToFloatArray());
            this.splinePos.AddStartPoint(spline1.ToFloatArray());
            this.splinePos.AddStartPoint(splineEnd.ToFloatArray());

            this.splineOriX.AddStartPoint(oriXStart.ToFloatArray());
            this.splineOriX.AddStartPoint(oriX1.ToFloatArray());
            this.splineOriX.AddStartPoint(oriXEnd.ToFloatArray());

            this.splineOriZ.AddStartPoint(oriZStart.ToFloatArray());
            this.splineOriZ.AddStartPoint(oriZ1.ToFloatArray());
            this.splineOriZ.AddStartPoint(oriZEnd.ToFloatArray());

            this.splineExt.AddStartPoint(extStart.ToFloatArray());
            this.splineExt.AddStartPoint(ext1.ToFloatArray());
            this.splineExt.AddStartPoint(extEnd.ToFloatArray());
        }

        public void InitSpline(RobotState p0, RobotState p1, RobotState p2, RobotState p3, float velMms, float velStart, float velEnd, float acc, float accStart, float accEnd)
        {
            splineStart = new Vector3(p0.mat.GetColumnVector(3));
            oriXStart = new Vector3(p0.mat.GetColumnVector(0));
            oriZStart = new Vector3(p0.mat.GetColumnVector(2));

            spline1 = new Vector3(p1.mat.GetColumnVector(3));
            oriX1 = new Vector3(p1.mat.GetColumnVector(0));
            oriZ1 = new Vector3(p1.mat.GetColumnVector(2));

            spline2 = new Vector3(p2.mat.GetColumnVector(3));
            oriX2 = new Vector3(p2.mat.GetColumnVector(0));
            oriZ2 = new Vector3(p2.mat.GetColumnVector(2));

            splineEnd = new Vector3(p3.mat.GetColumnVector(3));
            oriXEnd = new Vector3(p3.mat.GetColumnVector(0));
            oriZEnd = new Vector3(p3.mat.GetColumnVector(2));

            extStart = new Vector3(p0.axis[6], p0.axis[7], p0.axis[8]);
            ext1 = new Vector3(p1.axis[6], p1.axis[7], p1.axis[8]);
            ext2 = new Vector3(p2.axis[6], p2.axis[7], p2.axis[8]);
            extEnd = new Vector3(p3.axis[6], p3.axis[7], p3.axis[8]);
            this.velSetPoint = velMms;
            this.velStart = velStart;
            this.velEnd = velEnd;

            // Four control points make the position curve cubic; orientation and extra axes below
            // use the same four points.
            this.splinePos.AddStartPoint(splineStart.ToFloatArray());
            this.splinePos.AddStartPoint(spline1.ToFloatArray());
            this.splinePos.AddStartPoint(spline2.ToFloatArray());
            this.splinePos.AddStartPoint(splineEnd.ToFloatArray());

            this.splineOriX.AddStartPoint(oriXStart.ToFloatArray());
            this.splineOriX.AddStartPoint(oriX1.ToFloatArray());
            this.splineOriX.AddStartPoint(oriX2.ToFloatArray());
            this.splineOriX.AddStartPoint(oriXEnd.ToFloatArray());

            this.splineOriZ.AddStartPoint(oriZStart.ToFloatArray());
            this.splineOriZ.AddStartPoint(oriZ1.ToFloatArray());
            this.splineOriZ.AddStartPoint(oriZ2.ToFloatArray());
            this.splineOriZ.AddStartPoint(oriZEnd.ToFloatArray());

            this.splineExt.AddStartPoint(extStart.ToFloatArray());
            this.splineExt.AddStartPoint(ext1.ToFloatArray());
            this.splineExt.AddStartPoint(ext2.ToFloatArray());
            this.splineExt.AddStartPoint(extEnd.ToFloatArray());
        }


        /// <summary>
        /// Must run after InitSpline; it rebuilds numTable and overwrites duration and length with
        /// the sampled totals.
        /// </summary>
        public override void PrepareAcceleration()
        {
            if (flagDebugOutput)
            {
                log.Debug("");
                log.DebugFormat("Spline Start {0}  --  Mid {1}  --  End {2}", splineStart, spline1, splineEnd);
                log.DebugFormat("Spline veloc {0}  --  Mid {1}  --  End {2}", velStart, velSetPoint, velEnd);
                log.Debug("");
            }

            CreateLookUpTable(100, ref duration, ref length);
        }

        /// <summary>
        /// Walks the position curve in fixed time steps of deltaTime, advancing t by the arc length
        /// the current speed covers, and records (t, time, dist) before each step plus one final
        /// entry once t reaches 1. The totals are returned through the ref parameters.
        /// </summary>
        private void CreateLookUpTable(int cntSamples, ref float durationComplete, ref float distance)
        {
            // Holds the last point returned by ProceedCart and is used only for logging, so the
            // first logged entry shows zeros.
            float[] sample = new float[9];  // pos, angles and axes
            double deltaTime = 5;
            double t = 0;
            double dur = 0;
            double dist = 0;
            double speed = 0;
            int cnt = 0;

            if (flagDebugOutputDetails)
            {
                log.DebugFormat("");
                log.DebugFormat("CreateCARTLookUpTable", cntSamples);
            }
            // Clearing first makes a repeated call rebuild the table instead of appending to it.
            numTable.Clear();
            while (t < 1.0)
            {
                TableElem newElem = new TableElem { t = (float)t, time = (float)dur, dist = (float)dist };
                numTable.Add(newElem);

                if (flagDebugOutputDetails)
                {
                    log.DebugFormat("TableEntry {0}:  t={1}  vel={2}  dur={3}  dist={4}  pos=({5}, {6}, {7})", 
                        cnt, 
                        t.ToString("0.000"), 
                        speed.ToString("0.00"), 
                        dur.ToString("0.00"), 
                        dist.ToString("0.00"),
                        sample[0].ToString("0.00"), 
                        sample[1].ToString("0.00"), 
                        sample[2].ToString("0.00"));
                }

                // Speed depends on t, not on elapsed time, so it ramps linearly over the curve
                // parameter.
                speed = GetVelOnSpline(t);
                // Arc length wanted for this step: with speed 200 and deltaTime 5 this is
                // 5*200/1000 = 1.0.
                double arcCmd = deltaTime * speed / 1000; 
                // ProceedCart receives this by ref and may change it, so arcCmd keeps the
                // requested length for the time scaling below.
                double arcProp = arcCmd;
                sample = splinePos.ProceedCart(ref t, ref arcProp, 1e-4);

                double time = 0;
                // Scales the step time to the share of the requested arc actually travelled, e.g.
                // arcProp 0.4 of arcCmd 1.0 gives 2 instead of 5. The guard avoids dividing by
                // zero when the speed is 0.
                if (arcCmd > 0)
                    time = deltaTime * arcProp / arcCmd;

                cnt++;

                dur += time;
                dist += arcProp;
                // A zero-length step still moves t forward by 1e-4, so the loop ends even at zero
                // speed, for example at t = 0 with velStart 0.
                if (arcProp == 0)
                    t += 1e-4;
            }
            
            {
                // Closing entry at t >= 1 holding the full duration and distance, so GetPosition
                // can interpolate up to the end of the curve.
                TableElem newElem = new TableElem { t = (float)t, time = (float)dur, dist = (float)dist };
                numTable.Add(newElem);
                if (flagDebugOutputDetails)
                {
                    log.DebugFormat("TableEntry {0}:  t={1}  vel={2}  dur={3}  dist={4}  pos=({5}, {6}, {7})",
                        cnt,
                        t.ToString("0.000"),
                        speed.ToString("0.00"),
                        dur.ToString("0.00"),
                        dist.ToString("0.00"),
                        sample[0].ToString("0.00"),
                        sample[1].ToString("0.00"),
                        sample[2].ToString("0.00"));
                }
            }

            durationComplete = (float)dur;
            distance = (float)dist;

            if (flagDebugOutput)
                log.DebugFormat("SplineCART: Table with {0} entries created", numTable.Count());
            if (flagDebugOutputDetails)
            {
                log.DebugFormat("");
            }
        }

        /// <summary>
        /// Linear blend in t, e.g. velStart 100, velEnd 300, t 0.25 gives 150; any t past 1 gives
        /// velEnd.
        /// </summary>
        private double GetVelOnSpline(double t)
        {
            if (t > 1.0)
                return velEnd;
            else
                return ((1.0 - t) * velStart + t * velEnd);
        }


        /// <summary>
        /// Maps a time on the path to a curve parameter by linear search in numTable, then
        /// interpolates linearly between neighbouring entries.
        /// </summary>
        public override GetPositionResult GetPosition(float tonpath, ref RobotState pos)
        {
            bool insideRange = this.IsTimeInRange(tonpath);
            int numOfInterval = numTable.Count;
            int i;
            // After the loop i is the first entry whose time exceeds tonpath, or numTable.Count if
            // none does.
            for (i = 0; i < numOfInterval; i++)
            {
                if (numTable[i].time > tonpath)
                    break;
            }

            float actT;
            if (insideRange && (i < numTable.Count))
            {
                if (i > 0)
                {
                    float f_i = numTable[i].time;
                    float f_i_1 = numTable[i - 1].time;
                    float deltaTime = f_i - f_i_1;
                    if (deltaTime > 0)
                    {
                        // Fraction of the interval already elapsed, e.g. entries (t 0.10, time 20)
                        // and (t 0.12, time 25) with tonpath 22 give relTime 0.4 and actT 0.108.
                        float relTime = (tonpath - f_i_1) / deltaTime;

                        float t_i = numTable[i].t;
                        float t_i_1 = numTable[i - 1].t;
                        actT = (1 - relTime) * t_i_1 + relTime * t_i;
                    }
                    else
                        actT = numTable[i].t;
                }
                else
                    actT = 0;
            }
            else
                actT = 1;

            float[] pvect = this.splinePos.Interpolate(actT);
            pos.mat.SetColumnVector(3, new Vector3(pvect));
            float[] oriXvec = this.splineOriX.Interpolate(actT);
            float[] oriZvec = this.splineOriZ.Interpolate(actT);
            float[] extvec = this.splineExt.Interpolate(actT);

            // Blended axis vectors are neither unit length nor perpendicular. Normalising, taking
            // Y = Z x X and then X = Y x Z gives a right-handed orthonormal frame that keeps the
            // interpolated Z direction.
            Vector3 oriX = new Vector3(oriXvec);
            Vector3 oriZ = new Vector3(oriZvec);
            oriX.Normalize();
            oriZ.Normalize();
            Vector3 oriY = DataTypes.Vector3.Cross(oriZ, oriX);
            oriY.Normalize();
            oriX = DataTypes.Vector3.Cross(oriY, oriZ);
            oriX.Normalize();

            pos.mat.SetColumnVector(0, oriX);
            pos.mat.SetColumnVector(1, oriY);
            pos.mat.SetColumnVector(2, oriZ);
            // Refreshes A, B and C from the matrix just built so the angles match the new
            // orientation columns.
            pos.mat.GetABCDeg(out pos.A, out pos.B, out pos.C);
            pos.axis[6] = extvec[0];
            pos.axis[7] = extvec[1];
            pos.axis[8] = extvec[2];

            if (flagDebugOutputDetails)
            {
                log.DebugFormat("SplineCart at {0}:  pos=({1}, {2}, {3})", 
                    tonpath.ToString("0.00"), 
                    pos.mat[0, 3].ToString("0.00"),
                    pos.mat[1, 3].ToString("0.00"), 
                    pos.mat[2, 3].ToString("0.00"));
            }

            // EndReached is returned for every time outside [0, duration), while the pose is still
            // set to the end of the curve.
            if (insideRange)
                return GetPositionResult.EndNotReached;
            else
                return GetPositionResult.EndReached;
        }

        /// <summary>
        /// Reports the larger of the start and end speeds, the peak of the linear ramp used in the
        /// table.
        /// </summary>
        public override float GetVel()
        {
            return (float)Math.Max(this.velStart, this.velEnd);
        }

        /// <summary>
        /// Valid only after PrepareAcceleration; before that it returns the default of 1.
        /// </summary>
        public override float GetDuration()
        {
            return duration;
        }

        /// <summary>
        /// The range is half-open, so tonpath equal to duration already counts as outside and makes
        /// GetPosition report EndReached.
        /// </summary>
        public override bool IsTimeInRange(float tonpath)
        {
            if ((tonpath >= 0) && (tonpath < this.duration))
                return true;
            return false;
        }


        /// <summary>
        /// Only the four-point InitSpline assigns spline2, so only then does a second inner point
        /// appear in the text.
        /// </summary>
        public override string ToString()
        {
            string res = "PathElementSpline from " + this.splineStart.ToString() + " via " + this.spline1.ToString();
            if (this.spline2 != null)
                res += " and " + this.spline2.ToString();
            res += " to " + this.splineEnd.ToString();
            return res;
        }
    }
}
