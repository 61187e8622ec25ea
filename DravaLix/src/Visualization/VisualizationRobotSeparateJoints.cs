/*
 * Draws a robot of up to six separate linear joints with OpenGL, stacked at fixed spacing. Each
 * joint has a fixed base and a carriage moved along X by its axis value. Init reads the joint
 * count, trail settings and the VariableJoints block from the XML file. Whether that block parsed
 * completely decides which OBJ files LoadCAD reads from the file's directory. UpdateGraphicsCAD
 * maps the robot frame into OpenGL. It then draws each joint's base pieces, which are one Joint0
 * mesh or three variable pieces stretched to the joint's length, and then the Joint1 carriage. The
 * shared matrix is shifted by the joint spacing after each joint.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

using log4net;

using OpenTK;
using OpenTK.Graphics.OpenGL;

using DravaLix;

#nullable enable

namespace Visualization
{
    public class VisualizationRobotSeparateJoints : VisualizationBase
    {
        private float[] color;
        private float[] colorOutlines;

        /// <summary>
        /// Unit direction along which each carriage moves by its axis value.
        /// </summary>
        private DataTypes.Vector3 dirA1 = new DataTypes.Vector3(1, 0, 0);

        /// <summary>
        /// Set only when every VariableJoints attribute parses; it decides whether LoadCAD reads
        /// the three Joint0 pieces or the single Joint0.obj.
        /// </summary>
        private bool m_bVariableJoints;
        /// <summary>
        /// Length of each joint's base along X; all zero until VariableJoints parses, which
        /// collapses the stretched pieces onto the base.
        /// </summary>
        private float[] m_LengthX = new float[6];
        /// <summary>
        /// Holds the variable base pieces: index 0 is drawn at the base origin, index 1 is
        /// stretched along the length and index 2 sits at the far end; missing files leave null
        /// entries.
        /// </summary>
        private CADModel[] m_VariableJoint0 = new CADModel[3];

        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;

        /// <summary>
        /// Stays 1 until Init reads a Joints element and is clamped to 0..6 there; it bounds the
        /// draw loop.
        /// </summary>
        private int nrOfJoints = 1;
        private float m_distJoints = 100.0f;

        public VisualizationRobotSeparateJoints()
        {
            position = new DataTypes.RobotState(0, 0, 0);

            jointsCAD = new CADModel[4];
            m_bVariableJoints = false;
            m_VariableJoint0 = new CADModel[3];
        }

        ~VisualizationRobotSeparateJoints()
        {
        }

        public override void Init(string path)
        {
            base.Init(path);

            // These axis values become the displayed position after parsing, whatever the file
            // contains.
            DataTypes.RobotState destPos = new DataTypes.RobotState(0, 0, 1000);
            destPos.axis[0] = 0;
            destPos.axis[1] = 20;
            destPos.axis[2] = 110;

            try
            {
                XmlTextReader? reader = new XmlTextReader(path);
                reader.XmlResolver = null;
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Joints")
                        {
                            // Clamps the count into 0..6, for example 7 becomes 6.
                            int jointsCount = int.Parse(reader.GetAttribute("NrOfJoints"));
                            if (jointsCount <= 0)
                            {
                                jointsCount = 0;
                            }
                            if (jointsCount > 6)
                            {
                                jointsCount = 6;
                            }
                            nrOfJoints = jointsCount;
                        }
                        else if (reader.Name == "Trail")
                        {
                            ReadTrailSettings(reader);
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            string sOffsetX0 = reader.GetAttribute("OffsetX0");
                            string sOffsetY0 = reader.GetAttribute("OffsetY0");
                            string sOffsetZ0 = reader.GetAttribute("OffsetZ0");

                            string sLengthX0 = reader.GetAttribute("LengthX0");
                            string sLengthX1 = reader.GetAttribute("LengthX1");
                            string sLengthX2 = reader.GetAttribute("LengthX2");
                            string sLengthX3 = reader.GetAttribute("LengthX3");
                            string sLengthX4 = reader.GetAttribute("LengthX4");
                            string sLengthX5 = reader.GetAttribute("LengthX5");

                            string sDistJoint = reader.GetAttribute("DistJoints");

                            // A failed parse keeps the values parsed before it but clears the
                            // variable flag, so the plain Joint0.obj is loaded instead.
                            try
                            {
                                this.m_OffsetX0 = float.Parse(sOffsetX0, CultureInfo.InvariantCulture);
                                this.m_OffsetY0 = float.Parse(sOffsetY0, CultureInfo.InvariantCulture);
                                this.m_OffsetZ0 = float.Parse(sOffsetZ0, CultureInfo.InvariantCulture);

                                this.m_distJoints = float.Parse(sDistJoint, CultureInfo.InvariantCulture);

                                this.m_LengthX[0] = float.Parse(sLengthX0, CultureInfo.InvariantCulture);
                                this.m_LengthX[1] = float.Parse(sLengthX1, CultureInfo.InvariantCulture);
                                this.m_LengthX[2] = float.Parse(sLengthX2, CultureInfo.InvariantCulture);
                                this.m_LengthX[3] = float.Parse(sLengthX3, CultureInfo.InvariantCulture);
                                this.m_LengthX[4] = float.Parse(sLengthX4, CultureInfo.InvariantCulture);
                                this.m_LengthX[5] = float.Parse(sLengthX5, CultureInfo.InvariantCulture);

                                this.m_bVariableJoints = true;
                            }
                            catch (Exception e)
                            {
                                VisualizationRobotSeparateJoints.log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + e.Message);
                                this.m_bVariableJoints = false;
                            }
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                VisualizationRobotSeparateJoints.log.Error("VisualizationRobotCartesian2AxisLine:  Robot ini file not found or missing/corrupt parameter. Using standard values");
                VisualizationRobotSeparateJoints.log.ErrorFormat(e.Message);
            }

            // Resets the position after a failed read as well.
            position = new DataTypes.RobotState(destPos);

            // split file path for object loading
            string[]? split = path.Split("\\".ToCharArray());
            var lastPartLength = split[split.Length - 1].Length;
            var objPath = path.Remove(path.Length - lastPartLength);

            // Must follow the parse because the file set depends on m_bVariableJoints.
            LoadCAD(objPath);

            // The colors are assigned after the models load and are passed to every Draw call.
            color = new float[3];
            colorOutlines = new float[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1.0f;
            colorOutlines[0] = 0.3f;
            colorOutlines[1] = 0.1f;
            colorOutlines[2] = 0.1f;
        }

        /// <summary>
        /// Flips the base meshes, then each variable piece that was loaded.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);

            if (this.m_bVariableJoints)
            {
                for (int i = 0; i < 3; ++i)
                {
                    if (this.m_VariableJoint0[i] != null)
                    {
                        this.m_VariableJoint0[i].FlipMesh(fm);
                    }
                }
            }
        }

        /// <summary>
        /// Reads Joint0_1.obj to Joint0_3.obj or Joint0.obj, then Joint1.obj for the carriage; a
        /// failure stops loading, keeps the models read so far and is only logged at debug level.
        /// </summary>
        private void LoadCAD(string path)
        {
            try
            {
                jointsCAD = new CADModel[4];

                if (this.m_bVariableJoints)
                {
                    // In variable mode there is no single base mesh; a missing piece file leaves a
                    // null entry that drawing skips, while the missing Joint0.obj or Joint1.obj in
                    // the other reads throws to the catch.
                    jointsCAD[0] = null;
                    for (int i = 0; i < 3; ++i)
                    {
                        string objPathVariable0 = System.IO.Path.GetFullPath(path + "Joint0_" + (i+1).ToString() + ".obj");
                        if (System.IO.File.Exists(objPathVariable0))
                        {
                            this.m_VariableJoint0[i] = new CADModel();
                            this.m_VariableJoint0[i].ReadFile(objPathVariable0);
                        }
                        else
                        {
                            this.m_VariableJoint0[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[0] = new CADModel();
                    jointsCAD[0].ReadFile(path + "Joint0.obj");
                }

                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");

                VisualizationRobotSeparateJoints.log.Info("Robot loaded successfully!");
            }
            catch (Exception e)
            {
                VisualizationRobotSeparateJoints.log.DebugFormat(e.Message);
            }
        }

        public override void UpdateGraphics(bool bDrawTrail, DataTypes.Matrix44 worldToRobot, DataTypes.Matrix44 robotToWorld)
        {
            // Records the modelview stack depth so that a failed draw can be unwound to it.
            int stackDepth = ModelviewStackDepth();
            try
            {
                UpdateGraphicsCAD(color, colorOutlines);
            }
            catch (Exception)
            {
                // ignore any errors that might occur during OpenGL draw call, but pop what it
                // pushed
                PopMatrixTo(stackDepth);
            }

            // The base drawing, including the trail, runs even after a failed CAD draw.
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        /// <summary>
        /// Draws all joints inside one pushed matrix. Each part is drawn inside its own push and
        /// pop, so that only the spacing step at the end of a joint carries over to the next one.
        /// </summary>
        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            GL.PushMatrix();
            // Maps robot coordinates (x, y, z) to OpenGL (x, z, -y), so robot Z points up on
            // screen.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            // Moves back by the VariableJoints offsets; the carriage translation below adds them
            // again, so only the carriage carries the offset.
            GL.Translate(-this.m_OffsetX0, -this.m_OffsetZ0, -this.m_OffsetY0);

            for (int i = 0; i < nrOfJoints; ++i)
            {
                VizMode mode = VizMode.Smooth;

                GL.Color3(0.4f, 0.4f, 0.4f);
                GL.PushMatrix();
                // Prefers the first variable piece and otherwise uses the single Joint0 mesh.
                if (this.m_VariableJoint0[0] != null)
                {
                    this.m_VariableJoint0[0].Draw(color, colorOutlines, mode);
                }
                else if (jointsCAD[0] != null)
                {
                    jointsCAD[0].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();

                // lengthened joint
                GL.PushMatrix();
                GL.Translate(this.m_LengthX[i], 0, 0);
                if (this.m_VariableJoint0[2] != null)
                {
                    this.m_VariableJoint0[2].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();

                GL.PushMatrix();
                // Centering at half the length and scaling X by the length stretches the middle
                // piece across the joint: with a length of 300, a piece spanning -0.5..0.5 in X
                // covers 0..300.
                GL.Translate(0.5f * this.m_LengthX[i], 0, 0);
                GL.Scale(this.m_LengthX[i], 1, 1);
                if (this.m_VariableJoint0[1] != null)
                {
                    this.m_VariableJoint0[1].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();

                // Visualization modes are looked up with one-based joint numbers.
                mode = this.Visualization(i + 1);

                GL.PushMatrix();
                GL.Color3(0.4f, 0.4f, 0.4f);
                // Scales the X direction by the joint's axis value, so 250 moves the carriage 250
                // along X, converted to OpenGL order.
                double[] dirA1Temp = (position.axis[i] * dirA1).ToOpenGLArray();
                GL.Translate(dirA1Temp[0], dirA1Temp[1], dirA1Temp[2]);
                GL.Translate(this.m_OffsetX0, this.m_OffsetZ0, this.m_OffsetY0);

                if (jointsCAD[1] != null)
                {
                    jointsCAD[1].Draw(color, colorOutlines, mode);
                }

                GL.PopMatrix();

                // Not inside a push, so the step accumulates: joint i is drawn i times DistJoints
                // along OpenGL -Z, which is robot +Y under the mapping above.
                GL.Translate(0, 0, -this.m_distJoints);
            }

            // Restores the matrix pushed at the start, undoing the accumulated joint steps.
            GL.PopMatrix();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
