/*
 * Draws a robot that moves along three straight axes with OpenGL, either from CAD meshes or as a
 * single flat-coloured cube. Init reads direction vectors, a detail flag, trail settings and
 * optional "variable joint" sizes from an XML file, then loads meshes from the folder that holds
 * that file. Variable-joint mode swaps the single meshes of joints 0, 1 and 3 for sets of pieces
 * that are placed and stretched by the configured offsets and lengths. UpdateGraphics chooses the
 * CAD or cube path from the detail flag and stacks each joint's axis translation on the previous
 * one before the tool is drawn. Init must run before drawing, because it sets the colours the CAD
 * path passes to every mesh.
 */
using System;
using System.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System.Globalization;
using log4net;
using System.Reflection;
using System.Xml;

using DataTypes;
using Vector3 = DataTypes.Vector3;

namespace Visualization
{
    public class VisualizationRobotCartesian1Axis : VisualizationBase
    {
        /// <summary>
        /// One logger for the whole class; it records config parse failures, load success and CAD
        /// load errors.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Fill and outline colours passed to every CAD piece; they stay null until the end of
        /// Init.
        /// </summary>
        private float[] color;
        private float[] colorOutlines;

        #region Cartesian1Axis_variables
        /// <summary>
        /// Default travel direction of each axis, used until a Kinematic element replaces them;
        /// each joint is shifted by its axis value times its direction.
        /// </summary>
        Vector3 dirA1 = new Vector3(1, 0, 0);
        Vector3 dirA2 = new Vector3(0, 0, 1);
        Vector3 dirA3 = new Vector3(0, 1, 0);


        //Alternative variables in case variable joints flag is true:
        bool m_bVariableJoints;
        /// <summary>
        /// Nine pieces of the base, laid out as a 3x3 grid: 0, 2, 6 and 8 are corners, 1, 3, 5 and
        /// 7 are edges, and 4 is the centre.
        /// </summary>
        CADModel[] m_VariableJoint0;
        /// <summary>
        /// Offsets are given in robot axes and mapped to GL as (-X, Z, Y) when drawn; LengthX0 and
        /// LengthY0 give the size of the base grid.
        /// </summary>
        float m_OffsetX0, m_OffsetY0, m_OffsetZ0;
        float m_LengthX0, m_LengthY0;
        /// <summary>
        /// Three pieces of joint 1: two end pieces and one middle piece that is stretched between
        /// them.
        /// </summary>
        CADModel[] m_VariableJoint1;
        float m_OffsetX1, m_OffsetY1, m_OffsetZ1;
        /// <summary>
        /// Three pieces of joint 3, stacked along the GL Y axis over a height of m_LengthZ3.
        /// </summary>
        CADModel[] m_VariableJoint3;
        float m_OffsetX3, m_OffsetY3, m_OffsetZ3;
        float m_LengthZ3;

        #endregion

        /// <summary>
        /// Class constructor
        /// </summary>
        public VisualizationRobotCartesian1Axis() : base()
        {
            // Holds a neutral state until SetConfig or Init replaces it.
            position = new RobotState(0, 0, 0);

            // One slot per joint (0 to 3); slots stay null until LoadCAD fills them, and the draw
            // code skips null slots.
            jointsCAD = new CADModel[4];

            // Prepare alternative variables in case variable joints:
            m_bVariableJoints = false;
            // The array sizes match the loop bounds in FlipMeshes and LoadCAD (9, 3, 3); changing
            // one without the others breaks indexing.
            m_VariableJoint0 = new CADModel[9];
            m_VariableJoint1 = new CADModel[3];
            m_VariableJoint3 = new CADModel[3];
        }
        ~VisualizationRobotCartesian1Axis()
        {

        }

        public override void SetConfig(RobotState pos)
        {
            // Stores a copy of the given state, so later changes to the caller's object do not
            // move the drawing.
            base.SetConfig(pos);

            position = new RobotState(pos);
        }

