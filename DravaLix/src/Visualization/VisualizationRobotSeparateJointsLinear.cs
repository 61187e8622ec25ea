/*
 * Draws a robot of up to six linear joints with OpenGL, each made of a rail and a carriage from
 * CAD meshes. Init reads the joint count, trail settings and optional variable-joint offsets and
 * lengths from an XML file, then loads meshes from that file's folder. The variable-joint flag set
 * in Init decides which meshes LoadCAD fills, and which of them FlipMeshes and the draw loop use.
 * UpdateGraphics draws every joint under the base offset transform, moving each carriage along
 * dirA1 by its axis value, and then calls the base class's UpdateGraphics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.Xml;
using System.IO;

using DataTypes;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using log4net;

namespace Visualization {
    public class VisualizationRobotSeparateJointsLinear : VisualizationBase {

        #region private data
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private float[] color;
        private float[] colorOutlines;
        #endregion

        /// <summary>
        /// Direction of carriage travel: an axis value of 110 gives the offset (110,0,0) before
        /// ToOpenGLArray converts it to GL order.
        /// </summary>
        DataTypes.Vector3 dirA1 = new DataTypes.Vector3(1,0,0);
        /// <summary>
        /// Clamped to 0..6 in Init, which keeps m_LengthX[i] inside its six slots in the draw loop.
        /// </summary>
        int nrOfJoints = 1;
        /// <summary>
        /// Spacing between consecutive joints along GL -z; it is replaced by the DistJoints
        /// attribute only when the VariableJoints element is read.
        /// </summary>
        float m_distJoints = 100;
        /// <summary>
        /// Set true only when all ten VariableJoints attributes were read without an exception. It
        /// chooses the three-piece rail over the single Joint0.obj rail.
        /// </summary>
        bool m_bVariableJoints = false;

        //variable joint
        float[] m_LengthX = new float [6];
        /// <summary>
        /// Rail pieces loaded from Joint0_1..Joint0_3.obj: [0] is drawn at the rail start, [2] at
        /// the far end, and [1] is stretched along x by the joint's length.
        /// </summary>
        CADModel[] m_VariableJoint0;
        /// <summary>
        /// Subtracted from the whole drawing before the rails and added back for each carriage.
        /// OffsetZ0 maps to GL y and OffsetY0 to GL z.
        /// </summary>
        float m_OffsetX0, m_OffsetY0, m_OffsetZ0;

        /// <summary>
        /// Only slots 0 and 1 of jointsCAD are filled and drawn. The three-entry array exists
        /// before Init, so FlipMeshes and the draw loop can test its entries for null.
        /// </summary>
        public VisualizationRobotSeparateJointsLinear() {
            position = new RobotState(0, 0, 0);
            jointsCAD = new CADModel[4];
            m_bVariableJoints = false;
            m_VariableJoint0 = new CADModel[3];
        }

        public override void Init(string path) {
            base.Init(path);

            //default start position
            RobotState startPosition = new RobotState(0, 0, 1000);
            // These defaults become the position at the end of Init whether or not the file could
            // be read.
            startPosition.axis[0] = 0;
            startPosition.axis[1] = 20;
            startPosition.axis[2] = 110;
            
            try {
                using (XmlTextReader reader = new XmlTextReader(path)) {
                    reader.MoveToContent();
                    while (reader.Read()) {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element) {
                            if (reader.Name == "Joints") {
                                // If the attribute is missing or not an integer, the exception
                                // ends the whole read in the outer catch, so later elements are
                                // ignored. Out-of-range values are clamped, so 9 becomes 6 and -2
                                // becomes 0.
                                int j = int.Parse(reader.GetAttribute("NrOfJoints"));
                                if (j <= 0) j = 0;
                                if (j > 6) j = 6;
                                nrOfJoints = j;
                            }
                            else if (reader.Name == "Trail") {
                                ReadTrailSettings(reader);
                            }
                            else if (reader.Name == "VariableJoints") {
                                // If any read throws, variable mode is switched off, but fields
                                // assigned before the failure keep their new values. For example,
                                // if DistJoints fails, the three offsets stay set.
                                try {
                                    m_OffsetX0 = ReadFloatAttribute(reader, "OffsetX0");
                                    m_OffsetY0 = ReadFloatAttribute(reader, "OffsetY0");
                                    m_OffsetZ0 = ReadFloatAttribute(reader, "OffsetZ0");
                                    m_distJoints = ReadFloatAttribute(reader, "DistJoints");
                                    m_LengthX[0] = ReadFloatAttribute(reader, "LengthX0");
                                    m_LengthX[1] = ReadFloatAttribute(reader, "LengthX1");
                                    m_LengthX[2] = ReadFloatAttribute(reader, "LengthX2");
                                    m_LengthX[3] = ReadFloatAttribute(reader, "LengthX3");
                                    m_LengthX[4] = ReadFloatAttribute(reader, "LengthX4");
                                    m_LengthX[5] = ReadFloatAttribute(reader, "LengthX5");
                                    m_bVariableJoints = true;
                                } catch (Exception ex) {
                                    log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);
                                    m_bVariableJoints = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                // Settings read before the failure are kept, and the default values stand for the
                // rest.
                log.ErrorFormat("VisualizationRobotCartesian2AxisLine: Could not read Robot ini file: {0}. Using standard values", e.Message);
            }

            position = new RobotState(startPosition);
            // Cuts the last backslash-separated segment, so "robots\lin\robot.xml" becomes
            // "robots\lin\". The trailing backslash lets LoadCAD append file names directly. A
            // path with no backslash reduces to an empty string.
            string[] split = path.Split('\\');
            int l = (split[split.Length - 1]).Length;
            string s = path.Remove(path.Length - l);
            LoadCAD(s);

            // A bluish fill (0.3,0.3,1.0) and a dark red outline (0.3,0.1,0.1) are passed to every
            // Draw call.
            color = new Single[3];
            colorOutlines = new Single[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1.0f;
            colorOutlines[0] = 0.3f;
            colorOutlines[1] = 0.1f;
            colorOutlines[2] = 0.1f;
        }
        /// <summary>
        /// Besides the base flip, only the variable rail pieces are flipped here, and the slots
        /// whose file was absent are skipped.
        /// </summary>
        public override void FlipMeshes(bool fm) {
            base.FlipMeshes(fm);
            if (m_bVariableJoints) {
                for (int i = 0; i < 3; i++) {
                    if (m_VariableJoint0[i] != null)
                        m_VariableJoint0[i].FlipMesh(fm);
                }
            }
        }

        /// <summary>
        /// In variable mode, a missing piece file only leaves that slot null, and drawing skips it.
        /// Any exception from ReadFile is logged and stops loading, so if Joint0.obj fails,
        /// jointsCAD[1] is never loaded.
        /// </summary>
        private void LoadCAD(string path) {
            try {
                jointsCAD = new CADModel[4];
                if (m_bVariableJoints) {
                    jointsCAD[0] = null;
                    for (int i = 0; i < 3; i++) {
                        // Gives the files Joint0_1.obj, Joint0_2.obj and Joint0_3.obj for i = 0, 1
                        // and 2.
                        string pathobj = Path.GetFullPath(path + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(pathobj)) {
                            m_VariableJoint0[i] = new CADModel();
                            m_VariableJoint0[i].ReadFile(pathobj);
                        }
                        else {
                            m_VariableJoint0[i] = null;
                        }
                    }
                }
                else {
                    jointsCAD[0] = new CADModel();
                    jointsCAD[0].ReadFile(path + "Joint0.obj");
                }
                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");
                log.Info("Robot loaded successfully!");
            }
            catch (Exception e) {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// Records the modelview stack depth so that, if drawing throws, it can be passed to
        /// PopMatrixTo before the base drawing runs.
        /// </summary>
        public override void UpdateGraphics(bool bDrawTrail, DataTypes.Matrix44 worldToRobot, DataTypes.Matrix44 robotToWorld) {
            //render robot
            int stackDepth = ModelviewStackDepth();
            try {
                UpdateGraphicsCAD(color,colorOutlines);
            }
            catch (Exception) {
                PopMatrixTo(stackDepth);
            }
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines) {

            //position including world offset and orientation
            float m03 = (float) position.mat [0, 3];
            float m13 = (float) position.mat [1, 3];
            float m23 = (float) position.mat [2, 3];

            // Matched by the PopMatrix at the end of UpdateGraphicsCAD, which also undoes the
            // per-joint z steps taken inside the loop.
            GL.PushMatrix();
            // Config x, y, z map to GL x, -z, y, and the orientation offsets rotate about GL y, z
            // and x in that order.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.x, new OpenTK.Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new OpenTK.Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new OpenTK.Vector3d(1, 0, 0));

            GL.Translate(-m_OffsetX0, -m_OffsetZ0, -m_OffsetY0);


            // Each pass draws a rail and then a carriage, then shifts the next joint back along z.
            // With nrOfJoints 0, nothing but the push and pop runs.
            for (int i = 0; i < nrOfJoints; i++) {
                VizMode visMode = VizMode.Smooth;
                GL.Color3(0.4f, 0.4f, 0.4f);
                GL.PushMatrix();
                // m_VariableJoint0 is filled only in variable mode, so otherwise these rail pieces
                // are not drawn and the fixed rail in jointsCAD[0] is drawn instead.
                if (jointsCAD[0] != null) jointsCAD[0].Draw(color, colorOutlines, visMode);
                // Rails always use Smooth mode, while the carriage gets its own mode below.
                if (m_VariableJoint0[0] != null) m_VariableJoint0[0].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();
                GL.PushMatrix();
                // The end piece sits at the joint's length along x. m_LengthX stays 0 unless
                // VariableJoints was read.
                GL.Translate(m_LengthX[i], 0, 0);
                if (m_VariableJoint0[2] != null) m_VariableJoint0[2].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();
                GL.PushMatrix();
                // Centres the stretched middle piece at half the length: for a length of 400, it
                // is translated to x = 200 and scaled ×400 in x.
                GL.Translate(0.5f * m_LengthX[i], 0, 0);
                GL.Scale(m_LengthX[i], 1, 1);
                if (m_VariableJoint0[1] != null) m_VariableJoint0[1].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();


                // Takes the carriage's mode from the base Visualization method, using the 1-based
                // joint number.
                visMode = Visualization(i + 1);
                GL.PushMatrix();
                GL.Color3(0.4f, 0.4f, 0.4f);
                // The carriage moves by axis × dirA1: the default axis[2] = 110 gives a shift of
                // 110 along x for the third joint.
                double[] tv = (position.axis[i] * dirA1).ToOpenGLArray();
                GL.Translate(tv[0], tv[1], tv[2]);

                // Cancels the offset subtracted before the loop, so only the rails are shifted by
                // the offset.
                GL.Translate(m_OffsetX0, m_OffsetZ0, m_OffsetY0);

                if (jointsCAD[1] != null) jointsCAD[1].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();
                // This translation is outside the inner push/pop, so it accumulates: with spacing
                // 100, joint 2 is drawn at z = -200.
                GL.Translate(0, 0, -m_distJoints);
            }
            GL.PopMatrix();
        }  

    }
}
