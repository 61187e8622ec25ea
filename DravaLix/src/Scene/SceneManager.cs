using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using log4net;
using OpenTK.Graphics.OpenGL;

using DataTypes;
using Kinematic;
using Visualization;
using CollisionDetection;

using Vector3 = DataTypes.Vector3;

namespace Scene
{
    /// <summary>
    /// Controller of the 3D scene shown by SceneControl: holds the scene elements (robots with
    /// their mobile platforms, static objects of the cell), the camera, the display switches and
    /// the mouse navigation, and draws everything with OpenGL. The element index is also the
    /// element's slot on the Blackboard: robot n is element 2n, its platform 2n+1, static objects
    /// follow the robots.
    /// </summary>
    public class SceneManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly SceneManager m_Instance = new SceneManager();
        public static SceneManager Instance => m_Instance;

        /// <summary>
        /// Guards the element list and the GL context between the drawing and the project loading.
        /// </summary>
        private readonly object m_Lock = new object();

        public List<SceneElement> sceneElements = new List<SceneElement>();

        /// <summary>
        /// The camera.
        /// </summary>
        public SceneGraphics graphics = new SceneGraphics();

        /// <summary>
        /// Axis (1 = x, 2 = y, 3 = z) of the active robot's tool frame grabbed with the last left
        /// click, 0 when no axis was grabbed. While one is held, dragging jogs the tool along it.
        /// </summary>
        public int robAxis = 0;

        public event ChangedHandler RequestRedraw;
        public event ChangedHandler HelpButtonClicked;
        public event ChangedHandler AntiAliasingChanged;
        public event ChangedHandler LeftClickFuncChanged;
        public event ChangedHandler ShowCollisionShapesChanged;
        public event ChangedHandler ShowSelectionChanged;
        public event ChangedHandler ShowTrailChanged;
        public event ChangedHandler VisualizationModeChanged;

        private int m_FPS = 25;
        private int m_AntiAliasing = 4;
        private NavigationFunction m_LeftClickFunc = NavigationFunction.NAV_SELECT;
        private bool m_ShowCollisionShapes = false;
        private bool m_ShowSelection = true;
        private bool m_ShowTrail = true;
        private VizMode m_VizMode = VizMode.Smooth;

        // mouse state
        private int m_LastX, m_LastY;
        private Vector3 m_JogAxisStart, m_JogAxisDir;
        private double m_JogGrabParam;

        // help button in the upper right corner, in pixels
        private const int HelpButtonSize = 24;
        private const int HelpButtonMargin = 8;
        private int m_ViewWidth = 1, m_ViewHeight = 1;

        // length of the tool frame drawn at the active robot's tool centre point
        private const float TcpFrameSize = 100;

        private readonly Dictionary<string, int> m_AprilTagTextures = new Dictionary<string, int>();

        private SceneManager()
        {
        }

        #region Settings

        /// <summary>
        /// Frames per second of the refresh timer; never below 1, since the timer divides by it.
        /// </summary>
        public int FPS
        {
            get { return m_FPS; }
            set { m_FPS = Math.Max(1, value); }
        }

