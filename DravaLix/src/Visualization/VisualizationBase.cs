using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

using OpenTK.Graphics.OpenGL;

using DataTypes;

namespace Visualization
{
    /// <summary>
    /// Base of the robot drawings and the static scene objects. A subclass reads its settings in
    /// Init, draws its joints in UpdateGraphics and then calls the base, which draws the trail of
    /// the tool centre point. Positions are in robot coordinates (z up); drawing is in OpenGL
    /// coordinates (y up), so a point (x, y, z) is drawn at (x, z, -y).
    /// </summary>
    public class VisualizationBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One model per joint, slot 0 being the base.
        /// </summary>
        public CADModel[] jointsCAD = new CADModel[0];
        /// <summary>
        /// Pose the drawing shows, set through SetConfig.
        /// </summary>
        public RobotState position = new RobotState();
        /// <summary>
        /// Placement of the robot base (or the object) in the scene, in mm and degrees.
        /// </summary>
        public Vector3 offsetTrans = new Vector3();
        public Vector3 offsetOri = new Vector3();
        /// <summary>
        /// True draws the CAD models, false the plain boxes; read from the Graphics tag.
        /// </summary>
        public bool flagDetails = false;
        public string name = "";
        public string type = "";
        /// <summary>
        /// The tool of the robot's kinematic, linked once a tool is attached.
        /// </summary>
        public Kinematic.ToolOffset toolLink = null;

        public int nrOfExternalAxis = 0;
        public bool[] flagLinearAxis = new bool[3];
        public bool[] flagExtAxisIndependent = new bool[3];
        public Vector3[] positionLinearAxis = new Vector3[] { new Vector3(), new Vector3(), new Vector3() };

        /// <summary>
        /// Number of the robot this drawing shows, -1 for anything that is not a robot; used to
        /// mark the selected and highlighted joints.
        /// </summary>
        public int robotNr = -1;

        // trail of the tool centre point, in world coordinates
        protected bool flagTrail = false;
        protected float[] trailColor3 = new float[] { 1.0f, 0.5f, 0.0f };
        protected double trailDist = 5.0;
        protected float trailPointSize = 3.0f;
        private readonly List<Vector3> trail = new List<Vector3>();
        private const int maxTrailPoints = 20000;

        // tool mesh drawn at the flange: the standard model, and the model of the active
        // (closed) state if the tool has one
        private CADModel toolCAD = null;
        private CADModel toolCADActive = null;
        private Vector3 toolTrans = new Vector3();
        private Vector3 toolOri = new Vector3();
        private readonly float[] toolColor = new float[] { 0.6f, 0.6f, 0.6f };
        private readonly float[] toolColorOutlines = new float[] { 0.1f, 0.1f, 0.1f };

        public VisualizationBase()
        {
        }

        /// <summary>
        /// Reads the settings file; the base keeps the file name only, the subclasses read their
        /// own tags.
        /// </summary>
        public virtual void Init(string path)
        {
            ResetToProgramRestart();
        }

        /// <summary>
        /// Draws the trail of the tool centre point when bDrawTrail is set and the robot file
        /// turned the trail on. Runs in the scene frame (the caller has popped its matrices).
        /// </summary>
        public virtual void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            if (!flagTrail) return;

