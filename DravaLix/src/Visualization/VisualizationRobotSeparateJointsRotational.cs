/*
 * Draws a robot of up to six rotational joints lined up along GL -z, each a fixed base mesh
 * (Joint0.obj) with a part (Joint1.obj) turned about GL y by the joint's axis value. Init reads
 * the joint count and trail settings from an XML file, loads both meshes from that file's folder
 * and sets the colours. UpdateGraphics then draws all joints under the base offset transform and
 * calls the base class's UpdateGraphics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.Xml;

using DataTypes;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using log4net;

namespace Visualization {
    public class VisualizationRobotSeparateJointsRotational : VisualizationBase {

        #region private data
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private float[] color;
        private float[] colorOutlines;
        #endregion

        /// <summary>
        /// Clamped to 0..6 in Init; 0 leaves the draw loop empty.
        /// </summary>
        int nrOfJoints = 1;
        /// <summary>
        /// Fixed spacing between joints along GL -z; no attribute in the file changes it.
        /// </summary>
        float m_distJoints = 200;

        public VisualizationRobotSeparateJointsRotational() {
            position = new RobotState(0, 0, 0);
            jointsCAD = new CADModel[2];
        }

        public override void Init(string path) {
            base.Init(path);

            //default start position
            RobotState startPosition = new RobotState(0, 0, 1000);
            startPosition.axis[0] = 0;
            startPosition.axis[1] = 20;
            startPosition.axis[2] = 110;
            
            try {
                using (XmlTextReader reader = new XmlTextReader(path)) {
                    reader.MoveToContent();
                    while (reader.Read()) {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element) {
                            if (reader.Name == "Joints") {
                                // A missing or non-integer value ends the whole read in the outer
                                // catch, so later elements are ignored. Values are clamped, so 9
                                // becomes 6.
                                int j = int.Parse(reader.GetAttribute("NrOfJoints"));
                                if (j <= 0) j = 0;
                                if (j > 6) j = 6;
                                nrOfJoints = j;
                            }
                            else if (reader.Name == "Trail") {
                                ReadTrailSettings(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                log.ErrorFormat("VisualizationRobotSeparateJointsRotational: Could not read Robot ini file: {0}. Using standard values", e.Message);
            }

            // The default axes 0, 20 and 110 are applied whether or not the file could be read.
            position = new RobotState(startPosition);
            // Keeps the folder with its trailing backslash, so "robots\rot\robot.xml" becomes
            // "robots\rot\".
            string[] split = path.Split('\\');
            int l = (split[split.Length - 1]).Length;
            string s = path.Remove(path.Length - l);
            LoadCAD(s);

            color = new Single[3];
            colorOutlines = new Single[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1.0f;
            colorOutlines[0] = 0.3f;
            colorOutlines[1] = 0.1f;
            colorOutlines[2] = 0.1f;
        }
        public override void FlipMeshes(bool fm) {
            base.FlipMeshes(fm);
            // Both slots are dereferenced directly, so both must have been created by LoadCAD
            // during Init.
            jointsCAD[0].FlipMesh(fm);
            jointsCAD[1].FlipMesh(fm);
        }

        private void LoadCAD(string path) {
            try {
                // A read failure is logged and stops loading: if Joint0.obj fails, jointsCAD[1]
                // stays null.
                jointsCAD = new CADModel[2];
                jointsCAD[0] = new CADModel();
                jointsCAD[0].ReadFile(path + "Joint0.obj");
                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");
                log.Info("Robot loaded successfully!");
            }
            catch (Exception e) {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }
        }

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
            // Matched by the final PopMatrix, which also undoes the accumulated per-joint z steps.
            // Config x, y, z map to GL x, -z, y.
            GL.PushMatrix();
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.x, new OpenTK.Vector3d(0, 1, 0));
            GL.Rotate(-offsetOri.y, new OpenTK.Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.z, new OpenTK.Vector3d(1, 0, 0));

            for (int i = 0; i < nrOfJoints; i++) {
                VizMode visMode = VizMode.Smooth;
                GL.Color3(0.4f, 0.4f, 0.4f);
                GL.PushMatrix();
                // The base mesh is always drawn Smooth and unrotated at the joint origin.
                jointsCAD[0].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();

                visMode = Visualization(i + 1);
                
                GL.PushMatrix();
                GL.Color3(0.4f, 0.4f, 0.4f);
                // GL.Rotate takes degrees, so the default axis[1] = 20 turns the second joint's
                // part by 20° about GL y.
                GL.Rotate(position.axis[i], 0, 1, 0);
                jointsCAD[1].Draw(color, colorOutlines, visMode);
                GL.PopMatrix();
                // Outside the push/pop, so the steps add up: joint i is drawn at z = -200 × i.
                GL.Translate(0, 0, -m_distJoints);
            }
            GL.PopMatrix();
        }  

    }
}
