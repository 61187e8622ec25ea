/*
 * Loads a project XML file into the running cell and writes the current cell back to one. Opening
 * resets the kinematics and scene, adds each robot with its tool, programs and settings, adds the
 * static objects, then applies the camera view, I/O, PLC numbers, signal names and cameras. Saving
 * builds a new document from the live state, using the robot names and types kept from the last
 * open and copying robots that failed to open back unchanged. A singleton instance holds the open
 * file name and a recent-projects list that is read lazily and rewritten on every open or save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

using log4net;

using DataTypes;
using DravaLix.PkgHardware.Camera;
using Kinematic;
using Programs;

namespace Scene
{
    /// <summary>
    /// Opens and saves projects (.prj files under Data\Projects). A project is an XML file:
    /// <code>
    /// &lt;Project Name="..." Author="..."&gt;
    ///   &lt;Camera X="0" Y="-300" Z="-3000" RotX="20" RotY="-30"/&gt;          initial view
    ///   &lt;IO BaseDIO="true" DINRailModules="0" ButtonGripper="false"/&gt;
    ///   &lt;PLC flagActive="false" flagAutoConnect="false" InPlay="0" .../&gt;    one attribute per PLC number
    ///   &lt;GlobalSignals&gt;&lt;Signal Nr="0" Name="..."/&gt;&lt;/GlobalSignals&gt;
    ///   &lt;Robot Name="..." Type="Cartesian" X Y Z A B C Tool="gripper.xml" Program="demo.xml"
    ///          LogicProgram="" Override="50" ReplayMode="Single"&gt;            Type: folder in Data\Robots
    ///     &lt;VirtualBox Active="false" MinX MinY MinZ MaxX MaxY MaxZ/&gt;
    ///     &lt;Output Nr="0" Name="..."/&gt; &lt;Input Nr="0" Name="..."/&gt;
    ///   &lt;/Robot&gt;
    ///   &lt;Object Name="..." File="Objects\table.stl" X Y Z A B C ColorR ColorG ColorB/&gt;
    ///   &lt;Cameras&gt;...&lt;/Cameras&gt;                                          as CameraManager writes them
    /// &lt;/Project&gt;
    /// </code>
    /// Positions are in mm, angles in degrees; Tool is a file in Data\Tools, programs are relative to
    /// Data\Programs, object files relative to Data. Every element and attribute but Robot's Name
    /// and Type may be left out.
    /// </summary>
    public class ProjectManager
    {
        /// <summary>
        /// Shared by the whole class; every failure below is reported here and none is rethrown to
        /// the caller.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Singleton; the private constructor means this field holds the only instance.
        /// </summary>
        private static readonly ProjectManager m_Instance = new ProjectManager();
        public static ProjectManager Instance => m_Instance;

        /// <summary>
        /// Full path of the open project, "" before one is opened.
        /// </summary>
        public string filename = "";
        /// <summary>
        /// Taken from the root's Author attribute on open, or "" when it is absent, and written
        /// back on save.
        /// </summary>
        public string author = "";
        public string projectName = "";

        /// <summary>
        /// Raised at the end of OpenProject, also when some robots or objects failed, and after a
        /// successful SaveProject; none is raised when loading or saving throws.
        /// </summary>
        public event ChangedHandler ProjectLoaded;
        public event ChangedHandler ProjectSaved;
        public event ChangedHandler RecentProjectsChanged;

        /// <summary>
        /// The recent list is cut to this many entries after each insert.
        /// </summary>
        private const int MaxRecentProjects = 8;
        /// <summary>
        /// Number of port names looked at per robot when saving.
        /// </summary>
        private const int MaxPortNames = 64;

        /// <summary>
        /// Null until the first LoadRecentProjects call; after that the same list is kept and
        /// locked while it is read or changed.
        /// </summary>
        private List<string> m_RecentProjects = null;

        /// <summary>
        /// Robots of the open project in robot order, kept for saving.
        /// </summary>
        private readonly List<ProjectRobot> m_Robots = new List<ProjectRobot>();
        /// <summary>
        /// Robots of the project that could not be added; saving writes them back unchanged.
        /// </summary>
        private readonly List<XmlElement> m_FailedRobots = new List<XmlElement>();

        /// <summary>
        /// Name and Type exactly as read from the file, so saving can write them back without
        /// asking the kinematics for them.
        /// </summary>
        private class ProjectRobot
        {
            public string name;
            public string type;
        }

        private ProjectManager()
        {
        }

        /// <summary>
        /// The projects opened or saved last, newest first; files that no longer exist are left
        /// out. Kept in Data\RecentProjects.txt.
        /// </summary>
        public string[] RecentProjects
        {
            get
            {
                // Reads the file only on the first call; later calls reuse the list in memory.
                LoadRecentProjects();
                lock (m_RecentProjects)
                {
                    // The filter runs on each call but does not shrink the stored list, so a
                    // project that comes back is listed again.
                    return m_RecentProjects.Where(File.Exists).ToArray();
                }
            }
        }

        #region Open

        /// <summary>
        /// Closes the current project and opens file (absolute, or relative to Data\Projects or
        /// Data): the robots are reset and each robot of the project is added through the
        /// KinematicsManager and the scene, with its placement, tool, programs, override, replay
        /// mode, port names and virtual box; then the objects of the cell and the project-wide
        /// settings are loaded and ProjectLoaded is raised. Returns false if the file cannot be
        /// read, a robot could not be added or a robot or object has a bad number.
        /// </summary>
        public bool OpenProject(string file)
        {
            // A load failure returns before anything is reset, so the project already open stays
            // in place.
            string fullPath = ResolvePath(file);
            XmlDocument doc = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while the file is parsed.
            doc.XmlResolver = null;
            try
            {
                doc.Load(fullPath);
                // A well-formed file with another root element is rejected the same way as
                // unreadable XML.
                if (doc.DocumentElement == null || doc.DocumentElement.Name != "Project")
                    throw new Exception("root element <Project> missing");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not open project {0}: {1}", file, ex.Message);
                return false;
            }

            log.InfoFormat("Opening project {0}", fullPath);
            // Stays true only if every robot and every object is added; settings errors are only
            // logged and leave it unchanged.
            bool ok = true;
            XmlElement root = doc.DocumentElement;

            // close the current project
            KinematicsManager.Instance.Reset();
            SceneManager.Instance.Reset();
            // The lists used for saving are cleared too, so a later save cannot write robots of
            // the previous project.
            m_Robots.Clear();
            m_FailedRobots.Clear();

            filename = fullPath;
            projectName = root.GetAttribute("Name");
            author = root.GetAttribute("Author");

            // robots first: robot n is scene element 2n
            foreach (XmlElement robotElement in root.GetElementsByTagName("Robot"))
            {
                // A robot that fails is kept as its raw element so SaveProject can write it back;
                // later robots still load and take the next free numbers.
                if (!OpenRobot(robotElement))
                {
                    m_FailedRobots.Add(robotElement);
                    ok = false;
                }
            }

            // objects of the cell
            foreach (XmlElement objectElement in root.GetElementsByTagName("Object"))
            {
                // A bad object is skipped and the rest of the cell still loads.
                if (!OpenObject(objectElement)) ok = false;
            }

            // Settings come after the robots because the I/O step talks to robot 0.
            OpenSettings(root);

            // Recorded even when ok is false, as long as the file itself could be read.
            AddRecentProject(fullPath);
            log.InfoFormat("Project {0} opened with {1} robot(s)", projectName, KinematicsManager.Instance.CountRobots);
            ProjectLoaded?.Invoke();
            return ok;
        }

        /// <summary>
        /// Returns false only for a missing type, an unparseable placement or a refused AddRobot;
        /// tool, program, override and port problems are logged and the robot still counts as
        /// opened.
        /// </summary>
        private bool OpenRobot(XmlElement element)
        {
            string name = element.GetAttribute("Name");
            string type = element.GetAttribute("Type");
            // GetAttribute returns "" for a missing attribute, so an absent Type lands here.
            if (type.Length == 0)
            {
                log.ErrorFormat("Robot {0} of the project has no type", name);
                return false;
            }

            Vector3 pos, ori;
            try
            {
                // Missing coordinates read as 0, but a present value that float.Parse cannot read
                // throws FormatException, e.g. X="12,5" under the invariant culture.
                pos = ReadVector(element, "X", "Y", "Z");
                ori = ReadVector(element, "A", "B", "C");
            }
            catch (FormatException ex)
            {
                log.ErrorFormat("Bad placement of robot {0}: {1}", name, ex.Message);
                return false;
            }

            // The robot count before adding is the number the new robot is expected to get, and
            // m_Robots gets its entry in the same step, so entry i pairs with robot i when saving.
            int robotNr = KinematicsManager.Instance.CountRobots;
            if (!KinematicsManager.Instance.AddRobot(name, type))
            {
                log.ErrorFormat("Could not add robot {0} of type {1}", name, type);
                return false;
            }
            m_Robots.Add(new ProjectRobot { name = name, type = type });
            RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

            // Scene elements come in pairs per robot, so this robot's element is at index 2 *
            // robotNr, as used below.
            SceneManager.Instance.AddRobot(robotNr, robot, name, type, RobotFile(type), pos, ori);

            // tool
            string tool = element.GetAttribute("Tool");
            // Stored before attaching, so SaveRobot writes the tool name back even if attaching it
            // fails.
            SceneManager.Instance.sceneElements[2 * robotNr].initialTool = tool;
            try
            {
                // A failure here is only logged; attaching the tool still goes ahead.
                Blackboard.Instance.toolNames[robotNr] = tool;
            }
            catch (Exception ex)
            {
                log.Error("Could not store the tool name: " + ex.Message);
            }
            // An empty Tool attribute means no tool is attached.
            if (tool.Length > 0) AttachTool(robotNr, robot, tool);

            // programs, relative to Data\Programs as the project page shows them
            try
            {
                string program = element.GetAttribute("Program");
                // Both programs share one try, so if loading the main program throws, the logic
                // program is not loaded.
                if (program.Length > 0) robot.LoadProgram(ProgramPath(program));
                string logicProgram = element.GetAttribute("LogicProgram");
                if (logicProgram.Length > 0) robot.LoadLogicProgram(ProgramPath(logicProgram));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not load the programs of robot {0}: {1}", name, ex.Message);
            }

            try
            {
                // Without the attribute the robot keeps its current override; a value that cannot
                // be parsed skips the replay mode as well, since both share the try.
                if (element.HasAttribute("Override"))
                    robot.SetOverride(double.Parse(element.GetAttribute("Override"), CultureInfo.InvariantCulture));
                ReplayMode replayMode;
                // A missing or unknown name, e.g. "", fails TryParse and leaves the replay mode
                // unchanged.
                if (Enum.TryParse(element.GetAttribute("ReplayMode"), out replayMode))
                    robot.Ipo.SetReplayMode(replayMode);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not set override and replay mode of robot {0}: {1}", name, ex.Message);
            }

            // port names and virtual box
            foreach (XmlNode node in element.ChildNodes)
            {
                // Comments and text nodes among the children are skipped.
                XmlElement child = node as XmlElement;
                if (child == null) continue;
                // Each child has its own try, so one ill-formed port does not stop the ports after
                // it.
                try
                {
                    if (child.Name == "Output")
                        robot.SetOutputPortName(int.Parse(child.GetAttribute("Nr"), CultureInfo.InvariantCulture), child.GetAttribute("Name"));
                    else if (child.Name == "Input")
                        robot.SetInputPortName(int.Parse(child.GetAttribute("Nr"), CultureInfo.InvariantCulture), child.GetAttribute("Name"));
                    else if (child.Name == "VirtualBox")
                    {
                        // Assigned one after another, so if MinX is bad the Active flag is already
                        // set while both box corners keep their old values.
                        robot.kinematic.flagVirtualBoxActive = ReadBool(child, "Active", false);
                        robot.kinematic.virtualBoxMin = ReadVector(child, "MinX", "MinY", "MinZ");
                        robot.kinematic.virtualBoxMax = ReadVector(child, "MaxX", "MaxY", "MaxZ");
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Ill-formed <{0}> of robot {1}: {2}", child.Name, name, ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches a tool file of Data\Tools the way the project page does.
        /// </summary>
        private void AttachTool(int robotNr, RobotMaster robot, string tool)
        {
            // Steps run in this order: read the tool file, attach it in the kinematics, init the
            // hardware if present, add the meshes to the scene, flip them, set the tool frame,
            // then mark the tool attached and link it for drawing; the first exception stops the
            // rest and is logged.
            try
            {
                string fileStandard = "", fileActive = "";
                Vector3 toolPos = new Vector3(), toolOri = new Vector3();
                bool flipToolMesh = false;
                // Fills the mesh file names, tool offset, orientation and flip flag from the tool
                // file named by tool.
                robot.kinematic.tool.GetToolInfo(tool, ref fileStandard, ref fileActive, ref toolPos, ref toolOri, ref flipToolMesh);
                robot.AttachTool();
                if (robot.HardwareInterface != null) robot.HardwareInterface.InitTool();
                SceneManager.Instance.AttachToolToRobot(robotNr, "", toolPos, toolOri, fileActive, fileStandard);
                SceneManager.Instance.sceneElements[robotNr * 2].vis.FlipMeshesTool(flipToolMesh);
                robot.kinematic.tool.ToolInit(toolPos, toolOri);
                robot.kinematic.toolAttached = true;
                SceneManager.Instance.sceneElements[robotNr * 2].vis.toolLink = robot.kinematic.tool;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not attach tool {0} to robot {1}: {2}", tool, robotNr, ex.Message);
            }
        }

        /// <summary>
        /// Returns false only for unparseable numbers; errors from AddStaticObject other than
        /// FormatException are not caught here.
        /// </summary>
        private bool OpenObject(XmlElement element)
        {
            string name = element.GetAttribute("Name");
            string file = element.GetAttribute("File");
            // Backslashes are turned into the platform separator before joining with Data, while
            // the unchanged File value is passed on as well and is what saving writes back.
            string fullPath = Path.IsPathRooted(file) ? file : Path.Combine(Blackboard.Instance.DataDirectory, file.Replace('\\', Path.DirectorySeparatorChar));
            try
            {
                // Without ColorR the object is grey 0.6; with ColorR but no ColorG or ColorB those
                // channels read as 0.
                Vector3 color = element.HasAttribute("ColorR") ? ReadVector(element, "ColorR", "ColorG", "ColorB") : new Vector3(0.6, 0.6, 0.6);
                SceneManager.Instance.AddStaticObject(name, file, fullPath, ReadVector(element, "X", "Y", "Z"), ReadVector(element, "A", "B", "C"), color);
            }
            catch (FormatException ex)
            {
                log.ErrorFormat("Bad placement or color of object {0}: {1}", name, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Camera, I/O modules, PLC numbers and global signal names.
        /// </summary>
        private void OpenSettings(XmlElement root)
        {
            // One try covers all settings, so the first bad value stops everything after it, e.g.
            // a bad RotX leaves I/O, PLC, signals and cameras as they were.
            try
            {
                // The bracket indexer finds only a direct child of root with this name, unlike the
                // GetElementsByTagName calls above.
                XmlElement camera = root["Camera"];
                if (camera != null)
                {
                    Vector3 camPos = ReadVector(camera, "X", "Y", "Z");
                    // Only two rotation angles are stored; the third component is always 0.
                    Vector3 camRot = new Vector3(ReadFloat(camera, "RotX", 0), ReadFloat(camera, "RotY", 0), 0);
                    // Copies are stored so the initial view kept on the blackboard and the live
                    // camera translation are separate objects.
                    Blackboard.Instance.CameraPositionInitial = new Vector3(camPos);
                    Blackboard.Instance.CameraRotationInitial = new Vector3(camRot);
                    SceneManager.Instance.graphics.CamTrans = new Vector3(camPos);
                    SceneManager.Instance.graphics.CamRotX = camRot.x;
                    SceneManager.Instance.graphics.CamRotY = camRot.y;
                }

                XmlElement io = root["IO"];
                if (io != null)
                {
                    Blackboard.Instance.InteractionElementBaseDIO = ReadBool(io, "BaseDIO", true);
                    // A missing attribute means no modules; a present one must be a plain integer.
                    int modules = io.HasAttribute("DINRailModules") ? int.Parse(io.GetAttribute("DINRailModules"), CultureInfo.InvariantCulture) : 0;
                    Blackboard.Instance.nrOfDINRailDigitalIOModules = modules;
                    // CAN IDs of the modules as the project page sets them
                    byte[] ids = { 0x70, 0x80, 0x90 };
                    // Starts all zero, so with modules = 2 only the first two slots get IDs and
                    // the third stays 0; more than three modules still fill only three slots.
                    byte[] slots = new byte[ids.Length];
                    for (int i = 0; i < modules && i < ids.Length; i++)
                        Blackboard.Instance.DINRailDigitalIOModuleCANIDs[i] = slots[i] = ids[i];
                    // robot 0, the active robot once the project is open, talks to them as after the page's Apply
                    if (KinematicsManager.Instance.IsValidRobotNr(0))
                        KinematicsManager.Instance.Robot(0).HardwareInterfaceDirect.SetDIOModules(slots);
                    Blackboard.Instance.InteractionElementButtonGripper = ReadBool(io, "ButtonGripper", false);
                }

                XmlElement plc = root["PLC"];
                if (plc != null)
                {
                    // Held as object so FieldInfo.SetValue changes one instance (a boxed copy if
                    // the type is a struct), which is then assigned back below.
                    object numbers = Blackboard.Instance.plcInterfaceNr;
                    foreach (FieldInfo field in typeof(PLCInterfaceNumbers).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        // Fields without an attribute keep their current value; field types other
                        // than bool, int and int[] are never set.
                        if (!plc.HasAttribute(field.Name)) continue;
                        string value = plc.GetAttribute(field.Name);
                        // bool.Parse accepts "true" or "false" in any letter case and throws on
                        // anything else, which ends the settings via the outer catch.
                        if (field.FieldType == typeof(bool))
                            field.SetValue(numbers, bool.Parse(value));
                        else if (field.FieldType == typeof(int))
                            field.SetValue(numbers, int.Parse(value, CultureInfo.InvariantCulture));
                        else if (field.FieldType == typeof(int[]))
                            field.SetValue(numbers, value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                    }
                    // Needed when the type is a struct; for a class it reassigns the same object.
                    Blackboard.Instance.plcInterfaceNr = (PLCInterfaceNumbers)numbers;
                }

                XmlElement signals = root["GlobalSignals"];
                // Every channel is cleared first, so signals missing from the file end up unnamed
                // instead of keeping names from the previous project.
                for (int i = 0; i < GlobalSignalsSingleton.ChannelCount; i++)
                    GlobalSignalsSingleton.Instance.SetSignalName(i, null);
                if (signals != null)
                {
                    foreach (XmlElement signal in signals.GetElementsByTagName("Signal"))
                        GlobalSignalsSingleton.Instance.SetSignalName(int.Parse(signal.GetAttribute("Nr"), CultureInfo.InvariantCulture), signal.GetAttribute("Name"));
                }

                // Copied into a new list so removing cameras does not change the sequence being
                // enumerated.
                foreach (CameraInterface localCamera in new List<CameraInterface>(CameraManager.Instance.LocalEnumerator))
                    CameraManager.Instance.RemoveLocal(localCamera);
                XmlElement cameras = root["Cameras"];
                if (cameras != null)
                    CameraManager.Instance.Read(cameras);
            }
            catch (Exception ex)
            {
                log.Error("Ill-formed project settings: " + ex.Message);
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Writes the open project back to its file.
        /// </summary>
        public void SaveProject()
        {
            // Before the first open or save there is no file to write to, so nothing is written.
            if (string.IsNullOrEmpty(filename))
            {
                log.Error("No project open, nothing saved");
                return;
            }
            SaveProject(filename);
        }

        /// <summary>
        /// Writes the open project (robots, objects, settings as they are now) to file, which
        /// becomes the project's file.
        /// </summary>
        public void SaveProject(string file)
        {
            try
            {
                // A fresh document is built from the live state; the file read at open time is not
                // reused, so unknown elements in it are not kept.
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement root = doc.CreateElement("Project");
                doc.AppendChild(root);
                root.SetAttribute("Name", projectName ?? "");
                root.SetAttribute("Author", author ?? "");

                // Called first, so the settings elements come before the robots and objects in the
                // file.
                SaveSettings(doc, root);

                List<SceneElement> elements = SceneManager.Instance.sceneElements;
                // Loops over the robots recorded at open time; a robot missing its scene element
                // gets only Name and Type plus what SaveRobot can read from the kinematics.
                for (int robotNr = 0; robotNr < m_Robots.Count; robotNr++)
                {
                    SaveRobot(doc, root, robotNr, (2 * robotNr < elements.Count) ? elements[2 * robotNr] : null);
                }
                // Robots that failed to open are written after the working ones, so their position
                // among the Robot elements can change; ImportNode is needed because they belong to
                // the old document.
                foreach (XmlElement failed in m_FailedRobots)
                {
                    root.AppendChild(doc.ImportNode(failed, true));
                }
                for (int i = 0; i < elements.Count; i++)
                {
                    // Robot scene elements carry a robot number of 0 or more; the rest are the
                    // static objects.
                    if (elements[i].robotNr >= 0) continue;
                    XmlElement obj = doc.CreateElement("Object");
                    obj.SetAttribute("Name", elements[i].name);
                    obj.SetAttribute("File", elements[i].fileName);
                    WriteVector(obj, elements[i].initialPos, "X", "Y", "Z");
                    WriteVector(obj, elements[i].initialOri, "A", "B", "C");
                    WriteVector(obj, elements[i].color, "ColorR", "ColorG", "ColorB");
                    root.AppendChild(obj);
                }

                // The given path becomes absolute against the working directory, and its folder is
                // created if needed, before writing.
                string fullPath = Path.GetFullPath(file);
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                doc.Save(fullPath);
                // Updated only after Save succeeds, so a failed save leaves the previous file name
                // in place.
                filename = fullPath;
                log.InfoFormat("Project saved to {0}", fullPath);
                AddRecentProject(fullPath);
                ProjectSaved?.Invoke();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not save project to {0}: {1}", file, ex.Message);
            }
        }

        /// <summary>
        /// A robot the kinematics no longer knows keeps just Name, Type, placement and tool.
        /// </summary>
        private void SaveRobot(XmlDocument doc, XmlElement root, int robotNr, SceneElement element)
        {
            XmlElement r = doc.CreateElement("Robot");
            root.AppendChild(r);
            r.SetAttribute("Name", m_Robots[robotNr].name);
            r.SetAttribute("Type", m_Robots[robotNr].type);
            if (element != null)
            {
                WriteVector(r, element.initialPos, "X", "Y", "Z");
                WriteVector(r, element.initialOri, "A", "B", "C");
                r.SetAttribute("Tool", element.initialTool ?? "");
            }
            if (!KinematicsManager.Instance.IsValidRobotNr(robotNr)) return;
            RobotMaster robot = KinematicsManager.Instance.Robot(robotNr);

            try
            {
                // Only the first loaded program of each interpolator is saved; an empty
                // interpolator writes "".
                r.SetAttribute("Program", (robot.Ipo.CountPrograms > 0) ? ProjectProgramName(robot.Ipo.Program(0).fileName) : "");
                r.SetAttribute("LogicProgram", (robot.Ipo2.CountPrograms > 0) ? ProjectProgramName(robot.Ipo2.Program(0).fileName) : "");
                // Written in invariant culture so OpenRobot's double.Parse reads it back in any
                // locale.
                r.SetAttribute("Override", robot.GetOverride().ToString(CultureInfo.InvariantCulture));
                r.SetAttribute("ReplayMode", robot.Ipo.GetReplayMode().ToString());
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not save the programs of robot {0}: {1}", robotNr, ex.Message);
            }

            try
            {
                // Written even when inactive, so the box corners are kept for later use.
                XmlElement box = doc.CreateElement("VirtualBox");
                box.SetAttribute("Active", robot.kinematic.flagVirtualBoxActive ? "true" : "false");
                WriteVector(box, robot.kinematic.virtualBoxMin, "MinX", "MinY", "MinZ");
                WriteVector(box, robot.kinematic.virtualBoxMax, "MaxX", "MaxY", "MaxZ");
                r.AppendChild(box);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not save the virtual box of robot {0}: {1}", robotNr, ex.Message);
            }

            // Indices 0 to MaxPortNames - 1 are asked; unnamed ports are left out and an exception
            // for one index is ignored so the loop continues.
            for (int i = 0; i < MaxPortNames; i++)
            {
                try
                {
                    string outName = robot.GetOutputPortName(i);
                    if (!string.IsNullOrEmpty(outName)) AppendPort(doc, r, "Output", i, outName);
                }
                catch (Exception) { }
            }
            for (int i = 0; i < MaxPortNames; i++)
            {
                try
                {
                    string inName = robot.GetInputPortName(i);
                    if (!string.IsNullOrEmpty(inName)) AppendPort(doc, r, "Input", i, inName);
                }
                catch (Exception) { }
            }
        }

        private static void AppendPort(XmlDocument doc, XmlElement robot, string kind, int nr, string name)
        {
            XmlElement port = doc.CreateElement(kind);
            port.SetAttribute("Nr", nr.ToString(CultureInfo.InvariantCulture));
            port.SetAttribute("Name", name);
            robot.AppendChild(port);
        }

        /// <summary>
        /// Writes the counterpart of each element read by OpenSettings; one try covers all, so a
        /// failure drops the remaining settings but the robots and objects are still saved.
        /// </summary>
        private static void SaveSettings(XmlDocument doc, XmlElement root)
        {
            try
            {
                XmlElement camera = doc.CreateElement("Camera");
                WriteVector(camera, Blackboard.Instance.CameraPositionInitial, "X", "Y", "Z");
                camera.SetAttribute("RotX", Blackboard.Instance.CameraRotationInitial.x.ToString(CultureInfo.InvariantCulture));
                camera.SetAttribute("RotY", Blackboard.Instance.CameraRotationInitial.y.ToString(CultureInfo.InvariantCulture));
                root.AppendChild(camera);

                XmlElement io = doc.CreateElement("IO");
                io.SetAttribute("BaseDIO", Blackboard.Instance.InteractionElementBaseDIO ? "true" : "false");
                io.SetAttribute("DINRailModules", Blackboard.Instance.nrOfDINRailDigitalIOModules.ToString(CultureInfo.InvariantCulture));
                io.SetAttribute("ButtonGripper", Blackboard.Instance.InteractionElementButtonGripper ? "true" : "false");
                root.AppendChild(io);

                XmlElement plc = doc.CreateElement("PLC");
                // Read through reflection so each public field becomes an attribute named after
                // it, the same names OpenSettings looks for.
                object numbers = Blackboard.Instance.plcInterfaceNr;
                foreach (FieldInfo field in typeof(PLCInterfaceNumbers).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object value = field.GetValue(numbers);
                    if (value is bool)
                        plc.SetAttribute(field.Name, (bool)value ? "true" : "false");
                    else if (value is int)
                        plc.SetAttribute(field.Name, ((int)value).ToString(CultureInfo.InvariantCulture));
                    else if (value is int[])
                        plc.SetAttribute(field.Name, string.Join(" ", ((int[])value).Select(v => v.ToString(CultureInfo.InvariantCulture))));
                }
                root.AppendChild(plc);

                XmlElement signals = doc.CreateElement("GlobalSignals");
                for (int i = 0; i < GlobalSignalsSingleton.ChannelCount; i++)
                {
                    string name = GlobalSignalsSingleton.Instance.GetSignalName(i);
                    // Channels cleared to null on open are skipped, so only named signals are
                    // written.
                    if (name == null) continue;
                    XmlElement signal = doc.CreateElement("Signal");
                    signal.SetAttribute("Nr", i.ToString(CultureInfo.InvariantCulture));
                    signal.SetAttribute("Name", name);
                    signals.AppendChild(signal);
                }
                root.AppendChild(signals);

                // CameraManager writes to an XmlWriter, so its output is written to a string,
                // parsed into its own document and then imported into this one.
                StringWriter cameras = new StringWriter();
                using (XmlTextWriter writer = new XmlTextWriter(cameras))
                    CameraManager.Instance.Write(writer);
                XmlDocument camerasDoc = new XmlDocument();
                camerasDoc.LoadXml(cameras.ToString());
                root.AppendChild(doc.ImportNode(camerasDoc.DocumentElement, true));
            }
            catch (Exception ex)
            {
                log.Error("Could not save the project settings: " + ex.Message);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A relative project name is looked for in Data\Projects, then in Data, then in the
        /// working directory.
        /// </summary>
        private static string ResolvePath(string file)
        {
            // Rooted names, and null or empty ones, are returned unchanged.
            if (string.IsNullOrEmpty(file) || Path.IsPathRooted(file)) return file;
            string relative = file.Replace('\\', Path.DirectorySeparatorChar);
            string dataDir = Blackboard.Instance.DataDirectory ?? "";
            // For "demo.prj" it tries Data\Projects\demo.prj, then Data\demo.prj; the first that
            // exists wins.
            foreach (string candidate in new string[] { Path.Combine(dataDir, "Projects", relative), Path.Combine(dataDir, relative) })
            {
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            // If neither exists the name resolves against the working directory whether or not the
            // file is there; a missing file then fails in doc.Load.
            return Path.GetFullPath(relative);
        }

        /// <summary>
        /// The robot definition the drawing reads: Data\Robots\&lt;type&gt;\&lt;last part of type&gt;.xml,
        /// written with backslashes as the drawings split it.
        /// </summary>
        private static string RobotFile(string type)
        {
            // Type "Cartesian" gives Data\Robots\Cartesian\Cartesian.xml; a nested type
            // "Group\Arm" gives Data\Robots\Group\Arm\Arm.xml.
            string last = type.Split('\\').Last();
            return Blackboard.Instance.DataDirectory + "\\Robots\\" + type + "\\" + last + ".xml";
        }

        /// <summary>
        /// A loaded program as the project names it: relative to Data\Programs (the interpolator keeps
        /// the full path), "" for the empty program the interpolator names "n/a".
        /// </summary>
        private static string ProjectProgramName(string fileName)
        {
            // Saved as "" so OpenRobot loads no program for it.
            if (fileName == "n/a") return "";
            string dir = Path.Combine(Blackboard.Instance.DataDirectory, "Programs") + Path.DirectorySeparatorChar;
            string full = fileName.Replace('\\', Path.DirectorySeparatorChar);
            // With Data at C:\Data, "C:\Data\Programs\sub\demo.xml" becomes "sub\demo.xml"; a path
            // outside Data\Programs is returned as given, keeping its separators.
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? full.Substring(dir.Length) : fileName;
        }

        private static string ProgramPath(string program)
        {
            // Rooted names are used as stored; relative ones are joined to Data\Programs with
            // backslashes, as ProjectProgramName strips them.
            if (Path.IsPathRooted(program)) return program;
            return Blackboard.Instance.DataDirectory + "\\Programs\\" + program;
        }

        private void LoadRecentProjects()
        {
            // Runs once; a read error leaves an empty list that is never read again, and the next
            // AddRecentProject overwrites the file.
            if (m_RecentProjects != null) return;
            List<string> list = new List<string>();
            try
            {
                string file = RecentProjectsFile();
                if (File.Exists(file))
                    list.AddRange(File.ReadAllLines(file).Where(l => l.Trim().Length > 0));
            }
            catch (Exception ex)
            {
                log.Error("Could not read the recent projects: " + ex.Message);
            }
            m_RecentProjects = list;
        }

        private void AddRecentProject(string fullPath)
        {
            LoadRecentProjects();
            // The list is changed and written under the lock; the event is raised after the lock
            // is released.
            lock (m_RecentProjects)
            {
                // Case-insensitive match, so reopening a listed project moves it to the front
                // instead of adding a second entry.
                m_RecentProjects.RemoveAll(p => string.Equals(p, fullPath, StringComparison.OrdinalIgnoreCase));
                m_RecentProjects.Insert(0, fullPath);
                // With 8 entries already, a new path at the front pushes the oldest one out.
                if (m_RecentProjects.Count > MaxRecentProjects)
                    m_RecentProjects.RemoveRange(MaxRecentProjects, m_RecentProjects.Count - MaxRecentProjects);
                try
                {
                    File.WriteAllLines(RecentProjectsFile(), m_RecentProjects);
                }
                catch (Exception ex)
                {
                    log.Error("Could not write the recent projects: " + ex.Message);
                }
            }
            RecentProjectsChanged?.Invoke();
        }

        private static string RecentProjectsFile()
        {
            return Path.Combine(Blackboard.Instance.DataDirectory ?? "", "RecentProjects.txt");
        }

        private static Vector3 ReadVector(XmlElement e, string x, string y, string z)
        {
            return new Vector3(ReadFloat(e, x, 0), ReadFloat(e, y, 0), ReadFloat(e, z, 0));
        }

        private static float ReadFloat(XmlElement e, string attribute, float fallback)
        {
            // A missing attribute gives the fallback; a present but unparseable one throws
            // FormatException, which callers catch.
            return e.HasAttribute(attribute) ? float.Parse(e.GetAttribute(attribute), CultureInfo.InvariantCulture) : fallback;
        }

        private static bool ReadBool(XmlElement e, string attribute, bool fallback)
        {
            // Missing gives the fallback; anything but "true" or "false" in any case throws
            // FormatException.
            return e.HasAttribute(attribute) ? bool.Parse(e.GetAttribute(attribute)) : fallback;
        }

        private static void WriteVector(XmlElement e, Vector3 v, string x, string y, string z)
        {
            // A null vector is written as three zeros instead of failing.
            if (v == null) v = new Vector3();
            e.SetAttribute(x, v.x.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute(y, v.y.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute(z, v.z.ToString(CultureInfo.InvariantCulture));
        }

        #endregion
    }
}