        public override void Init(string path)
        {
            base.Init(path);

            // These start values are what the robot shows after Init, whatever the file contains:
            // the XML below never changes joints.
            RobotState joints = new RobotState(0, 0, 1000);  // Position at initialization (degrees and mm)
            joints.axis[0] = 0; //0 initial position on the axis, in degrees
            joints.axis[1] = 20;
            joints.axis[2] = 110;

            string[] dummy;
            
            // Open the file containing the configuration parameters
            try
            {
                // Any failure inside this block drops to the outer catch and keeps the values
                // parsed up to that point. For example, if dirA2 is missing, GetAttribute returns
                // null, Split throws, and dirA1 is updated while dirA2 and dirA3 keep their
                // defaults.
                XmlTextReader reader = new XmlTextReader(path);

                reader.MoveToContent();

                // Read Robot node and its attributes
                while (reader.Read())
                {
                    //If this is an element node
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Kinematic")
                        {
                            // Each direction attribute must hold three numbers separated by single
                            // spaces, such as "1 0 0"; the invariant culture makes "0.5" parse the
                            // same on every locale.
                            dummy = reader.GetAttribute("dirA1").Split(' ');
                            dirA1 = new Vector3(double.Parse(dummy[0], CultureInfo.InvariantCulture), double.Parse(dummy[1], CultureInfo.InvariantCulture), double.Parse(dummy[2], CultureInfo.InvariantCulture));

                            dummy = reader.GetAttribute("dirA2").Split(' ');
                            dirA2 = new Vector3(double.Parse(dummy[0], CultureInfo.InvariantCulture), double.Parse(dummy[1], CultureInfo.InvariantCulture), double.Parse(dummy[2], CultureInfo.InvariantCulture));

                            dummy = reader.GetAttribute("dirA3").Split(' ');
                            dirA3 = new Vector3(double.Parse(dummy[0], CultureInfo.InvariantCulture), double.Parse(dummy[1], CultureInfo.InvariantCulture), double.Parse(dummy[2], CultureInfo.InvariantCulture));
                        }
                        else if (reader.Name == "Graphics")
                        {
                            // Picks the drawing path: true loads and draws meshes, false draws the
                            // cube.
                            flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                        }
                        else if (reader.Name == "Trail")
                        {
                            ReadTrailSettings(reader);
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            // All twelve attributes must be present and numeric. If any is
                            // missing, float.Parse gets null and throws, and the whole set is
                            // rejected by the catch below.
                            string m_OffsetX0_dummy = reader.GetAttribute("OffsetX0");
                            string m_OffsetY0_dummy = reader.GetAttribute("OffsetY0");
                            string m_OffsetZ0_dummy = reader.GetAttribute("OffsetZ0");
                            string m_LengthX0_dummy = reader.GetAttribute("LengthX0");
                            string m_LengthY0_dummy = reader.GetAttribute("LengthY0");

                            string m_OffsetX1_dummy = reader.GetAttribute("OffsetX1");
                            string m_OffsetY1_dummy = reader.GetAttribute("OffsetY1");
                            string m_OffsetZ1_dummy = reader.GetAttribute("OffsetZ1");

                            string m_OffsetX3_dummy = reader.GetAttribute("OffsetX3");
                            string m_OffsetY3_dummy = reader.GetAttribute("OffsetY3");
                            string m_OffsetZ3_dummy = reader.GetAttribute("OffsetZ3");
                            string m_LengthZ3_dummy = reader.GetAttribute("LengthZ3");

                            try
                            {
                                m_OffsetX0 = float.Parse(m_OffsetX0_dummy, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(m_OffsetY0_dummy, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(m_OffsetZ0_dummy, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(m_LengthX0_dummy, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(m_LengthY0_dummy, CultureInfo.InvariantCulture);

                                m_OffsetX1 = float.Parse(m_OffsetX1_dummy, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(m_OffsetY1_dummy, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(m_OffsetZ1_dummy, CultureInfo.InvariantCulture);

                                m_OffsetX3 = float.Parse(m_OffsetX3_dummy, CultureInfo.InvariantCulture);
                                m_OffsetY3 = float.Parse(m_OffsetY3_dummy, CultureInfo.InvariantCulture);
                                m_OffsetZ3 = float.Parse(m_OffsetZ3_dummy, CultureInfo.InvariantCulture);
                                m_LengthZ3 = float.Parse(m_LengthZ3_dummy, CultureInfo.InvariantCulture);

                                // Variable mode is switched on only after every value has parsed.
                                // The fields already assigned keep their values, but they are not
                                // used while the flag is false.
                                m_bVariableJoints = true;
                            }
                            catch (Exception ex)
                            {
                                log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                reader.Close(); //Finished with XmlTextReader
            }
            catch (Exception ex)
            {
                // Both a missing file and a missing attribute land here; drawing then continues
                // with the defaults and any values read before the error.
                log.Error("VisualizationRobotCartesian:  Robot ini file not found or missing/corrupt parameter. Using standard values");
                log.ErrorFormat(ex.Message);
            }

            // The robot always starts at the fixed start values above.
            position = new RobotState(joints);

            // Cuts the file name off the path so the meshes are looked up next to the XML. For
            // example, "C:\cfg\robot.xml" splits into a last segment of "robot.xml" (9 characters)
            // and becomes "C:\cfg\". The split uses backslashes only.
            dummy = path.Split('\\');
            int ncharfile = dummy[dummy.Length - 1].Length;

            string newPath = path.Remove(path.Length - ncharfile);
            
            // Meshes are loaded only when the detail flag is set; otherwise jointsCAD keeps the
            // empty slots made in the constructor.
            if (flagDetails)
                LoadCAD(newPath);

            color = new float[3] { 0.3f, 0.3f, 1f };
            colorOutlines = new float[3] { 0.3f, 0.1f, 0.1f };
        }
        #region Particular_robot_Methods

        /// <summary>
        /// FlipMesh allows changes in the rotation sense (axis) of the CAD Model, from Clockwise (CW) to Counterclockwise (CCW) and viceversa.
        /// </summary>
        /// <param name="fm"></param>
        public override void FlipMeshes(bool fm)
        {
            // Variable pieces are flipped only in variable mode, and null slots for missing piece
            // files are skipped.
            base.FlipMeshes(fm);

            if (m_bVariableJoints)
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
                for (int i = 0; i < 3; i++)
                {
                    if (m_VariableJoint3[i] != null)
                        m_VariableJoint3[i].FlipMesh(fm);
                }
            }
        }

        #endregion

        #region DrawMethods

        private void LoadCAD(string path)
        {
            try
            {
                // A fresh array, so slots not reached before an exception stay null and are
                // skipped when drawing.
                jointsCAD = new CADModel[4];

                // In variable mode slot 0 is left null and the pieces Joint0_1.obj to Joint0_9.obj
                // are read instead. Piece file n goes into index n-1, which the draw code uses as
                // a grid position.
                if (m_bVariableJoints)
                {
                    jointsCAD[0] = null;
                    for (int i = 0; i < 9; i++)
                    {
                        string fullpath = Path.GetFullPath(path + "Joint0_" + (i + 1) + ".obj");
                        // A missing piece file is allowed: its slot is set to null and that part
                        // of the grid is not drawn.
                        if (File.Exists(fullpath))
                        {
                            m_VariableJoint0[i] = new CADModel();
                            m_VariableJoint0[i].ReadFile(fullpath);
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
                    // Without variable mode the single file is read directly with no existence
                    // check. If reading throws, the catch below ends loading, and the later joints
                    // stay null.
                    jointsCAD[0].ReadFile(path + "Joint0.obj");
                }

                if (m_bVariableJoints)
                {
                    jointsCAD[1] = null;
                    for (int i = 0; i < 3; i++)
                    {
                        string fullpath = Path.GetFullPath(path + "Joint1_" + (i + 1) + ".obj");
                        if (File.Exists(fullpath))
                        {
                            m_VariableJoint1[i] = new CADModel();
                            m_VariableJoint1[i].ReadFile(fullpath);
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

                // Joint 2 has no variable form, so it always comes from a single file.
                jointsCAD[2] = new CADModel();
                jointsCAD[2].ReadFile(path + "Joint2.obj");

                if (m_bVariableJoints)
                {
                    jointsCAD[3] = null;
                    for (int i = 0; i < 3; i++)
                    {
                        string fullpath = Path.GetFullPath(path + "Joint3_" + (i + 1) + ".obj");
                        if (File.Exists(fullpath))
                        {
                            m_VariableJoint3[i] = new CADModel();
                            m_VariableJoint3[i].ReadFile(fullpath);
                        }
                        else
                        {
                            m_VariableJoint3[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[3] = new CADModel();
                    jointsCAD[3].ReadFile(path + "Joint3.obj");
                }

                log.Info("Robot loaded successfully!");

            }
            catch (Exception er)
            {
                // Load errors are logged at debug level only, and the robot draws whatever loaded
                // before the failure.
                log.DebugFormat(er.Message);
            }
        }


        /// <summary>
        /// Draw Graphics, executed by Canvas at a fixed simulation frequency
        /// </summary>
        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            // The modelview stack depth is recorded so that, if drawing throws between a push and
            // a pop, the stack can be unwound to this level and the next frame starts balanced.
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
                // The exception itself is dropped; the frame shows whatever was drawn before it.
                PopMatrixTo(stackDepth);
            }

            // Runs after the robot is drawn and also after a failed draw.
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            float xe = position.mat[0, 3];
            float ye = position.mat[1, 3];
            float ze = position.mat[2, 3];


            // Everything up to the matching pop at the end of this method is relative to this
            // saved matrix. That includes the axis translations, which are not popped between
            // joints.
            GL.PushMatrix();	// Only for trying things from BottomView

            // The robot's X, Y, Z offset is mapped to GL as (x, z, -y), so robot Z becomes GL up.
            // For example, an offset of (100, 200, 300) translates by (100, 300, -200).
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);

            // The rotations are applied in X, Z, Y order, and each orientation component is paired
            // with the GL axis that matches the translation mapping above.
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));    // X rotation
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));   // Z rotation
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));    // Y rotation

            // Each joint asks for its own visualization mode by index before it is drawn.
            VizMode visualization = Visualization(0);

            // Draw Joint0
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);

                // Each piece sits inside its own push/pop, so piece offsets and scales do not
                // carry over to the next piece or the next joint.
                GL.PushMatrix();
                // The four corners go at (0,0), (0,-LengthY0), (LengthX0,0) and
                // (LengthX0,-LengthY0) from the base offset. For example, with zero offsets,
                // LengthX0 = 1000 and LengthY0 = 500, corner 8 is at GL (1000, 0, -500).
                GL.Translate(-m_OffsetX0, m_OffsetZ0, m_OffsetY0);
                if (m_VariableJoint0[0] != null)
                    m_VariableJoint0[0].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0, m_OffsetZ0, m_OffsetY0-m_LengthY0);
                if (m_VariableJoint0[2] != null)
                    m_VariableJoint0[2].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0);
                if (m_VariableJoint0[6] != null)
                    m_VariableJoint0[6].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0-m_LengthY0);
                if (m_VariableJoint0[8] != null)
                    m_VariableJoint0[8].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                // Edge pieces are centred at the midpoint of their side and scaled along that side
                // by its length, so a piece one unit long fills the gap between the corners.
                GL.Translate(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 -0.5f * m_LengthY0);
                GL.Scale(1, 1, m_LengthY0);
                if (m_VariableJoint0[1] != null)
                    m_VariableJoint0[1].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0);
                GL.Scale(m_LengthX0, 1, 1);
                if (m_VariableJoint0[3] != null)
                    m_VariableJoint0[3].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0-m_LengthY0);
                GL.Scale(m_LengthX0, 1, 1);
                if (m_VariableJoint0[5] != null)
                    m_VariableJoint0[5].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(1, 1, m_LengthY0);
                if (m_VariableJoint0[7] != null)
                    m_VariableJoint0[7].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                // The centre piece is placed at the middle of the rectangle and scaled in both
                // directions. With the numbers above it sits at (500, 0, -250) and is scaled by
                // (1000, 1, 500).
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(m_LengthX0, 1, m_LengthY0);
                if (m_VariableJoint0[4] != null)
                    m_VariableJoint0[4].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();
            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                if (jointsCAD[0] != null)
                    jointsCAD[0].Draw(color, colorOutlines, visualization);
            }

            visualization = Visualization(1);

            // Draw Joint1
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                // This translation is not pushed, so it stays in effect for joints 1, 2 and 3 and
                // for the tool. Joint 1 is therefore drawn moved by axis[0] along dirA1.
                double[] dir = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);

