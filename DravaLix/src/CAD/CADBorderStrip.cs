/*
 * Holds line segments in local coordinates plus a placement matrix, used to pick and highlight
 * them with immediate-mode OpenGL. UpdatePosition sets the placement. TestMouseBeam transforms
 * each line by it and returns the smallest distance between the mouse ray and any line, drawing
 * the lines in red as a side effect. UpdateGraphics draws them again while hit is not -1. Both
 * drawing methods need a current GL context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTypes;
using System.Reflection;
using System.Windows.Media.Media3D;
using CollisionDetection;
using OpenTK.Graphics.OpenGL;
using Visualization;
using Line = Visualization.Line;

namespace CAD
{
    public class CADBorderStrip
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public List<Line> lines;
        public Matrix44 position;

        /// <summary>
        /// -1 means no line is highlighted, and UpdateGraphics then draws nothing.
        /// </summary>
        public int hit = -1;

        public CADBorderStrip()
        {
            lines = new List<Line>();
            position = new Matrix44();
        }

        public void UpdatePosition(Matrix44 m)
        {
            position = new Matrix44(m);
            position[3, 3] = 1; //NO SCALE!
        }

        public double TestMouseBeam(Vector3 start, Vector3 end)
        {
            if (lines.Count < 1)
            {
                // -1 separates "nothing to test" from a real distance, which is never negative.
                // The ref overload itself returns 9999999.0 for an empty list.
                return -1;
            }
            Vector3 temp = new Vector3();
            return TestMouseBeam(start, end, ref temp);
        }

        public double TestMouseBeam(Vector3 start, Vector3 end, ref Vector3 ip)
        {
            LineSegment mouseRay = new LineSegment(start, end);
            LineSegment lineSeg;
            Vector3 cp = new Vector3();
            double temp = 0.0;
            // Returned unchanged when no line lies closer than this value.
            double minDist = 9999999.0;
            hit = -1;

            GL.Color3(0.9f, 0.1f, 0.1f);
            GL.Disable(EnableCap.PolygonOffsetFill);
            GL.LineWidth(10);
            // The vertices are sent in local coordinates, while the distance test below uses lines
            // transformed by position.
            GL.Begin(PrimitiveType.Lines);
            for (int ii = 0; ii < lines.Count; ii++)
            {
                GL.Vertex3(lines[ii].start.ToOpenGLArray());
                GL.Vertex3(lines[ii].end.ToOpenGLArray());
            }

            for (int ii = 0; ii < lines.Count; ii++)
            {
                // Each line is moved into place by position before being measured against the ray.
                lineSeg = new LineSegment(position * lines[ii].start, position * lines[ii].end);
                temp = LineSegment.Distance(mouseRay, lineSeg, ref ip, ref cp);
                if (temp < minDist)
                {
                    minDist = temp;
                    temp = Vector3.Magnitude(start - ip);
                }
            }
            GL.End();
            // Restores the polygon offset that was disabled before drawing.
            GL.Enable(EnableCap.PolygonOffsetFill);
            return minDist;
        }

        public void UpdateGraphics()
        {
            if (hit == -1)
            {
                return;
            }
            try
            {
                Vector3 hitPosition = new Vector3(position.GetColumnVector(3));
                GL.LineWidth(2);
                // DepthFunction.Always draws the highlight over geometry in front of it. This
                // setting remains in effect after the method returns.
                GL.DepthFunc(DepthFunction.Always);
                GL.Color3(0.9f, 0.1f, 0.1f);
                GL.Begin(PrimitiveType.Lines);
                for (int i = 0; i < lines.Count; i++)
                {
                    GL.Vertex3(lines[i].start.ToOpenGLArray());
                    GL.Vertex3(lines[i].end.ToOpenGLArray());
                }
                GL.End();
            }
            catch (Exception ex)
            {
                // A drawing failure is only logged at debug level, and the frame continues.
                log.DebugFormat(ex.Message);
            }
        }
    }
}
