/*
 * Tracks a sensor pose in world coordinates, set by subclasses through SetPosition, and keeps a
 * bounded trail of visited points for drawing. Each pose change raises PositionChanged, may append
 * a trail point and trim the oldest ones, and requests a scene refresh only once translation or
 * angles have moved past fixed thresholds since the last refresh. Draw renders the trail as a line
 * strip ending at the current position, plus pose axes at TransformRobotToSensor.
 */
using ZenriVan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;
using log4net;

namespace DravaLix.PkgSensor
{
    public abstract class Odometer : Sensor
    {
        /// <summary>
        /// trailResolution is the minimum spacing between stored trail points and maxTrailLength
        /// caps the summed distance the trail covers; the three colour values go to GL.Color3.
        /// </summary>
        protected Odometer(string name, float trailResolution, float maxTrailLength, float trailRed, float trailGreen, float trailBlue)
        : base(name)
        {
            m_TrailResolution = trailResolution;
            m_MaxTrailLength = maxTrailLength;
            m_TrailRed = trailRed;
            m_TrailGreen = trailGreen;
            m_TrailBlue = trailBlue;
        }

        public abstract DataTypes.Matrix44 TransformSensorToRobot { get; }
        public abstract DataTypes.Matrix44 TransformRobotToSensor { get; }
        public DataTypes.Matrix44 TransformWorldToSensor => m_Position;
        public DataTypes.Matrix44 TransformSensorToWorld => DataTypes.Matrix44.inverse(m_Position);
        protected void SetPosition(DataTypes.Matrix44 position)
        {
            // Nothing happens, not even the event, when the new matrix equals the current one
            // under the type's != operator.
            if (m_Position != position)
            {
                m_Position = position;
                PositionChanged?.Invoke();

                // Compute position from translation component of the matrix
                DataTypes.Vector3 lastPos;
                // With an empty trail the first point is measured from a default-constructed
                // vector.
                if (m_Trail.Count > 0)
                {
                    lastPos = m_Trail[m_Trail.Count - 1];
                }
                else
                {
                    lastPos = new DataTypes.Vector3();
                }
                DataTypes.Vector3 curPos = m_Position * DataTypes.Vector3.Zero;
                float distFromLast = DataTypes.Vector3.Magnitude(curPos - lastPos);
                // A point is stored only after moving at least the resolution from the last stored
                // point; with resolution 10 and the last point at x=0, a pose at x=6 is skipped
                // and one at x=12 is added, raising the length by 12.
                if (distFromLast >= m_TrailResolution)
                {
                    m_Trail.Add(curPos);
                    m_TrailLength += distFromLast;
                }

                // Remove old trail points as necessary
                while (m_TrailLength > m_MaxTrailLength && m_Trail.Count >= 2)
                {
                    // Drops the oldest point while the total exceeds the cap, subtracting the
                    // segment that point started; the Count check keeps at least one point.
                    DataTypes.Vector3 firstPoint = m_Trail[0];
                    float distFromNext = DataTypes.Vector3.Magnitude(m_Trail[1] - firstPoint);
                    m_Trail.RemoveAt(0);
                    m_TrailLength -= distFromNext;
                }

                // The translation column and the upper-left 3x3 rotation are split out so the
                // rotation alone can be turned into three angles by MatrixToABC.
                DataTypes.Vector3 pos = new DataTypes.Vector3(m_Position[0, 3], m_Position[1, 3], m_Position[2, 3]);
                DataTypes.Matrix44 rot = DataTypes.Matrix44.Identity;
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        rot[row, col] = m_Position[row, col];
                    }
                }

                double alpha = 0.0;
                double beta = 0.0;
                double gamma = 0.0;
                rot.MatrixToABC(ref alpha, ref beta, ref gamma);

                // Deltas are taken against the pose at the last refresh, not the previous call, so
                // slow drift accumulates until it crosses a threshold.
                float deltaPos = DataTypes.Vector3.Magnitude(pos - m_LastPos);
                double deltaAlpha = Math.Abs(alpha - m_LastA);
                double deltaBeta = Math.Abs(beta - m_LastB);
                double deltaGamma = Math.Abs(gamma - m_LastC);

                // A refresh is requested when the translation moves more than 1 unit or any angle
                // changes by more than 0.5 in MatrixToABC's units.
                if ((deltaPos > 1f) || (deltaAlpha > 0.5) || (deltaBeta > 0.5) || (deltaGamma > 0.5))
                {
                    m_LastPos = pos;
                    m_LastA = alpha;
                    m_LastB = beta;
                    m_LastC = gamma;
                    SignalRequiresRefresh();
                }
            }
        }

        public DataTypes.Vector3 Position => m_Position * DataTypes.Vector3.Zero;

        public event DataTypes.ChangedHandler PositionChanged;

        public override void Draw(DataTypes.Matrix44 transformWorldToRobot)
        {
            try
            {
                // Draw robot trail
                GL.Disable(EnableCap.Lighting);
                GL.LineWidth(3);
                GL.Begin(PrimitiveType.LineStrip);

                GL.Color3(m_TrailRed, m_TrailGreen, m_TrailBlue);
                for (int pointIndex = 0; pointIndex < m_Trail.Count; ++pointIndex)
                {
                    DataTypes.Vector3 pt = DataTypes.Vector3.ToOpenGL(transformWorldToRobot * m_Trail[pointIndex]);
                    GL.Vertex3(pt.x, pt.y, pt.z);
                }
                // The current position is added after the stored points so the line reaches the
                // sensor even when its latest move was below the trail resolution.
                DataTypes.Vector3 last = DataTypes.Vector3.ToOpenGL(transformWorldToRobot * (m_Position * DataTypes.Vector3.Zero));
                GL.Vertex3(last.x, last.y, last.z);
                GL.End();

                // Draw pose axes
                Scene.SceneGraphics.DrawPose(500, TransformRobotToSensor);
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The trail is cleared only on the first disposal with disposing set; base disposal
            // runs every time.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_Trail.Clear();
                }
            }
            base.Dispose(disposing);
        }

        private DataTypes.Matrix44 m_Position = DataTypes.Matrix44.Identity;
        private float m_TrailLength = 0;
        private List<DataTypes.Vector3> m_Trail = new List<DataTypes.Vector3>();
        private float m_TrailResolution;
        private float m_MaxTrailLength;
        private float m_TrailRed;
        private float m_TrailGreen;
        private float m_TrailBlue;
        private DataTypes.Vector3 m_LastPos = DataTypes.Vector3.Zero;
        private double m_LastA = 0;
        private double m_LastB = 0;
        private double m_LastC = 0;
    }
}