            // new point once the tool centre point moved further than trailDist
            Vector3 tcp = robotToWorld * position.mat.GetColumnVector(3);
            lock (trail)
            {
                if (trail.Count == 0 || Vector3.Magnitude(tcp - trail[trail.Count - 1]) > trailDist)
                {
                    trail.Add(tcp);
                    if (trail.Count > maxTrailPoints) trail.RemoveAt(0);
                }

                if (!bDrawTrail) return;

                GL.Disable(EnableCap.Lighting);
                GL.PointSize(trailPointSize);
                GL.Color3(trailColor3[0], trailColor3[1], trailColor3[2]);
                GL.Begin(PrimitiveType.Points);
                foreach (Vector3 p in trail)
                {
                    GL.Vertex3(p.x, p.z, -p.y);
                }
                GL.End();
                GL.PointSize(1.0f);
                GL.Enable(EnableCap.Lighting);
            }
        }

        public virtual void SetConfig(RobotState pos)
        {
            position = new RobotState(pos);
        }

        public virtual void FlipMeshes(bool fm)
        {
            for (int i = 0; i < jointsCAD.Length; i++)
            {
                if (jointsCAD[i] != null) jointsCAD[i].FlipMesh(fm);
            }
        }

        public virtual void FlipMeshesTool(bool fm)
        {
            if (toolCAD != null) toolCAD.FlipMesh(fm);
            if (toolCADActive != null) toolCADActive.FlipMesh(fm);
        }

        /// <summary>
        /// Called when a program starts again: the trail starts anew.
        /// </summary>
        public virtual void ResetToProgramRestart()
        {
            lock (trail)
            {
                trail.Clear();
            }
        }

        /// <summary>
        /// Loads the tool meshes drawn at the flange; an empty file name removes the tool.
        /// </summary>
        public void SetTool(Vector3 trans, Vector3 ori, string fileStandard, string fileActive)
        {
            toolTrans = new Vector3(trans);
            toolOri = new Vector3(ori);
            toolCAD = null;
            toolCADActive = null;
            try
            {
                if (!string.IsNullOrEmpty(fileStandard))
                {
                    toolCAD = new CADModel();
                    toolCAD.ReadFile(fileStandard);
                }
                if (!string.IsNullOrEmpty(fileActive) && fileActive != fileStandard)
                {
                    toolCADActive = new CADModel();
                    toolCADActive.ReadFile(fileActive);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not load tool mesh of {0}: {1}", name, ex.Message);
            }
        }

        /// <summary>
        /// Depth of the model-view matrix stack, taken before drawing so that PopMatrixTo can pop
        /// what a failed drawing left pushed.
        /// </summary>
        protected static int ModelviewStackDepth()
        {
            GL.GetInteger(GetPName.ModelviewStackDepth, out int depth);
            return depth;
        }

        protected static void PopMatrixTo(int depth)
        {
            for (int current = ModelviewStackDepth(); current > depth; current--)
            {
                GL.PopMatrix();
            }
        }

        protected float ReadFloatAttribute(XmlTextReader reader, string attribute)
        {
            return float.Parse(reader.GetAttribute(attribute), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Trail tag of the robot file as the kinematic does: active (true/false),
        /// PointSize, PointDist (mm between two points) and ColorR/G/B (0..1). Attributes left out
        /// keep their values.
        /// </summary>
        protected void ReadTrailSettings(XmlTextReader reader)
        {
            try
            {
                string s = reader.GetAttribute("active");
                if (s != null) flagTrail = bool.Parse(s);
                s = reader.GetAttribute("PointSize");
                if (s != null) trailPointSize = float.Parse(s, CultureInfo.InvariantCulture);
                s = reader.GetAttribute("PointDist");
                if (s != null) trailDist = double.Parse(s, CultureInfo.InvariantCulture);
                s = reader.GetAttribute("ColorR");
                if (s != null) trailColor3[0] = float.Parse(s, CultureInfo.InvariantCulture);
                s = reader.GetAttribute("ColorG");
                if (s != null) trailColor3[1] = float.Parse(s, CultureInfo.InvariantCulture);
                s = reader.GetAttribute("ColorB");
                if (s != null) trailColor3[2] = float.Parse(s, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                log.Error("Trail settings ill-formed: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws a box of the given width, centred on x and z, from y 0 up to height, filled in
        /// col and outlined in dark grey. The matrix is left as it was.
        /// </summary>
        protected void Cube(float width, float height, Vector3 col)
        {
            float w = width / 2;
            float[,] v = new float[,] {
                { w, height, -w }, { -w, height, -w }, { -w, height, w }, { w, height, w },
                { w, height, w }, { w, 0, w }, { w, 0, -w }, { w, height, -w },
                { -w, height, w }, { -w, 0, w }, { w, 0, w }, { w, height, w },
                { w, 0, w }, { -w, 0, w }, { -w, 0, -w }, { w, 0, -w },
                { -w, height, -w }, { -w, 0, -w }, { -w, 0, w }, { -w, height, w },
                { w, height, -w }, { w, 0, -w }, { -w, 0, -w }, { -w, height, -w } };

            GL.Disable(EnableCap.Lighting);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Color3(col.x, col.y, col.z);
            GL.Begin(PrimitiveType.Quads);
            for (int i = 0; i < 24; i++) GL.Vertex3(v[i, 0], v[i, 1], v[i, 2]);
            GL.End();

            GL.LineWidth(2);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Color3(0.1f, 0.1f, 0.1f);
            GL.Begin(PrimitiveType.Quads);
            for (int i = 0; i < 24; i++) GL.Vertex3(v[i, 0], v[i, 1], v[i, 2]);
            GL.End();
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.LineWidth(1);
            GL.Enable(EnableCap.Lighting);
        }

        /// <summary>
        /// Draws the attached tool in the current frame (the flange): moved and turned by the tool
        /// offset of the tool file as ToolOffset.ToolInit turns the TCP (C about z, B about y, A about
        /// x); the active model is shown while the gripper is closed.
        /// </summary>
        protected void DrawTool()
        {
            if (toolCAD == null) return;

            GL.PushMatrix();
            GL.Translate(toolTrans.x, toolTrans.z, -toolTrans.y);
            GL.Rotate(toolOri.z, 0, 1, 0);
            GL.Rotate(-toolOri.y, 0, 0, 1);
            GL.Rotate(toolOri.x, 1, 0, 0);

            CADModel model = toolCAD;
            if (toolCADActive != null && toolLink != null && toolLink.CurrentState > 50)
                model = toolCADActive;
            model.Draw(toolColor, toolColorOutlines, Visualization(jointsCAD.Length));

            GL.PopMatrix();
        }

        /// <summary>
        /// Mode to draw one joint in: Selected for the joint picked in the scene, Highlighted for
        /// the joint under the mouse, otherwise the scene's mode.
        /// </summary>
        protected VizMode Visualization(int joint)
        {
            if (robotNr >= 0)
            {
                if (Blackboard.Instance.SelectedRobotNr == robotNr && Blackboard.Instance.SelectedRobotAxis == joint)
                    return VizMode.Selected;
                if (Scene.SceneManager.Instance.IsHighlighted(robotNr, joint))
                    return VizMode.Highlighted;
            }
            return Scene.SceneManager.Instance.VizualizationMode;
        }
    }
}
