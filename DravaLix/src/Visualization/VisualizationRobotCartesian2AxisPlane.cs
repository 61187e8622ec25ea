/*
 * Draws a two-axis cartesian robot with OpenTK's fixed-function OpenGL, either as loaded CAD
 * meshes or as a single fallback cube. Init must run first: it reads an XML robot file for the
 * axis directions, the detail flag, trail settings and optional variable-joint geometry, and only
 * then loads the meshes from the XML file's folder. On each frame, UpdateGraphics picks the CAD or
 * cube path. Each path pushes a base offset matrix and adds the axis translations one after
 * another, so later joints ride on earlier ones. The position set by SetConfig supplies the axis
 * values that drive the drawing.
 */
using System;
using System.Xml;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace Visualization
{
    // 2-axes cartesian robot system
    public class VisualizationRobotCartesian2AxisPlane : VisualizationBase
    {
        /// <summary>
        /// Logger keyed to the declaring type, so its messages carry this class's name.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Fill colour handed to every CAD Draw call. It stays null until Init assigns it.
        /// </summary>
        private float[] color;
        private float[] colorOutlines;
        /// <summary>
        /// True only when every one of the eight VariableJoints attributes parsed. It then switches
        /// both loading and drawing of joints 0 and 1 to the piecewise meshes.
        /// </summary>
        private bool m_bVariableJoints;

        /// <summary>
        /// Nine pieces of joint 0, read from Joint0_1.obj to Joint0_9.obj. A slot is null when its
        /// file is absent.
        /// </summary>
        private CADModel[] m_VariableJoint0;
        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;
        /// <summary>
        /// Side lengths of the joint 0 rectangle. LengthY0 also sets the length of the joint 1
        /// pieces.
        /// </summary>
        private float m_LengthX0;
        private float m_LengthY0;

        /// <summary>
        /// Three pieces of joint 1, read from Joint1_1.obj to Joint1_3.obj. A missing file leaves
        /// its slot null.
        /// </summary>
        private CADModel[] m_VariableJoint1;
        private float m_OffsetX1;
        private float m_OffsetY1;
        private float m_OffsetZ1;

        /// <summary>
        /// Starts at the origin with both variable-joint arrays allocated, so later null checks
        /// index valid slots. LoadCAD later replaces jointsCAD with a four-slot array.
        /// </summary>
        public VisualizationRobotCartesian2AxisPlane()
        {
            position = new DataTypes.RobotState(0.0, 0.0, 0.0);

            jointsCAD = new CADModel[3];
            m_bVariableJoints = false;
            m_VariableJoint0 = new CADModel[9];
            m_VariableJoint1 = new CADModel[3];
        }
        ~VisualizationRobotCartesian2AxisPlane()
        {
        }
        /// <summary>
        /// After the base class handles the state, a separate RobotState is built from pos, and the
        /// drawing code reads the axis values from that copy.
        /// </summary>
        public override void SetConfig(DataTypes.RobotState pos)
        {
            base.SetConfig(pos);
            position = new DataTypes.RobotState(pos);
        }

        /// <summary>
        /// Default axis directions, used when no Kinematic element overrides them. The CAD path
        /// uses dirA1 for axis 0 and dirA2 for axis 1.
        /// </summary>
        private DataTypes.Vector3 dirA1 = new DataTypes.Vector3(1, 0, 0);
        private DataTypes.Vector3 dirA2 = new DataTypes.Vector3(0, 0, 1);
        private DataTypes.Vector3 dirA3 = new DataTypes.Vector3(0, 1, 0);
        /// <summary>
        /// Must run before any drawing. Whether CAD meshes load, and in which layout, depends on
        /// flags set while parsing, so LoadCAD is called only after the XML loop.
        /// </summary>
        public override void Init(string path)
        {
            base.Init(path);
            string[] aux;
            // Initial pose applied whether or not parsing succeeds: axis values 0, 20 and 110.
            DataTypes.RobotState posAux = new DataTypes.RobotState(0, 0, 1000);
            posAux.axis[0] = 0;
            posAux.axis[1] = 20;
            posAux.axis[2] = 110;

            try
            {
                XmlTextReader robotIni = new System.Xml.XmlTextReader(path);
                // A null resolver stops the reader from fetching external resources such as DTDs
                // referenced by the file.
                robotIni.XmlResolver = null;
                robotIni.MoveToContent();
                while (robotIni.Read())
                {
                    if (robotIni.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        if (robotIni.Name == "Kinematic")
                        {
                            // Each direction is three space-separated numbers parsed with
                            // invariant culture, e.g. "1 0 0". A missing attribute returns null,
                            // so Split throws and the outer catch ends parsing of the rest of the
                            // file.
                            aux = robotIni.GetAttribute("dirA1").Split(' ');
                            dirA1 = new DataTypes.Vector3(double.Parse(aux[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[2], System.Globalization.CultureInfo.InvariantCulture));
                            aux = robotIni.GetAttribute("dirA2").Split(' ');
                            dirA2 = new DataTypes.Vector3(double.Parse(aux[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[2], System.Globalization.CultureInfo.InvariantCulture));
                            aux = robotIni.GetAttribute("dirA3").Split(' ');
                            dirA3 = new DataTypes.Vector3(double.Parse(aux[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(aux[2], System.Globalization.CultureInfo.InvariantCulture));
                        }

                        if (robotIni.Name == "Graphics")
                        {
                            // bool.Parse accepts "true" or "false" in any letter case. Any other
                            // value throws into the outer catch, and flagDetails keeps whatever
                            // value it had.
                            flagDetails = bool.Parse(robotIni.GetAttribute("detailed"));
                        }

                        if (robotIni.Name == "Trail")
                        {
                            ReadTrailSettings(robotIni);
                        }

                        // All eight attributes are needed. A missing one gives null to
                        // float.Parse, which throws.
                        if (robotIni.Name == "VariableJoints")
                        {
                            string strOffsetX0 = robotIni.GetAttribute("OffsetX0");
                            string strOffsetY0 = robotIni.GetAttribute("OffsetY0");
                            string strOffsetZ0 = robotIni.GetAttribute("OffsetZ0");
                            string strLengthX0 = robotIni.GetAttribute("LengthX0");
                            string strLengthY0 = robotIni.GetAttribute("LengthY0");

                            string strOffsetX1 = robotIni.GetAttribute("OffsetX1");
                            string strOffsetY1 = robotIni.GetAttribute("OffsetY1");
                            string strOffsetZ1 = robotIni.GetAttribute("OffsetZ1");
                            // This inner try keeps a bad VariableJoints element from stopping the
                            // rest of the parse. Fields parsed before the failure keep their new
                            // values, but the flag goes back to false, so they are not used.
                            try
                            {
                                m_OffsetX0 = float.Parse(strOffsetX0, System.Globalization.CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(strOffsetY0, System.Globalization.CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(strOffsetZ0, System.Globalization.CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(strLengthX0, System.Globalization.CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(strLengthY0, System.Globalization.CultureInfo.InvariantCulture);
                                m_OffsetX1 = float.Parse(strOffsetX1, System.Globalization.CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(strOffsetY1, System.Globalization.CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(strOffsetZ1, System.Globalization.CultureInfo.InvariantCulture);
                                m_bVariableJoints = true;
                            }
                            catch(Exception ex)
                            {
                                // Only this element is given up. The reader then goes on to the
                                // following elements.
                                log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                robotIni.Close();
            }
            catch (Exception e)
            {
                // Reached on a missing file or on any attribute that fails to parse outside
                // VariableJoints. Values read before the failure stay in effect, and the defaults
                // cover the rest.
                log.Error("VisualizationRobotCartesian:  Robot ini file not found or missing/corrupt parameter. Using standard values");
                log.ErrorFormat(e.Message);
            }
            // Overwrites any position from an earlier SetConfig, even when the file failed to
            // load.
            position = new DataTypes.RobotState(posAux);

            // find robot model path and load it:
            aux = path.Split('\\');
            // Cuts off the file name after the last backslash and keeps the trailing separator.
            // For example, robots\cart\robot.xml gives robots\cart\. A path with no backslash
            // gives an empty folder, so the model names resolve against the working directory.
            int count = aux[aux.Length - 1].Length;
            string path2model = path.Remove(path.Length - count);

            // Meshes are loaded only in detailed mode. Otherwise jointsCAD keeps the three empty
            // slots from the constructor, and the cube path never reads it.
            if (flagDetails)
            {
                LoadCAD(path2model);
            }

            // Color for the arm of the robot:
            color = new float[3];
            // Outline colour passed to Draw together with the fill colour. Both are set after
            // loading and only take effect at draw time.
            colorOutlines = new float[3];
            color[0] = (float)0.3;
            color[1] = (float)0.3;
            color[2] = (float)1.0;
            colorOutlines[0] = (float)0.3;
            colorOutlines[1] = (float)0.1;
            colorOutlines[2] = (float)0.1;
        }
        /// <summary>
        /// Forwards the flip to the piecewise meshes too, skipping null slots. These are only
        /// touched while variable joints are active.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            if(m_bVariableJoints)
            {
                for (int i = 0; i < 9; i++)
                {
                    if (m_VariableJoint0[i] != null)
                        m_VariableJoint0[i].FlipMesh(fm);
                }
                for (int i = 0; i < 3; i++)
                {
                    if (m_VariableJoint1[i] != null)
                        m_VariableJoint1[i].FlipMesh(fm);
                }
            }
        }
        /// <summary>
        /// Each joint is filled either from a single file or from its numbered pieces. In the
        /// piecewise case, jointsCAD keeps a null slot for that joint. A piece whose file is
        /// missing is skipped on purpose. A missing single-file joint throws, which ends loading at
        /// that point and leaves the later joints unloaded.
        /// </summary>
        private void LoadCAD(String path)
        {
            try
            {
                jointsCAD = new CADModel[4];
                if(m_bVariableJoints)
                {
                    jointsCAD[0] = null;
                    for (int i = 0; i < 9; i++)
                    {
                        // Pieces are numbered from 1 on disk, so slot i reads Joint0_(i+1).obj.
                        // GetFullPath turns a relative folder into an absolute path before the
                        // existence check.
                        string strfilenow = System.IO.Path.GetFullPath(path + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(strfilenow))
                        {
                            m_VariableJoint0[i] = new CADModel();
                            m_VariableJoint0[i].ReadFile(strfilenow);
                        }
                        else
                        {
                            m_VariableJoint0[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[0] = new CADModel();
                    jointsCAD[0].ReadFile(path + "Joint0.obj");
                }

                if(m_bVariableJoints)
                {
                    jointsCAD[1] = null;
                    for (int i = 0; i < 3; i++)
                    {
                        string strfilenow = System.IO.Path.GetFullPath(path + "Joint1_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(strfilenow))
                        {
                            m_VariableJoint1[i] = new CADModel();
                            m_VariableJoint1[i].ReadFile(strfilenow);
                        }
                        else
                        {
                            m_VariableJoint1[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[1] = new CADModel();
                    jointsCAD[1].ReadFile(path + "Joint1.obj");
                }

                // Joint 2 always comes from a single file, whatever the variable-joint flag says.
                jointsCAD[2] = new CADModel();
                jointsCAD[2].ReadFile(path + "Joint2.obj");

                log.Info("Robot loaded successfully!");
            }
            catch (Exception ex)
            {
                // Load failures are logged only at debug level. Missing meshes then show up only
                // as absent parts in the drawing.
                log.DebugFormat(ex.Message);
            }
        }
        /// <summary>
        /// Draws the robot body and then hands over to the base class with the trail flag and both
        /// transforms.
        /// </summary>
        public override void UpdateGraphics(bool bDrawTrail, DataTypes.Matrix44 worldToRobot, DataTypes.Matrix44 robotToWorld)
        {
            // Records the modelview stack depth so that an exception part-way through drawing
            // cannot leave extra pushed matrices behind.
            int stackDepth = ModelviewStackDepth();
            try
            {
                if (flagDetails)
                    UpdateGraphicsCAD(color, colorOutlines);
                else
                    UpdateGraphicsCubes();
            }
            catch (Exception)
            {
                // Pops back to the recorded depth, and the exception is dropped. The frame carries
                // on to the base drawing with a balanced stack.
                PopMatrixTo(stackDepth);
            }
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }
        /// <summary>
        /// The outer push, made after the placement offset, is matched by the final pop. Axis
        /// translations are applied without their own push, so each one adds to the joints drawn
        /// after it.
        /// </summary>
        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            double x = position.mat[0, 3];
            double y = position.mat[1, 3];
            double z = position.mat[2, 3];

            GL.PushMatrix();

            // Maps the robot-frame offset into OpenGL's Y-up frame: robot z becomes GL y and robot
            // y becomes negative GL z. The same swap appears in the piece placements below.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));

            // joints
            VizMode viztemp = Visualization(0);

            // Joint 0 is built as a 3x3 grid. Slot 3*i+j sits at X = -OffsetX0 + (i/2)*LengthX0
            // and Z = OffsetY0 - (j/2)*LengthY0. Corners (0, 2, 6, 8) are drawn unscaled, edge
            // pieces are stretched along their side, and the centre piece (4) is stretched both
            // ways.
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                GL.PushMatrix();
                // The grid is raised by OffsetZ0 - OffsetZ1. Each piece has its own push/pop, so
                // every placement starts from the base frame.
                GL.Translate(-m_OffsetX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0);
                if (m_VariableJoint0[0] != null)
                    m_VariableJoint0[0].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - m_LengthY0);
                if (m_VariableJoint0[2] != null)
                    m_VariableJoint0[2].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0);
                if (m_VariableJoint0[6] != null)
                    m_VariableJoint0[6].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - m_LengthY0);
                if (m_VariableJoint0[8] != null)
                    m_VariableJoint0[8].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                // Left edge, drawn halfway down the Y side. Scaling Z by LengthY0 multiplies the
                // mesh's depth by that length, so a mesh one unit deep spans the whole side.
                GL.Translate(-m_OffsetX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(1.0f, 1.0f, m_LengthY0);
                if (m_VariableJoint0[1] != null)
                    m_VariableJoint0[1].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0);
                GL.Scale(m_LengthX0, 1.0f, 1.0f);
                if (m_VariableJoint0[3] != null)
                    m_VariableJoint0[3].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - m_LengthY0);
                GL.Scale(m_LengthX0, 1.0f, 1.0f);
                if (m_VariableJoint0[5] != null)
                    m_VariableJoint0[5].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(1.0f, 1.0f, m_LengthY0);
                if (m_VariableJoint0[7] != null)
                    m_VariableJoint0[7].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                // Centre piece at the middle of the rectangle, scaled by both lengths. For
                // example, OffsetX0=100 and LengthX0=400 put it at X=100 with width 400 times the
                // mesh width.
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(m_LengthX0, 1.0f, m_LengthY0);
                if (m_VariableJoint0[4] != null)
                    m_VariableJoint0[4].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();
            }
            else
            {
                // Single-mesh joint 0 is drawn directly in the base frame, with no extra
                // placement.
                GL.Color3(0.4f, 0.4f, 0.4f);
                if (jointsCAD[0] != null)
                    jointsCAD[0].Draw(color, colorOutlines, viztemp);
            }

            viztemp = Visualization(1);
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                // The axis 0 move is applied outside any push, so it stays in effect for joint 1,
                // joint 2 and the tool.
                double[] dir = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);

                GL.PushMatrix();
                // The joint 1 pieces sit at base height in a single column at -OffsetX1, running
                // from OffsetY1 down by LengthY0.
                GL.Translate(-m_OffsetX1, 0, m_OffsetY1);
                if (m_VariableJoint1[0] != null)
                    m_VariableJoint1[0].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                // End piece at the far end of the joint 1 column, LengthY0 below OffsetY1.
                GL.Translate(-m_OffsetX1, 0, m_OffsetY1 - m_LengthY0);
                if (m_VariableJoint1[2] != null)
                    m_VariableJoint1[2].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();

                GL.PushMatrix();
                // Middle piece, stretched by LengthY0 to join the two end pieces.
                GL.Translate(-m_OffsetX1, 0, m_OffsetY1 - 0.5f * m_LengthY0);
                GL.Scale(1.0f, 1.0f, m_LengthY0);
                if (m_VariableJoint1[1] != null)
                    m_VariableJoint1[1].Draw(color, colorOutlines, viztemp);
                GL.PopMatrix();
            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);

                // add axis1 translation
                double[] dir = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);

                if (jointsCAD[1] != null)
                    jointsCAD[1].Draw(color, colorOutlines, viztemp);
            }

            // Each joint draws with its own visualization mode, fetched by its index just before
            // that joint is drawn.
            viztemp = Visualization(2);

            GL.Color3(0.4f, 0.4f, 0.4f);

            // add axis2 translation
            double[] dir2 = (position.axis[1] * dirA2).ToOpenGLArray();
            // Axis 1 is added on top of the axis 0 move still in the matrix. The joint 2 origin
            // therefore sits at axis[0]*dirA1 + axis[1]*dirA2.
            GL.Translate(dir2[0], dir2[1], dir2[2]);

            // The inner push keeps the tool's own transforms away from the outer matrix.
            GL.PushMatrix();
            GL.Translate(0, 0, 0);
            if (jointsCAD[2] != null)
                jointsCAD[2].Draw(color, colorOutlines, viztemp);

            // Draw tool:
            DrawTool();
            // Balances the inner push around joint 2 and the tool.
            GL.PopMatrix();

            // Balances the first push, restoring the matrix the caller had.
            GL.PopMatrix();
        }
        /// <summary>
        /// Simplified view: a single 10x50 box is placed by a chain of rotations and translations.
        /// Each axis value moves along the local Y of the frame set up by the rotations before it.
        /// </summary>
        private void UpdateGraphicsCubes()
        {
            double x = position.mat[0, 3];
            double y = position.mat[1, 3];
            double z = position.mat[2, 3];

            GL.PushMatrix();
            // The offset translation uses the same Y-up swap as the CAD path. The three offset
            // rotations are applied about Z first, then about the Y and X axes.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));
            // Lighting is switched off here so that the cube keeps its flat colours.
            GL.Disable(EnableCap.Lighting);

            // put it in the axis unit were robot and world coincide (Y up)
            GL.Rotate(-90, 0, 0, 1);

            // axis 1
            GL.Translate(0, (float)position.axis[0], 0);

            // axis 2
            GL.Rotate(-90, 1, 0, 0);
            // After the -90° turn about X, this local Y move follows the second axis.
            GL.Translate(0, (float)position.axis[1], 0);

            // axis 3
            GL.Rotate(90, 0, 0, 1);
            // The third axis value moves the box along the local Y left by the 90° turn about Z.
            GL.Translate(0, (float)position.axis[2], 0);

            // put it back to Y up
            GL.Rotate(-90, 1, 0, 0);

            // The box is 10 units wide and 50 tall, standing on its local origin.
            Cube(10, 50);

            GL.PopMatrix();
        }

        /// <summary>
        /// Draws a box from y=0 to y=height, centred in x and z, as 24 vertices making six quads.
        /// It is drawn once filled in mid-grey and then again as dark outlines.
        /// </summary>
        private void Cube(float width, float height)
        {
            // Sets the line width for the outline pass. It has no effect on the filled pass.
            GL.LineWidth(3);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Quads);           // Draw The Cube Using quads
            GL.Color3(0.4f, 0.4f, 0.4f);    // color

            // A width of 10 puts the faces at ±5 in x and z. The four vertices of each face follow
            // one another.
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.End();  // End Drawing The Cube
            // The same six faces are drawn again in line mode to give the box its edges. The
            // polygon mode is still Line when the method returns.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Begin(PrimitiveType.Quads);           // Draw The Cube Using quads
            GL.Color3(0.1f, 0.1f, 0.1f);    // color

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, 0, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.End();  // End Drawing The Cube
        }
    }
}
