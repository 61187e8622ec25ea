/*
 * Estimates the pose of a fixed V-shaped target from lidar points. Points inside a rectangular
 * area of interest are copied, and a pose is found that brings the target's four segments closest
 * to them. The search adjusts heading, x and y one at a time over 20 rounds. Each trial pose is
 * scored by ShiftTarget, which moves the model, and EvaluatePose, which sums squared
 * point-to-segment distances. The selected points and the moved segments are kept in fields that
 * are shared between these calls.
 */
using System;
using System.Reflection;
using DataTypes;
using log4net;

namespace DravaLix.PkgSensor
{
    public class LidarTargetEvaluation
    {
        const double deg2rad = 0.017453292519943295;
        const double rad2deg = 57.29577951308232;
        /// <summary>
        /// Only the first cntPoints entries are filled by SelectScanPoints; the rest stay null.
        /// </summary>
        private LidarPoint[] m_Points = new LidarPoint[0];
        // define search AoI used to identify scan points belonging to optitrack rigid body (e.g.cart)
        public Vector3 m_AoiMin = new Vector3(0.4, -0.4, 0.0);
        /// <summary>
        /// Bounds are exclusive and use the frame of the points passed in. A point is kept when 0.4
        /// &lt; x &lt; 1.5 and −0.4 &lt; y &lt; 0.4.
        /// </summary>
        public Vector3 m_AoiMax = new Vector3(1.50, 0.4, 0.0);
        public LTEStatus m_Status;

        /// <summary>
        /// With fewer selected points than this, SetScanPoints throws instead of fitting.
        /// </summary>
        private int m_MinimumSelectedPoints = 8;
        private int cntPoints;
        private float rotSearch;
        private float xSearch;
        private float ySearch;
        private static readonly ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // member variables
        public static readonly System.Random Random = new System.Random();
        /// <summary>
        /// Model vertices: (0, 0.3) → (0, 0.1) → tip (0.1, 0) → (0, −0.1) → (0, −0.3). ShiftTarget
        /// joins consecutive vertices into four segments.
        /// </summary>
        private Vector3[] targetPoints = new Vector3[5];
        private Line[] targetShifted = new Line[4];
        public bool flagActive;
        public Pose lastError = new Pose();

        public LidarTargetEvaluation()
        {
            m_Status = LTEStatus.idle;
            targetPoints[0] = new Vector3(0.0, 0.3, 0.0);
            targetPoints[1] = new Vector3(0.0, 0.1, 0.0);
            targetPoints[2] = new Vector3(0.1, 0.0, 0.0);
            targetPoints[3] = new Vector3(0.0, -0.1, 0.0);
            targetPoints[4] = new Vector3(0.0, -0.3, 0.0);
        }