        /// <summary>
        /// Samples per pixel of the GL control; a change makes SceneControl create a new control.
        /// </summary>
        public int AntiAliasing
        {
            get { return m_AntiAliasing; }
            set
            {
                if (m_AntiAliasing != value)
                {
                    m_AntiAliasing = value;
                    AntiAliasingChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// True once the graphics of the current GL control are set up.
        /// </summary>
        public bool IsLoaded { get; set; }

        public NavigationFunction LeftClickFunc
        {
            get { return m_LeftClickFunc; }
            set
            {
                m_LeftClickFunc = value;
                LeftClickFuncChanged?.Invoke();
            }
        }

        public bool ShowCollisionShapes
        {
            get { return m_ShowCollisionShapes; }
            set
            {
                m_ShowCollisionShapes = value;
                ShowCollisionShapesChanged?.Invoke();
            }
        }

        /// <summary>
        /// Shows the tool frame of the active robot (which can then be grabbed) and the
        /// highlighting under the mouse.
        /// </summary>
        public bool ShowSelection
        {
            get { return m_ShowSelection; }
            set
            {
                m_ShowSelection = value;
                ShowSelectionChanged?.Invoke();
            }
        }

        public bool ShowTrail
        {
            get { return m_ShowTrail; }
            set
            {
                m_ShowTrail = value;
                ShowTrailChanged?.Invoke();
            }
        }

        public VizMode VizualizationMode
        {
            get { return m_VizMode; }
            set
            {
                m_VizMode = value;
                VisualizationModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// True for the joint under the mouse (Blackboard's highlighted robot and axis).
        /// </summary>
        public bool IsHighlighted(int robotNr, int joint)
        {
            return m_ShowSelection && robotNr == Blackboard.Instance.HighlightedRobotNr && joint == Blackboard.Instance.HighlightedRobotAxis;
        }

        #endregion

        #region Scene elements

        /// <summary>
        /// Removes all elements (the project is closed).
        /// </summary>
        public void Reset()
        {
            lock (m_Lock)
            {
                sceneElements.Clear();
                robAxis = 0;
            }
            Blackboard.Instance.HighlightedRobotNr = -1;
            Blackboard.Instance.HighlightedRobotAxis = -1;
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// Adds robot robotNr (element 2 × robotNr) with the drawing and the collision object of
        /// its kinematic type, and its mobile platform (element 2 × robotNr + 1, empty when the
        /// robot file names no Platform); robots must be added in number order before any static
        /// object. robotFile is the robot definition the drawings read.
        /// </summary>
        public void AddRobot(int robotNr, RobotMaster robot, string name, string type, string robotFile, Vector3 pos, Vector3 ori)
        {
            string kinematicType = type;
            if (robot != null && robot.kinematic != null)
            {
                kinematicType = robot.kinematic.GetType().Name;
                if (kinematicType.StartsWith("RobotKinematic")) kinematicType = kinematicType.Substring("RobotKinematic".Length);
            }

            SceneElement element = new SceneElement();
            element.name = name;
            element.type = type;
            element.robotNr = robotNr;
            element.flagIsRobot = true;
            element.initialPos = new Vector3(pos);
            element.initialOri = new Vector3(ori);

            element.vis = CreateRobotVisualization(kinematicType);
            element.vis.name = name;
            element.vis.type = type;
            element.vis.robotNr = robotNr;
            element.vis.offsetTrans = new Vector3(pos);
            element.vis.offsetOri = new Vector3(ori);
            if (robot != null && robot.kinematic != null)
                element.vis.nrOfExternalAxis = robot.kinematic.nrOfExternalAxis;
            try
            {
                element.vis.Init(robotFile);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not initialize the drawing of robot {0}: {1}", name, ex.Message);
            }

            element.coll = CreateRobotCollisionObject(kinematicType, name, type);
            if (element.coll != null)
            {
                try
                {
                    element.coll.offsetPos = new Vector3(pos);
                    element.coll.offsetOri = new Vector3(ori);
                    element.coll.Init(robotFile);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not initialize the collision shapes of robot {0}: {1}", name, ex.Message);
                    element.coll = null;
                }
            }

            SceneElement platform = new SceneElement();
            platform.name = name + " platform";
            platform.type = "Platform";
            platform.robotNr = robotNr;
            platform.initialPos = new Vector3(pos);
            platform.initialOri = new Vector3(ori);
            platform.platform = CreatePlatformVisualization(robotFile, name);

            lock (m_Lock)
            {
                sceneElements.Add(element);
                sceneElements.Add(platform);
            }
            SetOffset(2 * robotNr, pos, ori);
            SetOffset(2 * robotNr + 1, pos, ori);
            log.InfoFormat("Robot {0} ({1}) added to the scene as element {2}", name, kinematicType, 2 * robotNr);
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// The drawing of the mobile platform the robot file names in &lt;Platform Type Path&gt;
        /// (Differential or Mecanum, Path a folder of Data\MobilePlatforms), null without one.
        /// </summary>
        private static VisuPlatformBase CreatePlatformVisualization(string robotFile, string name)
        {
            string type = null, path = null;
            try
            {
                using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(robotFile))
                {
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "Platform")
                        {
                            type = reader.GetAttribute("Type") ?? "Differential";
                            path = reader.GetAttribute("Path");
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(path)) return null;

                VisuPlatformBase platform = (type.ToLowerInvariant() == "mecanum") ? (VisuPlatformBase)new VisuPlatformMecanum() : new VisuPlatformDifferential();
                platform.Init(path);
                return platform;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not initialize the platform drawing of robot {0}: {1}", name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a static object of the cell, drawn from its geometry file (.obj or .stl) and
        /// tested for collisions and picking through the same mesh.
        /// </summary>
        public void AddStaticObject(string name, string fileName, string fullPath, Vector3 pos, Vector3 ori, Vector3 color)
        {
            SceneElement element = new SceneElement();
            element.name = name;
            element.type = "StaticObject";
            element.fileName = fileName;
            element.initialPos = new Vector3(pos);
            element.initialOri = new Vector3(ori);
            element.color = new Vector3(color);

            int nr;
            lock (m_Lock)
            {
                nr = sceneElements.Count;
            }
            element.vis = new VisualizationStaticObject(nr, name, pos, ori, color, fullPath);

            CollisionObjectStatic coll = new CollisionObjectStatic(name, element.type);
            try
            {
                ((CollisionPrimitiveMesh)coll.primitives[0]).LoadFromFile(fullPath);
                coll.UpdatePosition(new Vector3(pos), new Vector3(ori));
                element.coll = coll;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not load the collision mesh of {0}: {1}", name, ex.Message);
            }

            lock (m_Lock)
            {
                sceneElements.Add(element);
            }
            SetOffset(nr, pos, ori);
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// The drawing of a kinematic type; types without a drawing of their own show the trail,
        /// the tool and their collision shapes only.
        /// </summary>
        private static VisualizationBase CreateRobotVisualization(string kinematicType)
        {
            switch (kinematicType)
            {
                case "Cartesian":
                case "Cartesian3Axis": return new VisualizationRobotCartesian3Axis();
                case "Cartesian1Axis": return new VisualizationRobotCartesian1Axis();
                case "Cartesian2AxisLine": return new VisualizationRobotCartesian2AxisLine();
                case "Cartesian2AxisPlane": return new VisualizationRobotCartesian2AxisPlane();
                case "Delta2Linear": return new VisualizationRobotDelta2Linear();
                case "RebelKid": return new VisualizationRobotRebelKid();
                case "SCARARRR": return new VisualizationRobotSCARARRR();
                case "SeparateJoints": return new VisualizationRobotSeparateJoints();
                case "SeparateJointsLinear": return new VisualizationRobotSeparateJointsLinear();
                case "SeparateJointsRotational": return new VisualizationRobotSeparateJointsRotational();
                default: return new VisualizationBase();
            }
        }

        /// <summary>
        /// The collision object of a kinematic type, null for types that have none.
        /// </summary>
        private static CollisionObject CreateRobotCollisionObject(string kinematicType, string name, string type)
        {
            switch (kinematicType)
            {
                case "3AxisPlane": return new CollisionObjectRobot3AxisPlane(name, type);
                case "Cartesian": return new CollisionObjectRobotCartesian(name, type);
                case "Cartesian1Axis": return new CollisionObjectRobotCartesian1Axis(name, type);
                case "Cartesian2AxisLine": return new CollisionObjectRobotCartesian2AxisLine(name, type);
                case "Cartesian2AxisPlane": return new CollisionObjectRobotCartesian2AxisPlane(name, type);
                case "Cartesian3Axis": return new CollisionObjectRobotCartesian3Axis(name, type);
                case "Delta": return new CollisionObjectRobotDelta(name, type);
                case "Delta2Linear": return new CollisionObjectRobotDelta2Linear(name, type);
                case "DeltaLinear": return new CollisionObjectRobotDeltaLinear(name, type);
                case "Mover4": return new CollisionObjectRobotMover4(name, type);
                case "SCARARRLR": return new CollisionObjectRobotSCARARRLR(name, type);
                case "SCARARRR": return new CollisionObjectRobotSCARARRR(name, type);
                case "SeparateJoints": return new CollisionObjectRobotSeparateJoints(name, type);
                case "SeparateJointsLinear": return new CollisionObjectRobotSeparateJointsLinear(name, type);
                case "SeparateJointsRotational": return new CollisionObjectRobotSeparateJointsRotational(name, type);
                case "WireRobot": return new CollisionObjectRobotWireRobot(name, type);
                default: return null;
            }
        }

        /// <summary>
        /// Shows the tool on robot robotNr: the standard mesh, and the mesh of the
        /// active state if the tool has one, both placed by the tool offset. Paths are taken as
        /// given when toolPath is empty.
        /// </summary>
        public void AttachToolToRobot(int robotNr, string toolPath, Vector3 toolPos, Vector3 toolOri, string fileActive, string fileStandard)
        {
            string standard = string.IsNullOrEmpty(toolPath) || string.IsNullOrEmpty(fileStandard) ? fileStandard : Path.Combine(toolPath, fileStandard);
            string active = string.IsNullOrEmpty(toolPath) || string.IsNullOrEmpty(fileActive) ? fileActive : Path.Combine(toolPath, fileActive);
            lock (m_Lock)
            {
                for (int i = 2 * robotNr; i <= 2 * robotNr + 1 && i < sceneElements.Count; i++)
                {
                    if (sceneElements[i].vis != null)
                        sceneElements[i].vis.SetTool(toolPos, toolOri, standard, active);
                }
            }
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// Puts every element back where the project placed it and clears the process traces.
        /// </summary>
        public void ResetObjectPositions()
        {
            lock (m_Lock)
            {
                for (int i = 0; i < sceneElements.Count; i++)
                {
                    SetOffset(i, sceneElements[i].initialPos, sceneElements[i].initialOri);
                    if (sceneElements[i].vis != null)
                        sceneElements[i].vis.ResetToProgramRestart();
                }
            }
            RequestRedraw?.Invoke();
        }

        private static void SetOffset(int nr, Vector3 pos, Vector3 ori)
        {
            try
            {
                Blackboard.Instance.SetOffset(nr, new Vector3(pos), new Vector3(ori));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not store the placement of scene element {0}: {1}", nr, ex.Message);
            }
        }

        /// <summary>
        /// Placement of element nr from the Blackboard (which WorkpieceAlign may have changed),
        /// the project's placement if the Blackboard has none.
        /// </summary>
        private void GetOffset(int nr, out Vector3 pos, out Vector3 ori)
        {
            pos = new Vector3(sceneElements[nr].initialPos);
            ori = new Vector3(sceneElements[nr].initialOri);
            try
            {
                Vector3 p = new Vector3(), o = new Vector3();
                Blackboard.Instance.GetOffset(nr, ref p, ref o);
                pos = p;
                ori = o;
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Sets up the GL state of a new control: depth test, lighting, smoothing and
        /// multisampling.
        /// </summary>
        public void LoadGraphics(OpenTK.GLControl gl)
        {
            lock (m_Lock)
            {
                try
                {
                    gl.MakeCurrent();
                    GL.ClearColor(0.92f, 0.92f, 0.94f, 1.0f);
                    GL.Enable(EnableCap.DepthTest);
                    GL.DepthFunc(DepthFunction.Lequal);
                    GL.ShadeModel(ShadingModel.Smooth);
                    GL.Enable(EnableCap.Normalize);
                    GL.Enable(EnableCap.Lighting);
                    GL.Enable(EnableCap.Light0);
                    GL.LightModel(LightModelParameter.LightModelTwoSide, 1);
                    GL.Light(LightName.Light0, LightParameter.Ambient, new float[] { 0.3f, 0.3f, 0.3f, 1.0f });
                    GL.Light(LightName.Light0, LightParameter.Diffuse, new float[] { 0.8f, 0.8f, 0.8f, 1.0f });
                    GL.Light(LightName.Light0, LightParameter.Specular, new float[] { 0.3f, 0.3f, 0.3f, 1.0f });
                    if (m_AntiAliasing > 0)
                        GL.Enable(EnableCap.Multisample);
                    else
                        GL.Disable(EnableCap.Multisample);
                    // textures of the previous context are gone
                    m_AprilTagTextures.Clear();
                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    log.Error("Could not set up the 3D graphics: " + ex.Message);
                    IsLoaded = false;
                }
            }
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// Draws the scene into the control and shows it.
        /// </summary>
        public void UpdateGraphics(OpenTK.GLControl gl)
        {
            if (!IsLoaded || gl == null) return;
            lock (m_Lock)
            {
                try
                {
                    gl.MakeCurrent();
                    DrawScene(gl.Width, gl.Height);
                    gl.SwapBuffers();
                }
                catch (Exception ex)
                {
                    log.Debug("Drawing the scene failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Draws the scene and copies it into bmp (scaled to its size).
        /// </summary>
        public void DrawToBitmap(OpenTK.GLControl gl, Bitmap bmp)
        {
            if (!IsLoaded || gl == null || bmp == null) return;
            lock (m_Lock)
            {
                try
                {
                    gl.MakeCurrent();
                    int w = Math.Max(1, gl.Width), h = Math.Max(1, gl.Height);
                    DrawScene(w, h);
                    GL.Finish();
                    using (Bitmap frame = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        BitmapData data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        GL.ReadBuffer(ReadBufferMode.Back);
                        GL.ReadPixels(0, 0, w, h, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                        frame.UnlockBits(data);
                        // GL rows run bottom up
                        frame.RotateFlip(RotateFlipType.RotateNoneFlipY);
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.DrawImage(frame, 0, 0, bmp.Width, bmp.Height);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not draw the scene into a bitmap: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Draws floor, elements, collision shapes, the active tool frame and the help button;
        /// runs under m_Lock with the context current.
        /// </summary>
        private void DrawScene(int width, int height)
        {
            m_ViewWidth = Math.Max(1, width);
            m_ViewHeight = Math.Max(1, height);

            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            graphics.SetProjection(m_ViewWidth, m_ViewHeight);
            graphics.ApplyCamera();
            // light above the scene, fixed to the world
            GL.Light(LightName.Light0, LightParameter.Position, new float[] { 1000f, 3000f, 2000f, 0f });

            DrawFloor();

            for (int i = 0; i < sceneElements.Count; i++)
            {
                try
                {
                    DrawElement(i);
                }
                catch (Exception ex)
                {
                    log.Debug("Drawing scene element " + i + " failed: " + ex.Message);
                }
            }

            TestCollisions();

            if (m_ShowSelection) DrawTcpFrame();

            DrawHelpButton();
        }

        private void DrawElement(int i)
        {
            SceneElement element = sceneElements[i];
            GetOffset(i, out Vector3 pos, out Vector3 ori);
            Matrix44 robotToWorld = new Matrix44(pos, ori);
            Matrix44 worldToRobot = Matrix44.inverse(robotToWorld);

            if (element.robotNr >= 0)
            {
                if (!KinematicsManager.Instance.IsValidRobotNr(element.robotNr)) return;
                RobotMaster robot = KinematicsManager.Instance.Robot(element.robotNr);
                RobotState state = new RobotState(robot.RobotState);

                if (!element.flagIsRobot)
                {
                    // the mobile platform, at its position on the floor
                    if (element.platform == null) return;
                    GL.PushMatrix();
                    GL.Translate(pos.x, pos.z, -pos.y);
                    GL.Rotate(ori.x, 0, 1, 0);
                    if (state.platformPosition != null)
                    {
                        PlatformKinematic.PoseToPosition2D(state.platformPosition, out float px, out float py, out float rz);
                        GL.Translate(px, 0, -py);
                        GL.Rotate(rz, 0, 1, 0);
                    }
                    element.platform.UpdateGraphics(state);
                    GL.PopMatrix();
                    return;
                }

                element.vis.offsetTrans = pos;
                element.vis.offsetOri = ori;
                element.vis.SetConfig(state);
                element.vis.UpdateGraphics(m_ShowTrail, worldToRobot, robotToWorld);

                if (element.coll != null)
                {
                    element.coll.offsetPos = pos;
                    element.coll.offsetOri = ori;
                    element.coll.SetPosition(state);
                    // robots without a drawing of their own are shown by their collision shapes
                    element.coll.UpdateGraphics(m_ShowCollisionShapes || element.vis.GetType() == typeof(VisualizationBase));
                }
            }
            else
            {
                element.vis.offsetTrans = pos;
                element.vis.offsetOri = ori;
                element.vis.UpdateGraphics(m_ShowTrail, worldToRobot, robotToWorld);
                if (element.coll != null)
                {
                    if (element.coll.offsetPos != pos || element.coll.offsetOri != ori)
                        element.coll.UpdatePosition(pos, ori);
                    element.coll.UpdateGraphics(m_ShowCollisionShapes);
                }
            }
        }

        /// <summary>
        /// Tests every robot against every other element; the collision objects post what they
        /// find to the Blackboard.
        /// </summary>
        private void TestCollisions()
        {
            for (int i = 0; i < sceneElements.Count; i++)
            {
                SceneElement robot = sceneElements[i];
                if (!robot.flagIsRobot || robot.coll == null) continue;
                for (int j = 0; j < sceneElements.Count; j++)
                {
                    SceneElement other = sceneElements[j];
                    if (j == i || other.coll == null || other.robotNr == robot.robotNr) continue;
                    // each pair of robots only once
                    if (other.flagIsRobot && j < i) continue;
                    try
                    {
                        robot.coll.TestCollision(other.coll);
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Collision test failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Grid of 100 mm squares on the floor (z = 0), 2 m each side of the origin.
        /// </summary>
        private static void DrawFloor()
        {
            GL.Disable(EnableCap.Lighting);
            GL.LineWidth(1);
            GL.Color3(0.75f, 0.75f, 0.78f);
            GL.Begin(PrimitiveType.Lines);
            for (int k = -2000; k <= 2000; k += 100)
            {
                GL.Vertex3(k, 0, -2000); GL.Vertex3(k, 0, 2000);
                GL.Vertex3(-2000, 0, k); GL.Vertex3(2000, 0, k);
            }
            GL.End();
            GL.Enable(EnableCap.Lighting);
            // world axes at the origin
            SceneGraphics.DrawPose(200, new Matrix44());
        }

        /// <summary>
        /// Pose of the active robot's tool centre point in world coordinates, null without a robot.
        /// </summary>
        private Matrix44 ActiveTcp()
        {
            int nr = Blackboard.Instance.ActiveRobot;
            if (!KinematicsManager.Instance.IsValidRobotNr(nr) || 2 * nr >= sceneElements.Count) return null;
            GetOffset(2 * nr, out Vector3 pos, out Vector3 ori);
            return KinematicsManager.Instance.Robot(nr).RobotState.mat * new Matrix44(pos, ori);
        }

        private void DrawTcpFrame()
        {
            Matrix44 tcp = ActiveTcp();
            if (tcp != null) SceneGraphics.DrawPose(TcpFrameSize, tcp);
        }

        /// <summary>
        /// A framed question mark in the upper right corner; a click on it raises
        /// HelpButtonClicked.
        /// </summary>
        private void DrawHelpButton()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0, m_ViewWidth, m_ViewHeight, 0, -1, 1);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.DepthTest);

            float x0 = m_ViewWidth - HelpButtonMargin - HelpButtonSize, y0 = HelpButtonMargin, s = HelpButtonSize;
            GL.Color3(0.17f, 0.34f, 0.6f);
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex2(x0, y0); GL.Vertex2(x0 + s, y0); GL.Vertex2(x0 + s, y0 + s); GL.Vertex2(x0, y0 + s);
            GL.End();
            GL.Color3(1.0f, 1.0f, 1.0f);
            GL.LineWidth(2);
            GL.Begin(PrimitiveType.LineStrip);
            GL.Vertex2(x0 + 0.30f * s, y0 + 0.35f * s);
            GL.Vertex2(x0 + 0.35f * s, y0 + 0.20f * s);
            GL.Vertex2(x0 + 0.50f * s, y0 + 0.15f * s);
            GL.Vertex2(x0 + 0.65f * s, y0 + 0.20f * s);
            GL.Vertex2(x0 + 0.70f * s, y0 + 0.35f * s);
            GL.Vertex2(x0 + 0.50f * s, y0 + 0.50f * s);
            GL.Vertex2(x0 + 0.50f * s, y0 + 0.65f * s);
            GL.End();
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex2(x0 + 0.50f * s, y0 + 0.75f * s);
            GL.Vertex2(x0 + 0.50f * s, y0 + 0.85f * s);
            GL.End();
            GL.LineWidth(1);

            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Lighting);
            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Modelview);
        }

        private bool OnHelpButton(int x, int y)
        {
            int x0 = m_ViewWidth - HelpButtonMargin - HelpButtonSize;
            return x >= x0 && x <= x0 + HelpButtonSize && y >= HelpButtonMargin && y <= HelpButtonMargin + HelpButtonSize;
        }

        /// <summary>
        /// GL texture of an AprilTag, read from Data\AprilTags\&lt;family&gt;\&lt;family&gt;_&lt;id:00000&gt;.png
        /// and kept for the life of the context; 0 when the image is missing. border is the
        /// image's edge length in units of the tag size (the black square), e.g. 10 / 8 = 1.25 for
        /// tag36h11.
        /// </summary>
        public int GetAprilTagTexture(DravaLix.PkgSensor.AprilTagFamily family, int id, out float border)
        {
            // edge of the whole image and of the black square, in bits
            int total, black;
            switch (family)
            {
                case DravaLix.PkgSensor.AprilTagFamily.tag16h5: total = 8; black = 6; break;
                case DravaLix.PkgSensor.AprilTagFamily.tag25h9: total = 9; black = 7; break;
                case DravaLix.PkgSensor.AprilTagFamily.tag36h11: total = 10; black = 8; break;
                case DravaLix.PkgSensor.AprilTagFamily.tagCircle21h7: total = 9; black = 5; break;
                case DravaLix.PkgSensor.AprilTagFamily.tagCircle49h12: total = 11; black = 5; break;
                case DravaLix.PkgSensor.AprilTagFamily.tagCustom48h12: total = 10; black = 6; break;
                case DravaLix.PkgSensor.AprilTagFamily.tagStandard41h12: total = 9; black = 5; break;
                default: total = 10; black = 6; break;
            }
            border = (float)total / black;

            string key = family.ToString() + "_" + id.ToString("00000");
            int texture;
            if (m_AprilTagTextures.TryGetValue(key, out texture)) return texture;

            texture = 0;
            string file = Path.Combine(Blackboard.Instance.DataDirectory, "AprilTags", family.ToString(), key + ".png");
            try
            {
                if (File.Exists(file))
                {
                    using (Bitmap image = new Bitmap(file))
                    using (Bitmap argb = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(argb)) g.DrawImage(image, 0, 0, image.Width, image.Height);
                        BitmapData data = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        texture = GL.GenTexture();
                        GL.BindTexture(TextureTarget.Texture2D, texture);
                        // one texel per bit: no smoothing between the bits
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
                        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, argb.Width, argb.Height, 0,
                            OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                        argb.UnlockBits(data);
                        GL.BindTexture(TextureTarget.Texture2D, 0);
                    }
                }
                else
                {
                    log.WarnFormat("AprilTag image {0} not found", file);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not load AprilTag image " + file + ": " + ex.Message);
                texture = 0;
            }
            m_AprilTagTextures[key] = texture;
            return texture;
        }

        #endregion

        #region Mouse

        public void MouseDown(OpenTK.GLControl gl, MouseButtons button, int x, int y)
        {
            m_LastX = x;
            m_LastY = y;
            if (button != MouseButtons.Left) return;

            if (OnHelpButton(x, y))
            {
                HelpButtonClicked?.Invoke();
                return;
            }

            robAxis = 0;
            if (m_LeftClickFunc == NavigationFunction.NAV_SELECT)
            {
                Select(x, y);
            }
        }

        public void MouseMove(OpenTK.GLControl gl, MouseButtons button, int x, int y)
        {
            int dx = x - m_LastX, dy = y - m_LastY;
            m_LastX = x;
            m_LastY = y;

            if (button == MouseButtons.None)
            {
                if (m_LeftClickFunc == NavigationFunction.NAV_SELECT && m_ShowSelection) Highlight(x, y);
                return;
            }
            if (button == MouseButtons.Left && robAxis > 0)
            {
                JogAlongGrabbedAxis(x, y);
                return;
            }

            NavigationFunction func;
            if (button == MouseButtons.Left) func = m_LeftClickFunc;
            else if (button == MouseButtons.Right) func = NavigationFunction.NAV_ROTATE;
            else if (button == MouseButtons.Middle) func = NavigationFunction.NAV_PAN;
            else return;

            switch (func)
            {
                case NavigationFunction.NAV_PAN: graphics.Pan(dx, dy); break;
                case NavigationFunction.NAV_ROTATE: graphics.Rotate(dx, dy); break;
                case NavigationFunction.NAV_ZOOM: graphics.Zoom(-0.05 * dy); break;
                default: return;
            }
            RequestRedraw?.Invoke();
        }

        public void MouseUp(MouseButtons button, int x, int y)
        {
            if (button == MouseButtons.Left && robAxis > 0)
            {
                // releasing the axis stops the jog
                Blackboard.Instance.SetJogValuesCart(new double[6]);
            }
        }

        public void MouseWheel(OpenTK.GLControl gl, double delta, int x, int y)
        {
            // one notch (delta 3 with three scroll lines) zooms by a tenth
            graphics.Zoom(delta / 3.0);
            RequestRedraw?.Invoke();
        }

        public void MouseLeave(OpenTK.GLControl gl)
        {
            if (robAxis > 0)
            {
                Blackboard.Instance.SetJogValuesCart(new double[6]);
                robAxis = 0;
            }
            Blackboard.Instance.HighlightedRobotNr = -1;
            Blackboard.Instance.HighlightedRobotAxis = -1;
        }

        /// <summary>
        /// A left click: grabs an axis of the active tool frame, or else picks the nearest
        /// element under the mouse. A robot becomes the active and selected robot with the hit
        /// joint as selected axis; anything else clears the selected axis (a static object adds
        /// the picked border or intersection to the selection itself).
        /// </summary>
        private void Select(int x, int y)
        {
            graphics.GetRay(x, y, out Vector3 near, out Vector3 far);

            lock (m_Lock)
            {
                if (m_ShowSelection) robAxis = TestTcpFrame(near, far);
                if (robAxis > 0)
                {
                    RequestRedraw?.Invoke();
                    return;
                }

                int hitElement = -1, hitIndex = -1;
                double hitDist = double.MaxValue;
                Vector3 hitPoint = new Vector3();
                for (int i = 0; i < sceneElements.Count; i++)
                {
                    Vector3 ip = new Vector3();
                    int index = sceneElements[i].TestForIntersectionIndex(near, far, ref ip);
                    if (index < 0) continue;
                    double dist = Vector3.Magnitude(ip - near);
                    if (dist < hitDist)
                    {
                        hitDist = dist;
                        hitElement = i;
                        hitIndex = index;
                        hitPoint = ip;
                    }
                }

                // the picked point, e.g. for WorkpieceAlign and SetRobotToSelectedPosition
                if (hitElement >= 0)
                    Blackboard.Instance.SetSelectionInfo(sceneElements[hitElement].name, sceneElements[hitElement].type, new RobotState(hitPoint));

                if (hitElement >= 0 && sceneElements[hitElement].flagIsRobot)
                {
                    int nr = sceneElements[hitElement].robotNr;
                    Blackboard.Instance.SelectedRobotAxis = hitIndex;
                    if (Blackboard.Instance.ActiveRobot != nr) Blackboard.Instance.ActiveRobot = nr;
                    Blackboard.Instance.SelectedRobotNr = nr;
                }
                else
                {
                    Blackboard.Instance.SelectedRobotAxis = -1;
                }
            }
            RequestRedraw?.Invoke();
        }

        /// <summary>
        /// Marks the robot joint under the mouse.
        /// </summary>
        private void Highlight(int x, int y)
        {
            graphics.GetRay(x, y, out Vector3 near, out Vector3 far);
            int robot = -1, axis = -1;
            lock (m_Lock)
            {
                double best = double.MaxValue;
                for (int i = 0; i < sceneElements.Count; i++)
                {
                    if (!sceneElements[i].flagIsRobot) continue;
                    Vector3 ip = new Vector3();
                    int index = sceneElements[i].TestForIntersectionIndex(near, far, ref ip);
                    double dist = Vector3.Magnitude(ip - near);
                    if (index >= 0 && dist < best)
                    {
                        best = dist;
                        robot = sceneElements[i].robotNr;
                        axis = index;
                    }
                }
            }
            // the Blackboard raises its Highlighted... events, on which SceneControl redraws
            Blackboard.Instance.HighlightedRobotAxis = axis;
            Blackboard.Instance.HighlightedRobotNr = robot;
        }

        /// <summary>
        /// Axis (1..3) of the active tool frame passing the ray closer than a tenth of its length,
        /// 0 if none; a hit stores the axis line for the drag.
        /// </summary>
        private int TestTcpFrame(Vector3 near, Vector3 far)
        {
            Matrix44 tcp = ActiveTcp();
            if (tcp == null) return 0;
            Vector3 origin = tcp.GetColumnVector(3);
            Vector3 rayDir = far - near;
            int best = 0;
            double bestDist = 0.1 * TcpFrameSize;
            for (int k = 0; k < 3; k++)
            {
                Vector3 axisDir = tcp.GetColumnVector(k);
                ClosestParameters(origin, axisDir, near, rayDir, out double s, out double t);
                if (s < 0 || s > TcpFrameSize || t < 0 || t > 1) continue;
                double dist = Vector3.Magnitude((origin + s * axisDir) - (near + t * rayDir));
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = k + 1;
                    m_JogAxisStart = new Vector3(origin);
                    m_JogAxisDir = new Vector3(axisDir);
                    m_JogGrabParam = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Jogs the tool along the grabbed axis: the further the mouse is dragged along it from
        /// where it was grabbed, the faster (full speed at 50 mm).
        /// </summary>
        private void JogAlongGrabbedAxis(int x, int y)
        {
            graphics.GetRay(x, y, out Vector3 near, out Vector3 far);
            ClosestParameters(m_JogAxisStart, m_JogAxisDir, near, far - near, out double s, out double t);
            double value = Math.Max(-1.0, Math.Min(1.0, (s - m_JogGrabParam) / 50.0));
            double[] values = new double[6];
            values[robAxis - 1] = value;
            Blackboard.Instance.SetJogValuesCart(values);
        }

        /// <summary>
        /// Parameters of the closest points of the lines p + s·u and q + t·v.
        /// </summary>
        private static void ClosestParameters(Vector3 p, Vector3 u, Vector3 q, Vector3 v, out double s, out double t)
        {
            Vector3 w = p - q;
            double a = Vector3.Dot(u, u), b = Vector3.Dot(u, v), c = Vector3.Dot(v, v);
            double d = Vector3.Dot(u, w), e = Vector3.Dot(v, w);
            double den = a * c - b * b;
            if (Math.Abs(den) < 1e-12)
            {
                s = 0;
                t = (c > 0) ? e / c : 0;
                return;
            }
            s = (b * e - c * d) / den;
            t = (a * e - b * d) / den;
        }

        #endregion
    }
}
