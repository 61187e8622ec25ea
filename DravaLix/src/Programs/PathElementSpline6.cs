/*
 * Moves nine joint axes along a Bezier curve built from three robot states, with timing derived
 * from start and end joint speeds. The intended call order is InitSpline to add the control
 * points, then PrepareAcceleration, and then GetPosition and GetDuration while the path runs.
 * PrepareAcceleration scales each joint's entry and exit speed to its share of the motion. It then
 * steps along the curve in 5 ms units to build a table of curve parameter, elapsed time and
 * distance. GetPosition interpolates in that table to turn path time into a curve parameter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Diagnostics;

namespace Programs
{
    class PathElementSpline6 : PathElementSplineBase
    {
        public DataTypes.VectorN spline0, spline1, spline2;
        /// <summary>
        /// Nine-dimensional curve; the three points added in InitSpline are its control points.
        /// </summary>
        readonly DataTypes.BezierCasteljau spline = new DataTypes.BezierCasteljau(9);
        readonly float[] velJoint0 = new float[9];
        readonly float[] velJoint1 = new float[9];
        readonly float[] velJoint2 = new float[9];
        readonly float[] velJointsDelta = new float[9];
        double length = 50;
        double duration = 1;
        double velIn, velOut;
        int masterJoint = 0;

        public PathElementSpline6()
        {
            type = "Spline";
        }

        public PathElementSpline6(int cmdNr, int succ)
        {
            type = "Spline";
            this.cmdNr = cmdNr;
            successor = succ;
        }

        /// <summary>
        /// Only vel, velStart and velEnd are stored; velStart and velEnd are fractions applied to
        /// each joint's maximum velocity.
        /// </summary>
        public override void InitSpline(DataTypes.RobotState p0, DataTypes.RobotState p1, DataTypes.RobotState p2 ,
                                        float vel, float velStart, float velEnd, float acc, float accStart, float accEnd)
        {
            spline0 = new DataTypes.VectorN(9, p0.axis);
            spline.AddStartPoint(spline0.values);
            spline1 = new DataTypes.VectorN(9, p1.axis);
            spline.AddStartPoint(spline1.values);
            spline2 = new DataTypes.VectorN(9, p2.axis);
            spline.AddStartPoint(spline2.values);
            velSetPoint = vel;
            this.velStart = velStart;
            this.velEnd = velEnd;
        }

        /// <summary>
        /// Euclidean norm over the first nine entries; vj needs at least nine.
        /// </summary>
        float Magnitude(float[] vj)
        {
            float res = 0;
            for (int i = 0; i < 9; i++)
            {
                res += vj[i] * vj[i];
            }
            res = (float) Math.Sqrt(res);
            return res;
        }

        /// <summary>
        /// The master joint on each side is the one with the largest absolute delta. Scaling every
        /// joint by its delta over the master's makes the joints move in proportion. E.g. deltas 20
        /// and 10, velStart 0.5 and both maxima 90 give 45 and 22.5.
        /// </summary>
        public override void PrepareAcceleration()
        {
            float maxDelta0 = 0;
            int indMaxDelta0 = 0;
            float maxDelta2 = 0;
            int indMaxDelta2 = 0;
            float[] deltaJointVel0 = new float[9];
            float[] deltaJointVel2 = new float[9];

            for (int i = 0; i < 9; i++)
            {
                // setup IN vector
                deltaJointVel0[i] = spline1[i] - spline0[i];
                // Math.Sign gives 0 for a zero delta, so a joint that does not move on a segment
                // gets zero speed there.
                velJoint0[i] = velStart * jointVelMax[i] * Math.Sign(deltaJointVel0[i]);
                if (Math.Abs(deltaJointVel0[i]) > maxDelta0)
                {
                    maxDelta0 = Math.Abs(deltaJointVel0[i]);
                    indMaxDelta0 = i;
                }
                // setup OUT vector
                deltaJointVel2[i] = spline2[i] - spline1[i];
                velJoint2[i] = velEnd * jointVelMax[i] * Math.Sign(deltaJointVel2[i]);
                if (Math.Abs(deltaJointVel2[i]) > maxDelta2)
                {
                    maxDelta2 = Math.Abs(deltaJointVel2[i]);
                    indMaxDelta2 = i;
                }
            }
            float deltaMaster0 = deltaJointVel0[indMaxDelta0];
            float deltaMaster2 = deltaJointVel2[indMaxDelta2];

            for (int i = 0; i < 9; i++)
            {
                // adjust IN-velocity according to joint specific movements
                if (Math.Abs(deltaMaster0) > 0)
                {
                    // If every delta is zero the master delta is zero and scaling is skipped,
                    // which avoids dividing by zero; the speeds are already zero then.
                    velJoint0[i] *= Math.Abs(deltaJointVel0[i] / deltaMaster0);
                }
                if (Math.Abs(deltaMaster2) > 0)
                {
                    velJoint2[i] *= Math.Abs(deltaJointVel2[i] / deltaMaster2);
                }

                // velocity in the middle is the average of the two jointspecific velocities
                velJoint1[i] = (velJoint0[i] + velJoint2[i]) / 2;
            }

            // Entry and exit speeds are the norms of the scaled joint vectors and drive
            // GetVelOnSpline.
            velIn = Magnitude(velJoint0);
            velOut = Magnitude(velJoint2);

            // Rebuilds the table and sets duration and length; cntSamples is only used for
            // logging.
            CreateLookUpTable(100, out duration, out length);

            if (flagDebugOutput)
            {
                log.Debug("");
                log.DebugFormat("Spline Start      {0}  --  Mid {1}  --  End {2}", spline0, spline1, spline2);
                log.DebugFormat("Spline velpercent {0}  --  Mid {1}  --  End {2}", velStart, velSetPoint, velEnd);
                log.DebugFormat("Spline velDelta   {0} -- {1} -- {2} -- {3} -- {4} -- {5}",
                                    velJointsDelta[0].ToString("0.0"),
                                    velJointsDelta[1].ToString("0.0"),
                                    velJointsDelta[2].ToString("0.0"),
                                    velJointsDelta[3].ToString("0.0"),
                                    velJointsDelta[4].ToString("0.0"),
                                    velJointsDelta[5].ToString("0.0"));
                log.DebugFormat("Spline length {0}  --  Duration {1} ms -- master {2}", length.ToString("0.00"), duration.ToString("0.0"), masterJoint);
                log.Debug("");
            }
        }

        /// <summary>
        /// Each pass stores the current parameter, time and distance, then advances by the distance
        /// covered in 5 ms at the speed for that parameter. A last entry is added after t reaches
        /// 1, so times rise through the table and end at durationComplete, in ms.
        /// </summary>
        void CreateLookUpTable(int cntSamples, out double durationComplete, out double distance)
        {
            bool flagOutput = false;
            double dt = 5;     // ms

            double t = 0;
            double distLoop = 0;
            double durLoop = 0;
            double vel = 0;
            int cnt = 0;

            if (flagOutput)
            {
                log.DebugFormat("");
                log.DebugFormat("CreateJOINTLookUpTable", cntSamples);
            }

            numTable.Clear();

            while (t < 1)
            {
                TableElem elem = new TableElem();

                elem.t = (float)t;
                elem.time = (float)durLoop;
                elem.dist = (float)distLoop;
                numTable.Add(elem);
                if (flagOutput) log.DebugFormat("TableEntry {0}:  t={1}  vel={2}  dur={3}  dist={4}", cnt, t, vel, durLoop, distLoop);

                vel = GetVelOnSpline(t);

                // dt aus vel und dt(vorher bestimmt) den Weg ergeben
                double dl = dt * vel / 1000;
                // ProceedCart updates t and cont through ref; if cont comes back smaller than dl,
                // as at the curve's end, only that share of 5 ms is added, e.g. speed 100 gives dl
                // 0.5, and a returned 0.2 adds 2 ms.
                double cont = dl;

                // Berechne zurueckgelegte Entfernung auf Spline entlang 

                spline.ProceedCart(ref t, ref cont, 0.0001);

                // mit gefundenem t und aktueller (virtueller) Vel -Zeit

                double curDt = 0;
                // Zero speed gives dl 0, so no time is added; if the curve parameter does not
                // advance either, t only grows by the nudge below and duration can stay 0.
                if (dl > 0)
                {
                    curDt = dt * cont / dl;
                }
                cnt++;
                durLoop += curDt;
                distLoop += cont;
                if (cont == 0) t += 0.0001;     // avoid endless loop in case rest-length is very small
            }

            TableElem tableend = new TableElem();

            tableend.t = (float)t;
            tableend.time = (float)durLoop;
            tableend.dist = (float)distLoop;
            numTable.Add(tableend);
            if (flagOutput) log.DebugFormat("TableEntry {0}:  t={1}  vel={2}  dur={3}  dist={4}", cnt, t, vel, durLoop, distLoop);
            durationComplete = durLoop;
            distance = distLoop;

            if (flagOutput)
            {
                log.DebugFormat("");
            }
        }

        /// <summary>
        /// tonpath is in the table's ms units; outside the path time the end point is returned with
        /// EndReached.
        /// </summary>
        public override GetPositionResult GetPosition(float tonpath, ref DataTypes.RobotState pos)
        {
            if (IsTimeInRange(tonpath))
            {
                int noOfEntries = numTable.Count();
                int ind;
                // Finds the first entry later than tonpath; times rise through the table, so the
                // one before it is the last entry not after tonpath.
                for (ind = 0; ind < noOfEntries; ind++)
                {
                    if (numTable[ind].time > tonpath)
                    {
                        break;
                    }
                }

                float t;
                if (ind >= numTable.Count)
                {
                    t = 1;
                }
                else if (ind > 0)
                {
                    float t1 = numTable[ind].time;
                    float t0 = numTable[ind - 1].time;
                    float deltat = t1 - t0;
                    if (deltat > 0)
                    {
                        // Linear blend of the curve parameter by time fraction: entries at 10 ms
                        // (t 0.10) and 15 ms (t 0.14) with tonpath 12 give fraction 0.4 and t
                        // 0.116.
                        float dist = (tonpath - t0) / deltat;
                        float t1p = numTable[ind].t;
                        float t0p = numTable[ind - 1].t;
                        t = (1 - dist) * t0p + dist*t1p;
                    }
                    else
                    {
                        // Two entries with equal time would divide by zero, so the later entry's
                        // parameter is used.
                        t = numTable[ind].t;
                    }
                }
                else
                {
                    t = 0;
                }
                Array.Copy(spline.Interpolate(t), pos.axis, 9);
                return GetPositionResult.EndNotReached;
            }
            else
            {
                Array.Copy(spline.Interpolate(1), pos.axis, 9);
                return GetPositionResult.EndReached;
            }
        }

        /// <summary>
        /// Speed blends linearly from velIn to velOut along the parameter; e.g. t 0.25 with 40 and
        /// 80 gives 50. Values above 1 are clamped.
        /// </summary>
        double GetVelOnSpline(double t)
        {
            if (t > 1)
            {
                t = 1;
            }
            double res = (1 - t) * velIn + t * velOut;
            return res;
        }

        public override float GetVel()
        {
            return velSetPoint;
        }

        public override float GetDuration()
        {
            return (float)(duration);
        }

        /// <summary>
        /// With a zero duration no time is in range, so GetPosition returns the end point at once.
        /// </summary>
        public override bool IsTimeInRange(float tonpath)
        {
            return (tonpath >= 0 && tonpath < duration);
        }

        /// <summary>
        /// Needs InitSpline to have run, since spline0 and spline2 are set there.
        /// </summary>
        public override string ToString()
        {
            return "PathElementSpline6 from " + spline0.ToString() + " to " + spline2.ToString();
        }
    }
}