                GL.PushMatrix();
                GL.Translate(-m_OffsetX1, m_OffsetZ1, m_OffsetY1);
                if (m_VariableJoint1[0] != null)
                    m_VariableJoint1[0].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                // Joint 1 uses the base's LengthY0 for its span, so its end pieces line up with
                // the base grid along that side.
                GL.Translate(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - m_LengthY0);
                if (m_VariableJoint1[2] != null)
                    m_VariableJoint1[2].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();
                                
                GL.PushMatrix();
                GL.Translate(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - 0.5f * m_LengthY0);
                GL.Scale(1, 1, m_LengthY0);
                if (m_VariableJoint1[1] != null)
                    m_VariableJoint1[1].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();
            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                double[] dir = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);

                if (jointsCAD[1] != null)
                    jointsCAD[1].Draw(color, colorOutlines, visualization);
            }

            // Draw Joint2
            visualization = Visualization(2);
            GL.Color3(0.4f, 0.4f, 0.4f);
            // It adds on top of the joint 1 shift, so joint 2 sits at axis[0]*dirA1 +
            // axis[1]*dirA2.
            double[] dir2 = (position.axis[1] * dirA2).ToOpenGLArray();
            GL.Translate(dir2[0], dir2[1], dir2[2]);
            if (jointsCAD[2] != null)
                 jointsCAD[2].Draw(color, colorOutlines, visualization);

            // Draw Joint3
            visualization = Visualization(3);
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                // A third shift on top of the other two; joint 3 and the tool sit at the sum of
                // all three axis moves.
                double[] dir = (position.axis[2] * dirA3).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);

                GL.PushMatrix();
                GL.Translate(-m_OffsetX3, m_OffsetZ3, m_OffsetY3);
                if (m_VariableJoint3[0] != null)
                    m_VariableJoint3[0].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                // Joint 3 pieces run upward in GL Y: one end at OffsetZ3, the other LengthZ3
                // higher, and the middle piece stretched between them.
                GL.Translate(-m_OffsetX3, m_OffsetZ3 + m_LengthZ3, m_OffsetY3);
                if (m_VariableJoint3[2] != null)
                    m_VariableJoint3[2].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();

                GL.PushMatrix();
                GL.Translate(-m_OffsetX3, m_OffsetZ3 + 0.5f * m_LengthZ3, m_OffsetY3);
                GL.Scale(1, m_LengthZ3, 1);
                if (m_VariableJoint3[1] != null)
                    m_VariableJoint3[1].Draw(color, colorOutlines, visualization);
                GL.PopMatrix();
            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                double[] dir = (position.axis[2] * dirA3).ToOpenGLArray();
                GL.Translate(dir[0], dir[1], dir[2]);
                if (jointsCAD[3] != null)
                    jointsCAD[3].Draw(color, colorOutlines, visualization);
            }

            // Drawn after the three accumulated translations, so the tool follows the end of the
            // last axis.
            DrawTool();

            // Undoes the base offset, the rotations and all axis translations in one step.
            GL.PopMatrix();	    // Only for trying things from BottomView
        }

        private void UpdateGraphicsCubes()
        {
            float xe = position.mat[0, 3];
            float ye = position.mat[1, 3];
            float ze = position.mat[2, 3];


            GL.PushMatrix();	// Only for trying things from BottomView

            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);

            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));    // X rotation
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));   // Z rotation
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));    // Y rotation

            // Lighting is turned off before the flat-coloured cube is drawn, and this method does
            // not turn it back on.
            GL.Disable(EnableCap.Lighting);

            // Each axis is applied as a move along the current Y after a quarter turn. The
            // rotations put axis[0], axis[1] and axis[2] on different directions, and the final
            // turn sets how the cube stands.
            GL.Rotate(-90.0f, 0, 0, 1);
            GL.Translate(0.0f, position.axis[0], 0.0f);
            GL.Rotate(-90.0f, 1, 0, 0);
            GL.Translate(0.0f, position.axis[1], 0.0f);
            GL.Rotate(90.0f, 0, 0, 1);
            GL.Translate(0.0f, position.axis[2], 0.0f);
            GL.Rotate(-90.0f, 1, 0, 0);

            // Only one cube is drawn, at the end point of the three moves; the individual joints
            // are not shown in this mode.
            Cube(10.0f, 50f);

            GL.PopMatrix();	    // Only for trying things from BottomView
        }

        /// <summary>
        /// Draws a box with a square base of side width, rising from y = 0 to y = height. For
        /// example, Cube(10, 50) spans x and z from -5 to 5 and y from 0 to 50.
        /// </summary>
        private void Cube(float width, float height)
        {
            GL.LineWidth(3.0f);
            // The first pass fills the six faces in grey.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Begin(PrimitiveType.Quads);

            GL.Color3(0.4f, 0.4f, 0.4f);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);

            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);

            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);

            GL.End();

            // The second pass sends the same six quads in line mode with a darker colour to
            // outline the edges. Polygon mode is left as Line and line width as 3 when the method
            // returns, and later drawing inherits both.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);

            GL.Begin(PrimitiveType.Quads);

            GL.Color3(0.1f, 0.1f, 0.1f);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);

            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);

            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, 0.0f, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);

            GL.End();
        }

        #endregion
    }
}
