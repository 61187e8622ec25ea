/*
 * Draws a two-axis Cartesian robot with OpenGL on top of VisualizationBase. Init reads an XML file
 * for the axis directions, the detail flag, trail settings and optional variable-joint dimensions,
 * then loads OBJ meshes from the file's folder when detailed graphics are on. UpdateGraphics
 * either draws those meshes along a chain of accumulated translations or falls back to a single
 * box, then lets the base class draw its part. In variable-joint mode, joints 0 and 2 are each
 * built from an end piece at each end and a middle piece stretched to the configured length. Init
 * has to run before UpdateGraphics, because it creates the fill and outline color arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using DravaLix;
using DataTypes;
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace Visualization
{
    public class VisualizationRobotCartesian2AxisLine : VisualizationBase
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private float[] color;
        private float[] colorOutlines;

        /// <summary>
        /// Axis directions are scaled by the axis values to place the moving joints; these defaults
        /// stay in use when no Kinematic element is read.
        /// </summary>
        DataTypes.Vector3 dirA1 = new DataTypes.Vector3(1, 0, 0);
        DataTypes.Vector3 dirA2 = new DataTypes.Vector3(0, 0, 1);
        DataTypes.Vector3 dirA3 = new DataTypes.Vector3(0, 1, 0);

        /// <summary>
        /// Set true only when all eight VariableJoints attributes parse. It decides which meshes
        /// LoadCAD reads and how FlipMeshes and UpdateGraphicsCAD treat joints 0 and 2.
        /// </summary>
        bool m_bVariableJoints;
        /// <summary>
        /// Slot 0 is the start piece, slot 2 the end piece placed m_LengthX0 along x, and slot 1
        /// the middle piece stretched along x. Any slot is null when its file is absent.
        /// </summary>
        CADModel[] m_VariableJoint0;
        float m_OffsetX0;
        float m_OffsetY0;
        float m_OffsetZ0;
        float m_LengthX0;
        float m_OffsetX2;
        float m_OffsetY2;
        float m_OffsetZ2;
        CADModel[] m_VariableJoint2;
        float m_LengthZ2;
        /// <summary>
        /// jointsCAD gets four slots, but LoadCAD fills only indices 0 to 2.
        /// </summary>
        public VisualizationRobotCartesian2AxisLine()
        {
            position = new RobotState(0, 0, 0);
            jointsCAD = new CADModel[4];

            m_bVariableJoints = false;
            m_VariableJoint0 = new CADModel[3];
            m_VariableJoint2 = new CADModel[3];
        }

        ~VisualizationRobotCartesian2AxisLine()
        {
        }

        /// <summary>
        /// The base class sees the new pose first; this class then keeps its own RobotState built
        /// from pos.
        /// </summary>
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);
            position = new RobotState(pos);
        }

        /// <summary>
        /// Initialization of the Robot visualization.
        /// </summary>
        /// <param name="path">Path of the robot configuration file.</param>
        public override void Init(string path)
        {
            // The same path is handed to the base class before this class parses it.
            base.Init(path);
            // Start pose with axis values 0, 20 and 110; it replaces position after parsing,
            // whether or not the read succeeded.
            RobotState tmppos = new RobotState(0, 0, 1000);
            tmppos.axis[0] = 0;
            tmppos.axis[1] = 20;
            tmppos.axis[2] = 110;

            try
            {
                // With no resolver, external resources referenced by the file are not fetched.
                // Elements are visited in document order, and a repeated element overwrites the
                // values set by an earlier one.
                XmlTextReader reader = new XmlTextReader(path);
                reader.XmlResolver = null;
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Kinematic")
                        {
                            // Each dir attribute needs three numbers separated by single spaces,
                            // with a dot as the decimal mark; "1 0 0" gives (1, 0, 0). A missing
                            // attribute or a doubled space throws, which ends the whole read in
                            // the outer catch, and directions parsed so far are kept.
                            string[] tmp = reader.GetAttribute("dirA1").Split(' ');
                            dirA1 = new DataTypes.Vector3
                                (
                                    double.Parse(tmp[0], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[1], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[2], CultureInfo.InvariantCulture)
                                );
                            tmp = reader.GetAttribute("dirA2").Split(' ');
                            dirA2 = new DataTypes.Vector3
                                (
                                    double.Parse(tmp[0], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[1], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[2], CultureInfo.InvariantCulture)
                                );
                            tmp = reader.GetAttribute("dirA3").Split(' ');
                            dirA3 = new DataTypes.Vector3
                                (
                                    double.Parse(tmp[0], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[1], CultureInfo.InvariantCulture),
                                    double.Parse(tmp[2], CultureInfo.InvariantCulture)
                                );
                        }
                        else if (reader.Name == "Graphics")
                        {
                            // bool.Parse accepts only "true" or "false" in any letter case; a
                            // missing attribute throws into the outer catch.
                            flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                        }
                        else if (reader.Name == "Trail")
                        {
                            ReadTrailSettings(reader);
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            // GetAttribute gives null for a missing attribute, and float.Parse
                            // then throws. That is caught locally, so the rest of the file is
                            // still read; fields assigned before the failing one keep their new
                            // values, but the flag stays false.
                            string offsetX0 = reader.GetAttribute("OffsetX0");
                            string offsetY0 = reader.GetAttribute("OffsetY0");
                            string offsetZ0 = reader.GetAttribute("OffsetZ0");
                            string lengthX0 = reader.GetAttribute("LengthX0");
                            string offsetX2 = reader.GetAttribute("OffsetX2");
                            string offsetY2 = reader.GetAttribute("OffsetY2");
                            string offsetZ2 = reader.GetAttribute("OffsetZ2");
                            string lengthZ2 = reader.GetAttribute("LengthZ2");
                            try
                            {
                                m_OffsetX0 = float.Parse(offsetX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(offsetY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(offsetZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(lengthX0, CultureInfo.InvariantCulture);
                                m_OffsetX2 = float.Parse(offsetX2, CultureInfo.InvariantCulture);
                                m_OffsetY2 = float.Parse(offsetY2, CultureInfo.InvariantCulture);
                                m_OffsetZ2 = float.Parse(offsetZ2, CultureInfo.InvariantCulture);
                                m_LengthZ2 = float.Parse(lengthZ2, CultureInfo.InvariantCulture);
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
                reader.Close();
            }
            catch (Exception e)
            {
                // A failure here stops reading at that point: values read so far stay, and
                // everything else keeps its default.
                log.Error("VisualizationRobotCartesian2AxisLine:  Robot ini file not found or missing/corrupt parameter. Using standard values");
                log.ErrorFormat(e.Message);
                
            }
            position = new RobotState(tmppos);
            // The folder is found by cutting off everything after the last backslash, so
            // "C:\cfg\robot.xml" gives "C:\cfg\". A path with no backslash gives an empty folder,
            // so mesh names are resolved relative to the working directory.
            string[] dirs = path.Split('\\');
            int lengthlastdir = dirs[dirs.Count() - 1].Length;
            string completepath = path.Remove(path.Length - lengthlastdir);

            // This has to follow the parse, because m_bVariableJoints decides which mesh files
            // LoadCAD reads.
            if (flagDetails) LoadCAD(completepath);

            // The fill is (0.3, 0.3, 1) and the outline (0.3, 0.1, 0.1) in RGB; UpdateGraphicsCAD
            // passes both to every Draw call.
            color = new float[3];
            colorOutlines = new float[3];
            color[0] = 0.3f; color[1] = 0.3f; color[2] = 1f;
            colorOutlines[0] = 0.3f; colorOutlines[1] = 0.1f; colorOutlines[2] = 0.1f;
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            // The variable pieces are held outside jointsCAD, so they need this separate pass;
            // null slots left by missing files are skipped.
            if (m_bVariableJoints)
            {
                for (int n = 0; n < 3; ++n)
                {
                    if (m_VariableJoint0[n] != null)
                    {
                        m_VariableJoint0[n].FlipMesh(fm);
                    }
                }
                for (int n = 0; n < 3; ++n)
                {
                    if (m_VariableJoint2[n] != null)
                    {
                        m_VariableJoint2[n].FlipMesh(fm);
                    }
                }
            }
        }

        /// <summary>
        /// Reads Joint0.obj, Joint1.obj and Joint2.obj from the folder, or Joint0_1..3 and
        /// Joint2_1..3 in variable mode, so "C:\cfg\" gives "C:\cfg\Joint2_3.obj". An exception
        /// from any read is logged at debug level and stops the remaining loads.
        /// </summary>
        private void LoadCAD(string path)
        {
            try
            {
                // A fresh array drops any meshes loaded by an earlier call.
                jointsCAD = new CADModel[4];
                if (m_bVariableJoints)
                {
                    // A null slot 0 makes the single-mesh branch of UpdateGraphicsCAD draw nothing
                    // for joint 0.
                    jointsCAD[0] = null;
                    for (int j = 0; j < 3; j++)
                    {
                        string name = path + "Joint0_" + (j + 1).ToString() + ".obj";
                        string fullname = Path.GetFullPath(name);
                        // Missing variable pieces are simply left null, while the fixed Joint
                        // files are read without an existence check.
                        if (File.Exists(fullname))
                        {
                            m_VariableJoint0[j] = new CADModel();
                            m_VariableJoint0[j].ReadFile(fullname);
                        }
                        else
                        {
                            m_VariableJoint0[j] = null;
                        }
                    }

                }
                else
                {
                    jointsCAD[0] = new CADModel();
                    jointsCAD[0].ReadFile(path + "Joint0" + ".obj");
                }

                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1" + ".obj");

                if (m_bVariableJoints)
                {
                    jointsCAD[2] = null;
                    for (int j = 0; j < 3; j++)
                    {
                        string name = path + "Joint2_" + (j + 1).ToString() + ".obj";
                        string fullname = Path.GetFullPath(name);
                        if (File.Exists(fullname))
                        {
                            m_VariableJoint2[j] = new CADModel();
                            m_VariableJoint2[j].ReadFile(fullname);
                        }
                        else
                        {
                            m_VariableJoint2[j] = null;
                        }
                    }

                }
                else
                {
                    jointsCAD[2] = new CADModel();
                    jointsCAD[2].ReadFile(path + "Joint2" + ".obj");
                }
                // Logged only when no read threw.
                log.Info("Robot loaded successfully!");
            }
            catch (Exception ex)
            {
                log.DebugFormat(ex.Message);
            }
        }

        /// <summary>
        /// Either shows a simple plot of the actual position or loads CAD parts and  updates their rotation according to the actual position.
        /// </summary>
        /// <param name="bDrawTrail">States if the trail of the color sensor should be rendered or not. FALSE if TrackingColor is not activated.</param>
        /// <param name="worldToRobot">The inverse robot pose matrix.</param>
        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            // The stack depth is recorded before drawing. If drawing throws, PopMatrixTo is called
            // with that depth and the exception is swallowed, so base.UpdateGraphics still runs.
            int stackDepth = ModelviewStackDepth();
            try
            {
                if (flagDetails)
                {
                    UpdateGraphicsCAD(color, colorOutlines);
                }
                else
                {
                    UpdateGraphicsCubes();
                }
            }
            catch (Exception)
            {
                PopMatrixTo(stackDepth);
            }

            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        /// <summary>
        /// Applies the setting offset, draws joint 0 at the base, then adds the axis 0 and axis 1
        /// translations in turn. Because these translations are never popped, joint 2 and the tool
        /// ride on joint 1.
        /// </summary>
        void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            double pX = position.mat[0, 3];
            double pY = position.mat[1, 3];
            double pZ = position.mat[2, 3];


            GL.PushMatrix();
            //Apply Setting Offset
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            // The three rotations are about GL y (by x), GL z (by negated y) and GL x (by z), in
            // that order.
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));

            // This shift is undone after the axis 0 translation, so only the joint 0 pieces are
            // moved by it. With m_OffsetX0 = 5 and an axis translation of 100 along GL x, joint 0
            // is drawn at x = -5 and joint 1 at x = 100.
            GL.Translate(-m_OffsetX0, -m_OffsetZ0, -m_OffsetY0);
            // The mode is fetched per joint index and passed to every Draw for that joint.
            VizMode mode = this.Visualization(0);
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                // Each piece sits in its own push/pop pair, so its translate or scale does not
                // leak into the next piece or into joint 1.
                GL.PushMatrix();
                if (m_VariableJoint0[0] != null)
                {
                    m_VariableJoint0[0].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();
                GL.PushMatrix();
                GL.Translate(m_LengthX0, 0, 0);
                if (m_VariableJoint0[2] != null)
                {
                    m_VariableJoint0[2].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();
                GL.PushMatrix();
                // The middle piece is centered at half the length and scaled along x by it. With
                // m_LengthX0 = 400, a mesh spanning -0.5 to 0.5 ends up covering 0 to 400, meeting
                // the end pieces at 0 and 400.
                GL.Translate(m_LengthX0 * 0.5f, 0, 0);
                GL.Scale(m_LengthX0, 1, 1);
                if (m_VariableJoint0[1] != null)
                {
                    m_VariableJoint0[1].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();

            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                if (jointsCAD[0] != null)
                {
                    jointsCAD[0].Draw(color, colorOutlines, mode);
                }
            }

            //X axis
            mode = this.Visualization(1);
            GL.Color3(0.4f, 0.4f, 0.4f);
            // The translation by axis 0 along dirA1 stays on the stack, so it also moves joint 2
            // and the tool.
            double[] tmp = (position.axis[0] * dirA1).ToOpenGLArray();
            GL.Translate(tmp[0], tmp[1], tmp[2]);
            GL.Translate(m_OffsetX0, m_OffsetZ0, m_OffsetY0);
            if (jointsCAD[1] != null)
            {
                jointsCAD[1].Draw(color, colorOutlines, mode);
            }

            //Z axis
            mode = this.Visualization(2);
            if (m_bVariableJoints)
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                // Added to the axis 0 translation already applied, so joint 2 moves relative to
                // joint 1.
                double[] tmp2 = (position.axis[1] * dirA2).ToOpenGLArray();
                GL.Translate(tmp2[0], tmp2[1], tmp2[2]);
                GL.PushMatrix();
                // Here x is negated while z and y are used as given, unlike the all-negative shift
                // of the joint 0 pieces. With m_OffsetZ2 = 50 and m_LengthZ2 = 300, the start
                // piece sits at y = 50, the end piece at 350 and the stretched middle at 200.
                GL.Translate(-m_OffsetX2, m_OffsetZ2, m_OffsetY2);
                if (m_VariableJoint2[0] != null)
                {
                    m_VariableJoint2[0].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();
                GL.PushMatrix();
                GL.Translate(-m_OffsetX2, m_OffsetZ2 + m_LengthZ2, m_OffsetY2);
                if (m_VariableJoint2[2] != null)
                {
                    m_VariableJoint2[2].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();
                GL.PushMatrix();
                GL.Translate(-m_OffsetX2, m_OffsetZ2 + 0.5f * m_LengthZ2, m_OffsetY2);
                GL.Scale(1, m_LengthZ2, 1);
                if (m_VariableJoint2[1] != null)
                {
                    m_VariableJoint2[1].Draw(color, colorOutlines, mode);
                }
                GL.PopMatrix();
            }
            else
            {
                GL.Color3(0.4f, 0.4f, 0.4f);
                double[] tmp2 = (position.axis[1] * dirA2).ToOpenGLArray();
                GL.Translate(tmp2[0], tmp2[1], tmp2[2]);
                if (jointsCAD[2] != null)
                {
                    jointsCAD[2].Draw(color, colorOutlines, mode);
                }
            }


            //Tool
            DrawTool();
            // Matches the single outer push, leaving the stack as it was on entry.
            GL.PopMatrix();
        }

        /// <summary>
        /// Fallback drawing: after the setting offset, a fixed chain of quarter turns and
        /// translations by axis 0, 1 and 2, each along the local y axis left by the turn before it,
        /// ends in a 10 by 50 box.
        /// </summary>
        void UpdateGraphicsCubes()
        {
            double pX = position.mat[0, 3];
            double pY = position.mat[1, 3];
            double pZ = position.mat[2, 3];

            //Rotated Coordinate System
            GL.PushMatrix();
            //Apply Setting Offset
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            // Same three rotations as the CAD path but applied in the opposite order.
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));

            // Lighting is turned off here and not turned back on in this class.
            GL.Disable(EnableCap.Lighting);

            // Turning -90° about z maps local +y onto the parent's +x, so the axis 0 translation
            // runs along GL x.
            GL.Rotate(-90, 0, 0, 1);
            //X axis
            GL.Translate(0, (float)position.axis[0], 0);
            //Z axis
            GL.Rotate(-90, 1, 0, 0);
            GL.Translate(0, (float)position.axis[1], 0);
            //Y axis
            GL.Rotate(90, 0, 0, 1);
            GL.Translate(0, (float)position.axis[2], 0);
            // The last turn sets the direction in which the box, built along its local y, stands.
            GL.Rotate(-90, 1, 0, 0);


            //Tool base bulk
            Cube(10, 50);

            GL.PopMatrix();
        }



        //Draws a box with the given width and height, filled and then outlined.
        private void Cube(float width, float height)
        {
            // The box spans -width/2 to width/2 in x and z and 0 to height in y, so it stands on
            // the local origin; Cube(10, 50) covers -5 to 5 and 0 to 50. Its six faces are the
            // top, +x, +z, bottom, -x and -z sides, emitted once filled in gray and once as dark
            // outlines.
            GL.LineWidth(3);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(0.4f, 0.4f, 0.4f);

            //obere seite
            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));
            //äuvúerste kante
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));


            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));

            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));

            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));

            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));
            GL.End();

            // Polygon mode is left at Line and line width at 3 on return, so later drawing that
            // needs filled faces has to set the mode itself.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(0.1f, 0.1f, 0.1f);

            //obere seite
            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));

            //äuvúerste kante
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));


            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((width / 2.0f), (height), (width / 2.0f));

            GL.Vertex3((width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));

            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (width / 2.0f));

            GL.Vertex3((width / 2.0f), (height), (-width / 2.0f));
            GL.Vertex3((width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (0.0f), (-width / 2.0f));
            GL.Vertex3((-width / 2.0f), (height), (-width / 2.0f));

            GL.End();

        }

    }
}
