/*
 * Evaluates a Bézier curve from an ordered list of control points with de Casteljau's repeated
 * linear interpolation, one coordinate at a time, and walks along the curve by distance. Points
 * are added first through AddStartPoint. Interpolate needs at least two of them and reads the
 * first dimensions entries of each. ProceedCart calls Interpolate repeatedly and sums straight
 * chord lengths from Distance to approximate arc length, so the caller keeps t and arc between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataTypes
{
    class BezierCasteljau
    {
        /// <summary>
        /// Control points in the order added; that order shapes the curve, with the first point
        /// reached at t = 0 and the last at t = 1.
        /// </summary>
        List<float[]> startPoints;
        /// <summary>
        /// Number of coordinates read from each point and returned by Interpolate; the constructor
        /// overwrites this default.
        /// </summary>
        int dimensions = 1;

        public BezierCasteljau(int dim)
        {
            this.dimensions = dim;
            this.startPoints = new List<float[]>();
        }

        public void AddStartPoint(float p)
        {
            // Wraps a scalar as a one-entry point, which matches a curve built with dimension 1.
            float[] point = new float[1];
            point[0] = p;
            this.startPoints.Add(point);
        }

        public void AddStartPoint(float[] p)
        {
            this.startPoints.Add(p);
        }

        public float [] Interpolate(float t)
        {
            if (this.startPoints.Count < 2)
                throw new Exception(DravaLix.App.LoadString("BezierCasteljau_NotEnoughPoints"));

            float[] returnFloats = new float[dimensions];
            int size = this.startPoints.Count();

            // Scratch row reused for every coordinate; each round of blending overwrites it in
            // place.
            float[] interFloats = new float[size];

            for (int j = 0; j < this.dimensions; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    interFloats[i] = this.startPoints[i][j];
                }

                // Each round k shrinks the valid prefix by one, and entry i becomes the blend of
                // entries i and i+1. This works in place because entry i+1 is read before its own
                // update later in the same round. For example, points 0, 10, 20 at t = 0.5 give 5,
                // 15 after round one and 10 after round two.
                for (int k = 1; k < size; k++)
                {
                    for (int i = 0; i < size - k; i++)
                    {
                        interFloats[i] = interFloats[i] + t * (interFloats[i + 1] - interFloats[i]);
                    }
                }

                returnFloats[j] = interFloats[0];
            }

            return returnFloats;
        }

        /// <summary>
        /// Moves t forward along the curve until the point has travelled the distance arc (over all
        /// dimensions), to within eps, and returns that point. When the curve ends first, t becomes
        /// 1 and arc is cut to the distance actually covered.
        /// </summary>
        public float[] ProceedCart(ref double t, ref double arc, double eps)
        {
            float[] last = Interpolate((float)t);
            // With nothing to walk, arc is reset to zero and the point at the current t is
            // returned with t unchanged.
            if (arc <= 0 || t >= 1.0)
            {
                arc = 0;
                return last;
            }

            // Walk in small parameter steps, summing the chords, until the step that passes arc.
            const double step = 0.001;
            double covered = 0;
            double tl = t;
            while (tl < 1.0)
            {
                // The last step is clipped to t = 1 so the walk ends exactly at the curve's end.
                double tn = Math.Min(1.0, tl + step);
                float[] next = Interpolate((float)tn);
                double d = Distance(last, next);
                // Once this chord would reach arc, the target lies inside [tl, tn]. For example,
                // with arc 0.005 and chords of 0.002, the third step reaches 0.006 and the search
                // continues inside it for the remaining 0.001.
                if (covered + d >= arc)
                {
                    // bisection inside this step for the point at the remaining distance
                    double lo = tl, hi = tn;
                    float[] found = next;
                    double dist = d;
                    // Chords are measured from last, the start of the step, so covered + dm
                    // estimates the distance walked to tm. hi stays on the side that reaches arc,
                    // and found and dist follow it. The search stops once the bracket is narrower
                    // than 1e-9.
                    while (hi - lo > 1e-9)
                    {
                        double tm = 0.5 * (lo + hi);
                        float[] pm = Interpolate((float)tm);
                        double dm = Distance(last, pm);
                        // A midpoint within eps of the target ends the search early.
                        if (Math.Abs(covered + dm - arc) <= eps)
                        {
                            hi = tm;
                            found = pm;
                            dist = dm;
                            break;
                        }
                        if (covered + dm < arc)
                            lo = tm;
                        else
                        {
                            hi = tm;
                            found = pm;
                            dist = dm;
                        }
                    }
                    t = hi;
                    // arc now reports the distance actually covered, which may differ slightly
                    // from the requested value.
                    arc = covered + dist;
                    return found;
                }
                covered += d;
                last = next;
                tl = tn;
            }

            // end of the curve reached before arc was covered
            t = 1.0;
            arc = covered;
            return last;
        }

        private float Distance(float[] a, float[] b)
        {
            double sum = 0;
            for (int j = 0; j < dimensions; j++)
            {
                double d = b[j] - a[j];
                sum += d * d;
            }
            // Euclidean distance over the first dimensions coordinates, summed in double and
            // narrowed to float.
            return (float)Math.Sqrt(sum);
        }
    }
}