        /// <summary>
        /// Returns the score of the final pose and writes that pose to pres. The search starts at x
        /// = targetPose.x, y = 0 and heading = 0; the y and heading of targetPose are not used. It
        /// throws if fewer than 8 points fall in the area of interest, and in that case m_Status
        /// stays searching and lastError is unchanged.
        /// </summary>
        public double SetScanPoints(LidarPoint[] points, Pose targetPose, ref Pose pres)
        {
            m_Status = LTEStatus.searching;
            xSearch = 0.0f;
            ySearch = 0.0f;
            rotSearch = 0.0f;
            cntPoints = SelectScanPoints(points);
            if (cntPoints < m_MinimumSelectedPoints)
            {
                throw new Exception("Platform Navigation: Abort, cannot find target!");
            }

                // Starting steps are 2° for heading and 0.1 m for x and y.
                double steplengthAngle = 2.0 * deg2rad;
                double steplengthPosition = 0.1;
                double steplengthPositionY = 0.1;

                double bestDistance = double.MaxValue;
                int lastAngle = 0;
                int lastX = 0;
                int lastY = 0;
                xSearch = xSearch + (float)targetPose.x;
                for (int cnt = 0; cnt < 20; cnt++)
                {
                    Pose p0 = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch));
                    Pose p1 = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch - steplengthAngle));
                    Pose p2 = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch + steplengthAngle));
                    // evaluate for angle
                    double dist01 = EvaluatePose(p0);
                    double dist02 = EvaluatePose(p1);
                    double dist03 = EvaluatePose(p2);
                    // A step is taken toward whichever neighbour scores better. A step halves when
                    // the direction reverses or when neither neighbour improves. Example: the
                    // heading moves −2°, then +2° wins, so it moves +2° and the step becomes 1°.
                    if (dist02 < dist01)
                    {
                        rotSearch -= (float)steplengthAngle;
                        if (lastAngle == 1)
                        {
                            steplengthAngle = 0.5 * steplengthAngle;
                        }

                        lastAngle = -1;
                    }
                    else if (dist03 < dist01)
                    {
                        rotSearch += (float)steplengthAngle;
                        if (lastAngle == -1)
                        {
                            steplengthAngle = 0.5 * steplengthAngle;
                        }

                        lastAngle = 1;
                    }
                    else
                    {
                        // keep
                        steplengthAngle = 0.5 * steplengthAngle;
                    }

                    p0 = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch));
                    p1 = new Pose(xSearch - steplengthPosition, (double)ySearch, (double)(rotSearch));
                    p2 = new Pose(xSearch + steplengthPosition, (double)ySearch, (double)(rotSearch));
                    // evaluate for positon x
                    dist01 = EvaluatePose(p0);
                    double dist11 = EvaluatePose(p1);
                    dist03 = EvaluatePose(p2);
                    if (dist11 < dist01)
                    {
                        xSearch -= (float)steplengthPosition;
                        if (lastX == 1)
                        {
                            steplengthPosition = 0.5 * steplengthPosition;
                        }

                        lastX = -1;
                    }
                    else if (dist03 < dist01)
                    {
                        xSearch += (float)steplengthPosition;
                        if (lastX == -1)
                        {
                            steplengthPosition = 0.5 * steplengthPosition;
                        }

                        lastX = 1;
                    }
                    else
                    {
                        // keep
                        steplengthPosition = 0.5 * steplengthPosition;
                    }

                    p0 = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch));
                    p1 = new Pose((double)xSearch, ySearch - steplengthPositionY, (double)(rotSearch));
                    p2 = new Pose((double)xSearch, ySearch + steplengthPositionY, (double)(rotSearch));
                    // evaluate for positon y
                    dist01 = EvaluatePose(p0);
                    double dist21 = EvaluatePose(p1);
                    dist03 = EvaluatePose(p2);
                    if (dist21 < dist01)
                    {
                        ySearch -= (float)steplengthPositionY;
                        if (lastY == 1)
                        {
                            steplengthPositionY = 0.5 * steplengthPositionY;
                        }

                        lastY = -1;
                    }
                    else if (dist03 < dist01)
                    {
                        ySearch += (float)steplengthPositionY;
                        if (lastY == -1)
                        {
                            steplengthPositionY = 0.5 * steplengthPositionY;
                        }

                        lastY = 1;
                    }
                    else
                    {
                        // keep
                        steplengthPositionY = 0.5 * steplengthPositionY;
                    }

                    // pres is overwritten every round, so after 20 rounds it holds the last pose,
                    // and bestDistance is that pose's score.
                    pres = new Pose((double)xSearch, (double)ySearch, (double)(rotSearch));
                    bestDistance = EvaluatePose(pres);
                }

                // remember last error
                lastError.x = pres.x;
                lastError.y = pres.y;
                lastError.HeadingRad = pres.HeadingRad;
            
            m_Status = LTEStatus.idle;
            return (bestDistance);
        }
        /// <summary>
        /// Keeps valid points that lie strictly inside the area of interest, as copies packed at
        /// the front of m_Points. It returns their count, and m_Points is reallocated at the input
        /// length each call.
        /// </summary>
        private int SelectScanPoints(LidarPoint[] points)
        {
            int len = points.Length;
            m_Points = new LidarPoint[len];
            int cnt = 0;
            for (int i = 0; i < len; i++)
            {
                Vector3 p = points[i].Position;
                if (points[i].valid && p.x > m_AoiMin.x && p.x < m_AoiMax.x
                    && p.y > m_AoiMin.y && p.y < m_AoiMax.y)
                {
                    m_Points[cnt] = new LidarPoint(points[i]);
                    cnt++;
                }
            }

            return (cnt);
        }

        /// <summary>
        /// Score: the square root of the sum, over the selected points, of each point's squared
        /// distance to its nearest target segment. Example: 9 points, each 0.01 m from the target,
        /// give √(9 × 0.0001) = 0.03. The score grows with the point count, since it is not
        /// averaged.
        /// </summary>
        private double EvaluatePose(Pose p)
        {
            double bestDist = double.MaxValue;
            double distance2 = 0.0;
            ShiftTarget(p);
            for (int i1 = 0; i1 < cntPoints; i1++)
            {
                Vector3 point = m_Points[i1].Position;
                Vector3 result = (new Vector3());
                float percent = 0.0f;
                double dist = 0.0;
                bestDist = double.MaxValue;
                for (int i2 = 0; i2 < 4; i2++)
                {
                    targetShifted[i2].ClosestPointToSegment(point, ref percent, ref result);
                    dist = (result - point).Magnitude();
                    if (dist < bestDist)
                        bestDist = dist;
                }
                distance2 = distance2 + bestDist * bestDist;
            }
            return Math.Sqrt(distance2);
        }

        /// <summary>
        /// Rotates each model vertex about the origin by the pose heading and then translates it by
        /// the pose's x and y. It then rebuilds the four segments in targetShifted, which
        /// EvaluatePose reads.
        /// </summary>
        private void ShiftTarget(Pose p)
        {
            Vector3[] shifted = new Vector3[5];
            for (int i = 0; i < 5; i++)
            {
                shifted[i] = new Vector3(targetPoints[i]);
                shifted[i].RotateZRad(p.HeadingRad);
                shifted[i].x += (float)p.x;
                shifted[i].y += (float)p.y;
            }

            for (int j = 0; j < 4; j++)
            {
                targetShifted[j] = new Line(shifted[j], shifted[j + 1]);
            }
        }
    }
}
