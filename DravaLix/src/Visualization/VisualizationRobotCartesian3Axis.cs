/*
 * Draws a three-axis Cartesian robot with OpenGL, either as detailed CAD meshes or as a simple
 * box. Init reads an XML robot file for axis directions, the detail flag, trail settings and
 * optional variable-joint dimensions. It then sets a fixed home position and loads .obj meshes
 * from that file's folder; the variable-joint flag it parsed decides which mesh files LoadCAD
 * opens. On each frame UpdateGraphics picks the CAD or box path from the detail flag. Both paths
 * push a matrix, apply the mounting offset, translate by each axis value in turn so later joints
 * ride on earlier ones, and pop the matrix again. Init must run before drawing, because the colour
 * arrays are created there.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using DataTypes;
using Visualization;

namespace Visualization
{
    /// <summary>
    /// Joints are held either as fixed meshes in jointsCAD slots 0 to 3 or, in variable mode, as
    /// pieces in three extra arrays; which set gets filled depends on m_bVariableJoints when the
    /// meshes are loaded.
    /// </summary>
    public class VisualizationRobotCartesian3Axis : VisualizationBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created at the end of Init and passed to every CAD Draw call, so they stay null until
        /// Init has run.
        /// </summary>
        float[] color; //color for visualization
        float[] colorOutlines; //color for visualization

        /// <summary>
        /// Per-axis directions; each axis value is multiplied by its vector to get that joint's
        /// translation. These defaults stay in place when the robot file has no Kinematic element.
        /// </summary>
        Vector3 dirA1 = new Vector3(1, 0, 0);
        Vector3 dirA2 = new Vector3(0, 0, 1);
        Vector3 dirA3 = new Vector3(0, 1, 0);

        /// <summary>
        /// True only when every VariableJoints attribute parsed. In that case joints 0, 1 and 3 are
        /// built from pieces placed by the offsets and lengths below instead of from one mesh each.
        /// </summary>
        bool m_bVariableJoints;
        /// <summary>
        /// Nine base pieces laid out as a 3x3 grid with index = 3 * column + row: corners 0, 2, 6
        /// and 8, edges 1, 3, 5 and 7, centre 4. Columns step along X by LengthX0 and rows along Y
        /// by LengthY0.
        /// </summary>
        CADModel[] m_VariableJoint0;
        float m_OffsetX0, m_OffsetY0, m_OffsetZ0, m_LengthX0, m_LengthY0;
        /// <summary>
        /// Three pieces each for joints 1 and 3: end pieces at indices 0 and 2 and a stretched
        /// middle piece at index 1.
        /// </summary>
        CADModel[] m_VariableJoint1;
        float m_OffsetX1, m_OffsetY1, m_OffsetZ1;
        CADModel[] m_VariableJoint3;
        float m_OffsetX3, m_OffsetY3, m_OffsetZ3, m_LengthZ3;

        /// <summary>
        /// These array sizes must match the fixed loop bounds 9, 3 and 3 used in LoadCAD and
        /// FlipMeshes.
        /// </summary>
        public VisualizationRobotCartesian3Axis()
        {
            position = new RobotState(0, 0, 0);
            jointsCAD = new CADModel[4];
            m_bVariableJoints = false;
            m_VariableJoint0 = new CADModel[9];
            m_VariableJoint1 = new CADModel[3];
            m_VariableJoint3 = new CADModel[3];
        }
        ~VisualizationRobotCartesian3Axis()
        { }
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);
            // Replaces position with a new RobotState built from pos, so the next frame draws the
            // joints at the new axis values.
            position = new RobotState(pos);
        }
        public override void Init(string path)
        {
            base.Init(path);
            string[] param;
            // Applied after the file is read, whatever the file contains: axes 0, 1 and 2 start at
            // 0, 20 and 110.
            RobotState homePosition = new RobotState(0, 0, 1000);
            homePosition.axis[0] = 0;
            homePosition.axis[1] = 20;
            homePosition.axis[2] = 110;

            //READ ROBOT FILE
            //----------------------------------------------------------
            try
            {
                // path names the robot file itself; after parsing, the same string is cut down to
                // its folder to find the mesh files.
                XmlTextReader reader = new XmlTextReader(path);
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                reader.XmlResolver = null;

                reader.MoveToContent();
                // Walks every node in document order. Elements that appear more than once
                // overwrite the values from earlier ones.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Kinematic")
                        {
                            // Values are space-separated, for example "1 0 0", and parsed with the
                            // invariant culture so a dot is always the decimal mark. A missing
                            // attribute makes GetAttribute return null and Split throw, which
                            // jumps to the outer catch and stops reading the rest of the file;
                            // values already read are kept.
                            param = reader.GetAttribute("dirA1").Split(' ');
                            dirA1 = new Vector3(
                                Double.Parse(param[0], CultureInfo.InvariantCulture),
                                Double.Parse(param[1], CultureInfo.InvariantCulture),
                                Double.Parse(param[2], CultureInfo.InvariantCulture));

                            param = reader.GetAttribute("dirA2").Split(' ');
                            dirA2 = new Vector3(
                                Double.Parse(param[0], CultureInfo.InvariantCulture),
                                Double.Parse(param[1], CultureInfo.InvariantCulture),
                                Double.Parse(param[2], CultureInfo.InvariantCulture));

                            param = reader.GetAttribute("dirA3").Split(' ');
                            dirA3 = new Vector3(
                                Double.Parse(param[0], CultureInfo.InvariantCulture),
                                Double.Parse(param[1], CultureInfo.InvariantCulture),
                                Double.Parse(param[2], CultureInfo.InvariantCulture));
                        }
                      else if (reader.Name == "Graphics")
                        {
                            // A missing or non-boolean attribute throws and ends parsing through
                            // the outer catch, leaving flagDetails unchanged.
                            flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                        }
                      else if (reader.Name == "Trail")
                        {
                            ReadTrailSettings(reader);
                        }
                      else if (reader.Name == "VariableJoints")
                        {
                            // All twelve attributes are read as strings first. Each one must be
                            // present, because a missing one is null and float.Parse then throws.
                            String offsetX0 = reader.GetAttribute("OffsetX0");
                            String offsetY0 = reader.GetAttribute("OffsetY0");
                            String offsetZ0 = reader.GetAttribute("OffsetZ0");
                            String lengthX0 = reader.GetAttribute("LengthX0");
                            String lengthY0 = reader.GetAttribute("LengthY0");

                            String offsetX1 = reader.GetAttribute("OffsetX1");
                            String offsetY1 = reader.GetAttribute("OffsetY1");
                            String offsetZ1 = reader.GetAttribute("OffsetZ1");

                            String offsetX3 = reader.GetAttribute("OffsetX3");
                            String offsetY3 = reader.GetAttribute("OffsetY3");
                            String offsetZ3 = reader.GetAttribute("OffsetZ3");
                            String lengthZ3 = reader.GetAttribute("LengthZ3");
                            try
                            {
                                m_OffsetX0 = float.Parse(offsetX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(offsetY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(offsetZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(lengthX0, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(lengthY0, CultureInfo.InvariantCulture);

                                m_OffsetX1 = float.Parse(offsetX1, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(offsetY1, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(offsetZ1, CultureInfo.InvariantCulture);

                                m_OffsetX3 = float.Parse(offsetX3, CultureInfo.InvariantCulture);
                                m_OffsetY3 = float.Parse(offsetY3, CultureInfo.InvariantCulture);
                                m_OffsetZ3 = float.Parse(offsetZ3, CultureInfo.InvariantCulture);
                                m_LengthZ3 = float.Parse(lengthZ3, CultureInfo.InvariantCulture);

                                // Set last, so it only becomes true once all twelve values have
                                // parsed.
                                m_bVariableJoints = true;
                            }
                            catch (Exception ex)
                            {
                                // A bad value switches variable mode off, but reading the rest of
                                // the file continues. Fields parsed before the bad one keep their
                                // new values.
                                log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);
                                m_bVariableJoints = false;
                            }

                        }
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                // Parsing stops here but Init goes on, so the home position, mesh loading and
                // colours below still run with whatever values were read.
                log.Error("VisualizationRobotCartesian:  Robot ini file not found or missing/corrupt parameter. Using standard values");
                log.ErrorFormat(ex.Message);
            }
            //Apply home position of robot
            position = new RobotState(homePosition);

            //LOAD CAD FILES
            //----------------------------------------------------------
            string[] pathSplit = path.Split('\\');
            // Strips the file name after the last backslash. For example, "C:\robots\cart.xml" has
            // a last segment of 8 characters, which leaves "C:\robots\". A path with no backslash
            // leaves an empty folder, so mesh names resolve against the working directory.
            int temp = pathSplit[pathSplit.Length - 1].Length;
            string folderPath = path.Remove(path.Length - temp);
            // Meshes are loaded only in detailed mode; otherwise only the box path draws, which
            // needs no meshes.
            if (flagDetails)
            {
                LoadCAD(folderPath);
            }

            //INITIALIZE COLORS FOR VISUALIZATION
            color = new float[3];
            // Outline colour handed to each CAD Draw alongside the fill colour above.
            colorOutlines = new float[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1f;
            colorOutlines[0] = (float)(0.3);
            colorOutlines[1] = (float)(0.1);
            colorOutlines[2] = (float)(0.1);
        }


        /// <summary>
        /// The base handles its own meshes first, then the flag is passed to every loaded variable
        /// piece. Slots left null by missing files are skipped.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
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

        /// <summary>
        /// Must run after the file is parsed, because m_bVariableJoints decides which files are
        /// opened. path already ends with the separator, so file names are appended to it directly.
        /// </summary>
        private void LoadCAD(string path)
        {
            try
            {
                // A fresh array, so the slots for joints that use pieces stay null and the draw
                // code skips them.
                jointsCAD = new CADModel[4];

                //LOAD VARIABLE ARMS FOR JOINT 0
                if (m_bVariableJoints)
                {
                    jointsCAD[0] = null;
                    for (int i = 0; i < 9; i++)
                    {
                        // Files are numbered from 1, so slot i holds Joint0_(i+1).obj; for
                        // example, the centre slot 4 comes from Joint0_5.obj. A missing file only
                        // leaves that piece undrawn.
                        string filename = path + "Joint0_" + (i + 1) + ".obj";
                        string path2 = System.IO.Path.GetFullPath(filename);
                        if (System.IO.File.Exists(path2))
                        {
                            m_VariableJoint0[i] = new CADModel();
                            m_VariableJoint0[i].ReadFile(path2);
                        }
                        else
                        {
                            m_VariableJoint0[i] = null;
                        }
                    }
                }
                else
                {
                    // Non-variable mode loads one mesh per joint with no existence check; any
                    // exception is handled by the catch below.
                    jointsCAD[0] = new CADModel(); jointsCAD[0].ReadFile(path + "Joint0.obj");
                }


                //LOAD VARIABLE ARMS FOR JOINT 1
                if (m_bVariableJoints)
                {
                    jointsCAD[1] = null;
                    for (int i = 0; i < 3; i++)
                    {
                        string filename = path + "Joint1_" + (i + 1) + ".obj";
                        string path2 = System.IO.Path.GetFullPath(filename);
                        if (System.IO.File.Exists(path2))
                        {
                            m_VariableJoint1[i] = new CADModel();
                            m_VariableJoint1[i].ReadFile(path2);
                        }
                        else
                        {
                            m_VariableJoint1[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[1] = new CADModel(); jointsCAD[1].ReadFile(path + "Joint1.obj");
                }

                //──────────────────────────────────────────────────────────

                jointsCAD[2] = new CADModel(); jointsCAD[2].ReadFile(path + "Joint2.obj");

                //LOAD VARIABLE ARMS FOR JOINT 3
                if (m_bVariableJoints)
                {
                    jointsCAD[3] = null;
                    for (int i = 0; i < 3; i++)
                    {
                        string filename = path + "Joint3_" + (i + 1) + ".obj";
                        string path2 = System.IO.Path.GetFullPath(filename);
                        if (System.IO.File.Exists(path2))
                        {
                            m_VariableJoint3[i] = new CADModel();
                            m_VariableJoint3[i].ReadFile(path2);
                        }
                        else
                        {
                            m_VariableJoint3[i] = null;
                        }
                    }
                }
                else
                {
                    jointsCAD[3] = new CADModel(); jointsCAD[3].ReadFile(path + "Joint3.obj");
                }

                //──────────────────────────────────────────────────────────

                log.Info("Robot loaded successfully!");
            }
            catch (Exception ex)
            {
                // Any exception stops loading the remaining meshes and is logged at debug level
                // only. Init carries on, so those slots stay null and are not drawn.
                log.DebugFormat(ex.Message);
            }
        }





        /// <summary>
        /// Any exception from drawing the robot itself is logged and caught so the base class still
        /// draws the trail and tool state every frame.
        /// </summary>
        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            // The depth is taken before drawing, so a throw between a push and its pop can be
            // unwound to exactly this level before the base draws.
            int stackDepth = ModelviewStackDepth();
            try
            {
                if (flagDetails)
                    UpdateGraphicsCAD(color, colorOutlines);
                else
                    UpdateGraphicsCubes();
            }
            catch (Exception ex)
            {
                log.Error("VisualizationRobotCartesian: drawing failed: " + ex.Message);
                PopMatrixTo(stackDepth);
            }
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }




        /// <summary>
        /// Builds the robot as a chain of matrix translations. The base is drawn at the mount, then
        /// each axis translation is applied without a pop, so every later joint and the tool are
        /// carried along by all earlier axes.
        /// </summary>
        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            GL.PushMatrix();

            // Robot coordinates map to GL as (x, z, -y), so robot z becomes GL up. The mount
            // rotations are then offsetOri.x about GL y, -offsetOri.y about GL z and offsetOri.z
            // about GL x, applied in that order.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.x, new OpenTK.Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new OpenTK.Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new OpenTK.Vector3d(1, 0, 0));

            // Each joint fetches its own mode and passes it to every piece it draws.
            VizMode v = this.Visualization(0);

            //VARIABLE BASE
            if (m_bVariableJoints)
            {
                GL.Color3(.4f, .4f, .4f);
                //GREEN
                GL.PushMatrix();
                // Pieces are placed with GL (x, y, z) = (-X offset, Z offset, Y offset). Unlike
                // the mount offset, X is negated here and Y goes to GL z unnegated.
                GL.Translate(-m_OffsetX0, m_OffsetZ0, m_OffsetY0);
                if (m_VariableJoint0[0] != null) m_VariableJoint0[0].Draw(color, colorOutlines, v);
                GL.PopMatrix();

                //BLUE
                GL.PushMatrix();
                // This corner is LengthY0 away from corner 0 along GL z; for example, OffsetY0 =
                // 100 and LengthY0 = 400 put it at z = -300.
                GL.Translate(-m_OffsetX0, m_OffsetZ0, (m_OffsetY0 - m_LengthY0));
                if (m_VariableJoint0[2] != null) m_VariableJoint0[2].Draw(color, colorOutlines, v);
                GL.PopMatrix();

                //YELLOW
                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 );
                if (m_VariableJoint0[6] != null) m_VariableJoint0[6].Draw(color, colorOutlines, v);
                GL.PopMatrix();

                //RED
                GL.PushMatrix();
                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, (m_OffsetY0 - m_LengthY0));
                if (m_VariableJoint0[8] != null) m_VariableJoint0[8].Draw(color, colorOutlines, v);
                GL.PopMatrix();

                //──────────────────────────////─────────────────────────────

                //Left column
                GL.PushMatrix();

                // Each connecting piece sits at the midpoint between two corners and is scaled by
                // the gap along that one direction. With OffsetY0 = 100 and LengthY0 = 400 it sits
                // at z = -100 and is scaled by 400, so it stretches equally toward the corners at
                // 100 and -300. The push and pop keep the scale from reaching later pieces.
                GL.Translate(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0);

                GL.Scale(1, 1, m_LengthY0);
                if (m_VariableJoint0[1] != null) m_VariableJoint0[1].Draw(color, colorOutlines, v);

                
                GL.PopMatrix();

                //Top Row
                GL.PushMatrix();

                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0);
                GL.Scale(m_LengthX0, 1, 1);
                if (m_VariableJoint0[3] != null) m_VariableJoint0[3].Draw(color, colorOutlines, v);

                GL.PopMatrix();

                //Bottom Row
                GL.PushMatrix();

                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, (m_OffsetY0 - m_LengthY0));
                GL.Scale(m_LengthX0, 1, 1);
                if (m_VariableJoint0[5] != null) m_VariableJoint0[5].Draw(color, colorOutlines, v);
                GL.PopMatrix();

                //Right column
                GL.PushMatrix();

                GL.Translate(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(1, 1, m_LengthY0);

                if (m_VariableJoint0[7] != null) m_VariableJoint0[7].Draw(color, colorOutlines, v);

                GL.PopMatrix();

                //Center
                GL.PushMatrix();

                // The centre piece is scaled along both GL x and z, so it fills the area between
                // the four edge pieces.
                GL.Translate(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0);
                GL.Scale(m_LengthX0, 1, m_LengthY0);
                if (m_VariableJoint0[4] != null) m_VariableJoint0[4].Draw(color, colorOutlines, v);

                GL.PopMatrix();

            }
            else
            {
                GL.Color3(.4f, .4f, .4f);
                // Non-variable base: one mesh drawn at the mount with no axis translation.
                if (jointsCAD[0] != null) jointsCAD[0].Draw(color, colorOutlines, v);
            }


            //ARM1
            v = this.Visualization(1);
            if (m_bVariableJoints)
            {
                GL.Color3(.4f, .4f, .4f);
         
                
                
                // This translation is not inside a push, so it stays on the matrix for the arm
                // pieces and for every joint drawn after them. For example, an axis value of 50
                // with dirA1 = (1, 0, 0) gives a move of (50, 0, 0) before ToOpenGLArray converts
                // it.
                double[] ttA1 = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(ttA1[0], ttA1[1], ttA1[2]);

                //Left column
                GL.PushMatrix();

                GL.Translate(-m_OffsetX1, m_OffsetZ1, m_OffsetY1);

                if (m_VariableJoint1[0] != null) m_VariableJoint1[0].Draw(color, colorOutlines, v);


                GL.PopMatrix();

                //Right column
                GL.PushMatrix();

                // The arm 1 end pieces reuse LengthY0 from the base, so their span in GL z matches
                // the base width; joint 1 has no length of its own.
                GL.Translate(-m_OffsetX1, m_OffsetZ1, (m_OffsetY1 - m_LengthY0));

                if (m_VariableJoint1[2] != null) m_VariableJoint1[2].Draw(color, colorOutlines, v);

                GL.PopMatrix();

                //Center
                GL.PushMatrix();

                GL.Translate(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - 0.5f * m_LengthY0);
                GL.Scale(1, 1, m_LengthY0);
                if (m_VariableJoint1[1] != null) m_VariableJoint1[1].Draw(color, colorOutlines, v);

                GL.PopMatrix();

            }
            else
            {
                GL.Color3(.4f, .4f, .4f);

              

                double[] ttA1 = (position.axis[0] * dirA1).ToOpenGLArray();
                GL.Translate(ttA1[0], ttA1[1], ttA1[2]);
            
                
                if (jointsCAD[1] != null) jointsCAD[1].Draw(color, colorOutlines, v);
            }
            //──────────────────────────────────────────────────────────
            //──────────────────────────────────────────────────────────

            v = this.Visualization(2);
            GL.Color3(.4f, .4f, .4f);


            // Joint 2 always uses its single mesh, and its translation adds to the one already
            // applied for axis 0.
            double[] ttA2 = (position.axis[1] * dirA2).ToOpenGLArray();
            GL.Translate(ttA2[0], ttA2[1], ttA2[2]);

            if (jointsCAD[2] != null) jointsCAD[2].Draw(color, colorOutlines, v);

            //──────────────────────────────────────────────────────────

            v = this.Visualization(3);
            //VARIABLE FOREARM

            if (m_bVariableJoints)
            {
                GL.Color3(.4f, .4f, .4f);

                // Axis 2 moves joint 3 on top of the two earlier translations, again without a
                // push.
                double[] ttA3 = (position.axis[2] * dirA3).ToOpenGLArray();
                GL.Translate(ttA3[0], ttA3[1], ttA3[2]);

                //Left column
                GL.PushMatrix();

                GL.Translate(-m_OffsetX3, m_OffsetZ3, m_OffsetY3);

                if (m_VariableJoint3[0] != null) m_VariableJoint3[0].Draw(color, colorOutlines, v);


                GL.PopMatrix();

                //Right column
                GL.PushMatrix();

                // Joint 3 pieces spread along GL y (robot Z) by LengthZ3, rather than along GL z
                // as the base and arm 1 pieces do.
                GL.Translate(-m_OffsetX3, m_OffsetZ3 + m_LengthZ3, m_OffsetY3);

                if (m_VariableJoint3[2] != null) m_VariableJoint3[2].Draw(color, colorOutlines, v);

                GL.PopMatrix();

                //Center
                GL.PushMatrix();

                GL.Translate(-m_OffsetX3, m_OffsetZ3 + 0.5f * m_LengthZ3, m_OffsetY3);
                GL.Scale(1, m_LengthZ3, 1);
                if (m_VariableJoint3[1] != null) m_VariableJoint3[1].Draw(color, colorOutlines, v);

                GL.PopMatrix();

            }
            else
            {
                GL.Color3(.4f, .4f, .4f);
                double[] ttA3 = (position.axis[2] * dirA3).ToOpenGLArray();
                GL.Translate(ttA3[0], ttA3[1], ttA3[2]);
            
                if (jointsCAD[3] != null) jointsCAD[3].Draw(color, colorOutlines, v);
            }
            //ToolMounted
            DrawTool();


            // Matches the push at the top, undoing the mount offset and all axis moves so the base
            // class draws from an unchanged matrix.
            GL.PopMatrix();
        }








        /// <summary>
        /// Drawing path without meshes: a single box whose position follows the three axis values.
        /// </summary>
        private void UpdateGraphicsCubes()
        {
            GL.PushMatrix();

            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            // The mount rotations here come in the reverse order of the CAD path: about GL x, then
            // z, then y.
            GL.Rotate(offsetOri.z, new OpenTK.Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new OpenTK.Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new OpenTK.Vector3d(0, 1, 0));

            //BLACK BOX
            GL.Disable(EnableCap.Lighting);
            // Each rotation turns the local y axis, so the next translate along y moves in a new
            // direction. After the first -90 degree turn about z, local y points along GL +x, so
            // axis 0 moves the box along GL x. The last rotation only orients the box.
            GL.Rotate(-90, 0, 0, 1);
            GL.Translate(0, (float)position.axis[0], 0);
            GL.Rotate(-90, 1, 0, 0);
            GL.Translate(0, (float)position.axis[1], 0);
            GL.Rotate(90, 0, 0, 1);
            GL.Translate(0, (float)position.axis[2], 0);
            GL.Rotate(-90, 1, 0, 0);

            // A box 10 wide and 50 high along local y, with its bottom at the origin of the
            // current frame.
            Cube(10, 50);




            GL.PopMatrix();
        }

        /// <summary>
        /// Draws six faces as filled quads, then draws the same faces again in line mode in a
        /// darker colour to outline the edges at width 3. The box spans -width/2 to width/2 in x
        /// and z, and 0 to height in y.
        /// </summary>
        private void Cube(float width, float height)
        {
            GL.LineWidth(3);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(.4f, .4f, .4f);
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

            GL.End();

            //Contours
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(0.1f, 0.1f, 0.1f);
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
            GL.End();

        }
    }
}
