using DataTypes;
using Kinematic;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Xml;

namespace Navigation
{
    /// <summary>
    /// Sequencer for a mission Program
    /// </summary>
    public class Sequencer
    {
        /// <summary>
        /// Radient when multiply with this value
        /// </summary>
        private const double deg2rad = Math.PI / 180.0;
        /// <summary>
        /// degrees when multiply with this value
        /// </summary>
        private const double rad2deg = 180.0 / Math.PI;
        /// <summary>
        /// reference to the Master class for the robot arm
        /// </summary>
        public RobotMaster pRM;

        /// <summary>
        /// name of the robot program used for new robot arm commands
        /// </summary>
        public string robotProgName = "";

        /// <summary>
        /// flag: start sequence after state changed
        /// </summary>
        public bool flagRunning = false;

        /// <summary>
        /// da dieser Zeitpunkt erreicht wird ist der Wartevorgang beendet
        /// </summary>
        public long waitTimeMilliSec = 1000;

        /// <summary>
        /// counter in the manual mode to wait in the sequencer before starting the next program
        /// </summary>
        private int waitCnt;

        /// <summary>
        /// Liste der Knoten
        /// </summary>
        private readonly List<SeqNode> nodes = new List<SeqNode>();
        /// <summary>
        /// getter for the members of the sequencer
        /// </summary>
        public List<SeqNode> Nodes
        {
            // The live list is returned, not a copy. Outside changes skip the CommandListChanged
            // event and the pause done by AddWaypoint.
            get
            {
                return nodes;
            }
        }

        /// <summary>
        /// zuletzt ausgeführter Knoten
        /// </summary>
        public int PreviousState { get; private set; } = -1;

        /// <summary>
        /// -1 means no command is selected. RunState reads -1 while not running as NotRunning, and
        /// any other value as Paused.
        /// </summary>
        private int currentState = -1;

        /// <summary>
        /// Anzahl der Knoten
        /// </summary>
        public int CntStates { get => Nodes.Count; }

        /// <summary>
        /// Gibt es ein Mission?
        /// </summary>
        public bool IsMissionLoaded { get => Nodes.Count > 0; }

        /// <summary>
        /// current state getter sets the current state if a new state arrives
        /// </summary>
        public int CurrentState
        {
            get { return currentState; }
            set
            {
                // The event fires only on a real change, so setting the same index again does not
                // notify listeners.
                if (currentState != value)
                {
                    currentState = value;
                    CurrentCommandChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// name of the mission
        /// </summary>
        public string MissionName { get; private set; }

        /// <summary>
        /// name of the file from the loaded mission
        /// </summary>
        public string FileName { get; private set; }
        /// <summary>
        /// Short Version of file name without leading mission path
        /// </summary>
        public string FileNameShort
        {
            get
            {
                string fn = FileName;
                // A null FileName would throw here. The constructor and DeleteSequence set it to
                // an empty string.
                if (fn.Length > 0)
                {
                    var prfx = Blackboard.Instance.DataDirectory + @"\Missions\";
                    if (fn.StartsWith(prfx))
                    {
                        fn = fn.Substring(prfx.Length);
                    }
                }
                return fn;
            }
        }

        /// <summary>
        /// the state or run of the mission
        /// </summary>
        public RunState RunState
        {
            // flagRunning takes priority. A stopped sequencer that still holds an index counts as
            // Paused, not NotRunning.
            get
            {
                if (flagRunning)
                {
                    return RunState.Running;
                }
                else
                {
                    if (CurrentState == -1)
                    {
                        return RunState.NotRunning;
                    }
                    else
                    {
                        return RunState.Paused;
                    }
                }
            }
        }

        /// <summary>
        /// 
		/// shows if the mission is running
        /// </summary>
        /// <returns> true when the mission is running, otherwise false </returns>
        public bool IsRunning()
        {
            return flagRunning;
        }

        /// <summary>
        /// delegate for the event MissionChanged
        /// </summary>
        public delegate void MissionChangedHandler();

        /// <summary>
        /// event if the mission has changed
        /// </summary>
        public event MissionChangedHandler MissionChanged;
        /// <summary>
        /// Event: CommandListChanged
        /// </summary>
        public event MissionChangedHandler CommandListChanged;
        /// <summary>
        /// Event: CurrentCommandChanged
        /// </summary>
        public event MissionChangedHandler CurrentCommandChanged;

        /// <summary>
        /// event when the runstate is changed
        /// </summary>
        public event MissionChangedHandler RunstateChanged;



        /// <summary>
        /// some debug output
        /// </summary>
        public bool flagDebugOutput = true;

        /// <summary>
        /// private member the replay mode
        /// </summary>
        private ReplayMode replayState;
		/// <summary>
		/// getter and setter from the replay mode
		/// set a log output if the replay mode is changed and debug output is on
		/// </summary>
        public ReplayMode Replay
        {
            get
            {
                return replayState;
            }
            set
            {
                replayState = value;
                if (flagDebugOutput)
                {
                    log.InfoFormat($"Sequencer: Replay set to {replayState}");
                }
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// constructor of the sequencer needs an object from the RobotMaster for an resend the robot arm program
        /// </summary>
        /// <param name="rm"> reference to pointer for the robot arm program </param>
        public Sequencer(RobotMaster rm)
        {
            FileName = "";
            pRM = rm;
        }

        /// <summary>
        /// init the mission with a path and a mission name
        /// </summary>
        /// <param name="path">the path</param>
        /// <param name="mission">missing name as string</param>
        public void Init(string path, string mission)
        {
            // An empty mission name skips loading and leaves the current nodes in place. The path
            // parameter is not used, and the file is always looked up under the data directory's
            // Missions folder.
            if (mission != "")
            {
                mission = Blackboard.Instance.DataDirectory + @"\Missions\" + mission;
                LoadSequence(mission);
            }
            log.InfoFormat("Sequencer initialized with {0} states...", CntStates);
        }

        /// <summary>
        /// add a waypoint to the end or to the index position + position when afterindex is given and handover to
        /// the function AddWaypoint with the waypoint
        /// </summary>
        /// <param name="type"> a command as SeqType </param>
        /// <param name="pose"> the pose </param>
        /// <param name="afterIndex"> the index where the waypoint is inserted </param>
        /// <returns></returns>
        public SeqNode AddWaypoint(SeqType type, Pose pose, int afterIndex = Int32.MaxValue)
        {
            SeqNode node = null;
            switch (type)
            {
                case SeqType.MovePos:
                    // Every command type gets fixed defaults. Speeds are in m/s and turns are plus
                    // or minus 90 degrees stored in radians. The pose is used only for MovePos and
                    // MovePosOri.
                    node = new SeqNode(type, (float)pose.x, (float)pose.y, (float)pose.HeadingRad, 0.5f, 0.0f);
                    break;
                case SeqType.MovePosOri:
                    node = new SeqNode(type, (float)pose.x, (float)pose.y, (float)pose.HeadingRad, 0.5f, 0.0f);
                    break;
                case SeqType.Approach:
                    node = new SeqNode(type, 0.1f, 0.0f, 0.0f, 0.2f, 0.0f);
                    break;
                case SeqType.BackOut:
                    node = new SeqNode(type, -0.5f, 0.0f, 0.0f, 0.5f, 0.0f);
                    break;
                case SeqType.TurnLeft:
                    node = new SeqNode(type, 0.0f, 0.0f, (float)(90 * deg2rad), 0.5f, 0.0f);
                    break;
                case SeqType.TurnRight:
                    node = new SeqNode(type, 0.0f, 0.0f, (float)(-90 * deg2rad), 0.5f, 0.0f);
                    break;
                case SeqType.Precision:
                    node = new SeqNode(type, 0.58f, 0f, 0.0f, 0.2f, 0.0f);
                    break;
                case SeqType.RobotArmCommand:
                    // A RobotArmCommand takes the program name from robotProgName at the moment it
                    // is added.
                    node = new SeqNode(type, 0f, 0f, 0f, 0f, 0f);
                    node.name =robotProgName;
                    break;
                case SeqType.Wait:
                    node = new SeqNode(type, 0f, 0f, 0f, 0f, 2f);
                    break;
            }

            // A type not covered by the switch returns null, and nothing is added.
            if (node != null)
            {
                AddWaypoint(node, afterIndex);
            }

            return node;
        }

        /// <summary>
        /// called from a chain object to trigger a finished task (state) from 
        /// a state from the chain and starts/pause/stop the next state when configured 
        /// see: TaskPlatformBase.Update -==OnTaskFinished==-
        /// </summary>
        /// <param name="res"> result status ok or cancelled</param>
        /// <param name="msg">possible error message</param>
        public void Trigger_TaskFinished(int res, string msg)
        {
            // Completions reported while paused or stopped are ignored, so the index does not
            // move.
            if (flagRunning)
            {
                if (CurrentState < CntStates - 1)
                {
                    CurrentState = CurrentState + 1;
                    if (flagDebugOutput)
                    {
                        log.InfoFormat("seq: changing current state to {0}", CurrentState);
                    }

                    // In Step mode the index moves forward first and then pauses. Start later runs
                    // the next command, because Pause clears PreviousState.
                    if (replayState == ReplayMode.Step)
                    {
                        Pause();
                    }
                }
                else
                {
                    if (replayState == ReplayMode.Repeat)
                    {
                        log.Info("Sequencer: mission finished, restarting...");
                        waitCnt = 0;
                        // In Repeat mode the index goes back to 0 while flagRunning stays true.
                        // With a one-command mission CurrentState is already 0, so no change event
                        // fires. PreviousState is cleared so that Update sends the first command
                        // again.
                        CurrentState = 0;
                        PreviousState = -1;
                    }
                    else
                    {
                        log.Info("Sequencer: mission finished.");
                        flagRunning = false;
                        CurrentState = -1;
                        PreviousState = -1;
                        RunstateChanged?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// start the mission
        /// </summary>
        public void Start()
        {
            // Resetting waitCnt restarts any arm-program countdown that was in progress when the
            // mission was paused.
            waitCnt = 0;
            if (CntStates < 1)
            {
                log.Info("Sequencer: cannot start mission, no waypoints to replay!");
                return;
            }

            log.Info("Sequencer: starting mission.");
            // Resuming after a pause keeps the current index, so the paused command runs again
            // once PreviousState has been cleared.
            if (CurrentState == -1)
            {
                CurrentState = 0;
                PreviousState = -1;
            }

            flagRunning = true;
            RunstateChanged?.Invoke();
        }

        /// <summary>
        /// pause the mission
        /// </summary>
        public void Pause()
        {
            log.Info("Sequencer: pausing mission.");
            flagRunning = false;
            // Clearing PreviousState makes Update send the current command again after Start.
            PreviousState = -1;
            RunstateChanged?.Invoke();
        }

        /// <summary>
        /// stop the mission
        /// </summary>
        public void Stop()
        {
            log.Info("Sequencer: stopping mission.");
            flagRunning = false;
            CurrentState = -1;
            PreviousState = -1;
            RunstateChanged?.Invoke();
        }

        /// <summary>
        /// add a waypoint to the end of the sequencers list or insert it to the position after the index
        /// stop the sequencer before and trigger the event CommandListChanged
        /// </summary>
        /// <param name="node">the command as SeqNode to insert to the list</param>
        /// <param name="afterIndex">the index after where the command should be</param>
        public void AddWaypoint(SeqNode node, int afterIndex = Int32.MaxValue)
        {
            // Every insert pauses a running mission, so the current index cannot point to a
            // shifted command while it executes.
            Pause();
            // afterIndex -1 inserts at the front. Any value outside -1 to Count-1, including the
            // default, appends. For example, afterIndex 2 in a list of 5 inserts at position 3.
            if (afterIndex >= -1 && afterIndex < nodes.Count)
            {
                nodes.Insert(afterIndex + 1, node);
            }
            else
            {
                nodes.Add(node);
            }

            log.Info("Added Waypoint " + node.ToString());
            CommandListChanged?.Invoke();
        }

        /// <summary>
        /// remove one waypoint from the list
        /// limit the nodeIdx
        /// </summary>
        /// <param name="nodeIdx"> the index to the waypoint which should be removed </param>
        public void RemoveWaypoint(int nodeIdx)
        {
            // An index equal to Count removes nothing. Only an index above Count removes the last
            // node. Removing does not pause the mission or adjust CurrentState.
            lock (Nodes)
            {
                if (nodeIdx >= 0 && nodeIdx < Nodes.Count)
                {
                    Nodes.RemoveAt(nodeIdx);
                }
                else if (nodeIdx > Nodes.Count && Nodes.Count > 0)
                {
                    Nodes.RemoveAt(Nodes.Count - 1);
                }
            }
            CommandListChanged?.Invoke();
        }

        /// <summary>
        /// update the mission after changed state
        /// read the command from the list and executes it
        /// </summary>
        /// <param name="pltf">reference to the platform</param>
        /// <returns> the index of the current node (at the moment not used further up)
        /// or -1 if not running</returns>
        public int Update(PlatformKinematic pltf)
        {
            // Update is polled. It returns -1 while paused or stopped, and also on every call that
            // issues no new command.
            if (!flagRunning)
            {
                return -1;
            }

            if ((CurrentState > -1) && (nodes.Count == 0))
            {
                Stop();
                throw new ArgumentException("Sequencer: No sequence loaded");
            }

            // An index equal to or above Count fails this check.
            if (CurrentState >= nodes.Count)
            {
                Stop();
                throw new ArgumentOutOfRangeException("Sequencer: Requested argument out of range");
            }

            // A command is issued only once per index change. PreviousState is set to the current
            // index after dispatch, so later polls do nothing until Trigger_TaskFinished moves the
            // index forward.
            if (PreviousState != CurrentState)
            {
                SeqType type = nodes[CurrentState].type;
                switch (type)
                {
                    case SeqType.MovePos:
                        var target = new Vector3(nodes[CurrentState].trans);
                        float tvelocity = nodes[CurrentState].speed;
                        pltf.AddMovePos(target, tvelocity);
                        break;

                    case SeqType.MovePosOri:
                        var targetpos = new Vector3(nodes[CurrentState].trans);
                        // The orientation target is passed in the x component of a vector, in
                        // radians.
                        var velores = new Vector3(nodes[CurrentState].rot, 0, 0);
                        float velocity = nodes[CurrentState].speed;
                        pltf.AddMovePosOri(targetpos, velores, velocity);
                        break;

                    case SeqType.Approach:
                    case SeqType.BackOut:
                        // The signed distance is passed through, so BackOut moves backwards with
                        // its negative trans.x.
                        float dist = nodes[CurrentState].trans.x;
                        float speed = nodes[CurrentState].speed;
                        pltf.AddApproach(dist, speed);
                        break;

                    case SeqType.TurnLeft:
                    case SeqType.TurnRight:
                        float angle = nodes[CurrentState].rot;
                        float rotSpeed = nodes[CurrentState].speed;
                        pltf.AddRotate(angle, rotSpeed);
                        break;

                    case SeqType.Precision:
                        var precisionTarget = new Vector3(nodes[CurrentState].trans);
                        var precisionOri = new Vector3(nodes[CurrentState].rot, 0, 0);
                        float precisionRotSpeed = nodes[CurrentState].speed;
                        pltf.AddPrecisionTarget(precisionTarget, precisionOri, precisionRotSpeed);
                        break;

                    case SeqType.Wait:
                        pltf.AddWait(nodes[CurrentState].waitTime);
                        break;
                    case SeqType.RobotArmCommand:
                        // The arm program is loaded first. PreviousState is not updated, so the
                        // following polls count waitCnt down from 5. StartProgram runs on the
                        // fifth poll after the load.
                        if (waitCnt == 0)
                        {
                            pRM.LoadProgram(nodes[CurrentState].name);
                            waitCnt = 5;
                            return -1;
                        }
                        else if (waitCnt == 1)
                        {
                            waitCnt = 0;
                            pRM.StartProgram();
                        }
                        else
                        {
                            waitCnt--;
                            return -1;
                        }

                        break;
                    default:
                        throw new NotImplementedException("Command type '" + nodes[CurrentState].type.ToString() + "' not implemented in Sequencer.Update!");
                }

                // Returns the index only on the call that issued the command.
                PreviousState = CurrentState;
                return CurrentState;
            }

            return -1;
        }

        /// <summary>
        /// delete all waypoints of the mission
        /// </summary>
        public void DeleteSequence()
        {
            // Stop runs before Clear, so the run state no longer refers to removed nodes when the
            // events fire.
            Stop();
            nodes.Clear();
            FileName = "";
            MissionName = "";
            MissionChanged?.Invoke();
            CommandListChanged?.Invoke();
        }

        /// <summary>
        /// read a sequence which is stored at /Missions as xml file
        /// </summary>
        /// <param name="fn">name of the xml file which contains the commands used for the mission</param>
        /// <returns>number of waypoints or commands in the mission</returns>
        public int LoadSequence(string fn)
        {
            {
                var start = DateTime.Now;
                // Any earlier mission is discarded before reading. If the file fails to load, the
                // nodes parsed before the error stay in place and FileName stays empty.
                DeleteSequence();


                var loc = CultureInfo.InvariantCulture;

                log.InfoFormat("");
                log.InfoFormat("Sequencer: loading mission from {0} ms", fn);
                try
                {
                    int datacnt = 0;

                    using (var reader = new XmlTextReader(fn))
                    {
                        // DTDs are ignored and no resolver is set, so external entities in the
                        // mission file are not fetched.
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        reader.XmlResolver = null;
                        reader.MoveToContent();

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Element names are matched exactly. Unknown elements, including
                                // Mission, are skipped. A missing attribute makes float.Parse
                                // throw, and the catch stops the load.
                                switch (reader.Name)
                                {
                                    case "Info":
                                        var name = reader.GetAttribute("Name");
                                        if (name != null)
                                        {
                                            MissionName = name;
                                        }
                                        else
                                        {
                                            MissionName = "unnamed";
                                        }

                                        break;
                                    case "MovePos":
                                        float x = float.Parse(reader.GetAttribute("x"), loc);
                                        float y = float.Parse(reader.GetAttribute("y"), loc);
                                        float vel = float.Parse(reader.GetAttribute("vel"), loc);

                                        var navNode = new SeqNode(SeqType.MovePos, x, y, 0.0f, vel, 0.0f);
                                        nodes.Add(navNode);

                                        log.InfoFormat("   {0}: MovePos x={1} y={2}  -  vel={3}", nodes.Count, x.ToString("0.00"), y.ToString("0.00"), vel.ToString("0.00"));
                                        break;

                                    case "MovePosOri":
                                        float xo = float.Parse(reader.GetAttribute("x"), loc);
                                        float yo = float.Parse(reader.GetAttribute("y"), loc);
                                        // Headings are stored in degrees in the file and converted
                                        // to radians in memory. For example, r="90" becomes about
                                        // 1.5708.
                                        float rro = (float)(deg2rad * float.Parse(reader.GetAttribute("r"), loc));
                                        float velo = float.Parse(reader.GetAttribute("vel"), loc);

                                        var navNodeo = new SeqNode(SeqType.MovePosOri, xo, yo, rro, velo, 0.0f);
                                        nodes.Add(navNodeo);

                                        log.InfoFormat("   {0}: MovePosOri x={1} y={2} a={3}  -  vel={4}", nodes.Count, xo.ToString("0.00"), yo.ToString("0.00"), rro.ToString("0.00"), velo.ToString("0.00"));
                                        break;

                                    case "Approach":
                                        float dist = float.Parse(reader.GetAttribute("dx"), loc);
                                        float vela = float.Parse(reader.GetAttribute("vel"), loc);

                                        SeqNode nav;
                                        // The sign of dx picks the type, matching FromCRIString.
                                        if (dist >= 0)
                                        {
                                            nav = new SeqNode(SeqType.Approach, dist, 0.0f, 0.0f, vela, 0.0f);
                                        }
                                        else
                                        {
                                            nav = new SeqNode(SeqType.BackOut, dist, 0.0f, 0.0f, vela, 0.0f);
                                        }

                                        nodes.Add(nav);

                                        log.InfoFormat("   {0}: Approach/Backup d={1}  -  vel={2}", nodes.Count, dist.ToString("0.00"), vela.ToString("0.00"));
                                        break;

                                    case "Rotate":
                                        float dr = float.Parse(reader.GetAttribute("dr"), loc);
                                        float velr = float.Parse(reader.GetAttribute("vel"), loc);

                                        SeqNode navr;
                                        if (dr >= 0)
                                        {
                                            // Rotate dr is in degrees, and its sign picks TurnLeft
                                            // or TurnRight. For example, dr="-45" becomes
                                            // TurnRight with rot about -0.785.
                                            navr = new SeqNode(SeqType.TurnLeft, 0.0f, 0.0f, (float)(dr * deg2rad), velr, 0.0f);
                                        }
                                        else
                                        {
                                            navr = new SeqNode(SeqType.TurnRight, 0.0f, 0.0f, (float)(dr * deg2rad), velr, 0.0f);
                                        }

                                        nodes.Add(navr);

                                        log.InfoFormat("   {0}: Rotate a={1}  -  vel={2}", nodes.Count, dr.ToString("0.00"), velr.ToString("0.00"));
                                        break;

                                    case "Target":
                                        float xt = float.Parse(reader.GetAttribute("dx"), loc);
                                        float yt = float.Parse(reader.GetAttribute("dy"), loc);
                                        float dro = (float)(deg2rad * float.Parse(reader.GetAttribute("dr"), loc));
                                        float velt = float.Parse(reader.GetAttribute("vel"), loc);

                                        var navt = new SeqNode(SeqType.Precision, xt, yt, dro, velt, 0.0f);
                                        nodes.Add(navt);

                                        log.InfoFormat("   {0}: Precision x={1} y={2} a={3}  -  vel={4}", nodes.Count, xt.ToString("0.00"), yt.ToString("0.00"), dro.ToString("0.00"), velt.ToString("0.00"));
                                        break;

                                    case "Wait":
                                        float time = float.Parse(reader.GetAttribute("time"), loc);

                                        var navw = new SeqNode(SeqType.Wait, 0.0f, 0.0f, 0.0f, 0.0f, time);
                                        nodes.Add(navw);

                                        log.InfoFormat("   {0}: Wait t={1}", nodes.Count, time.ToString("0.00"));
                                        break;

                                    case "ArmMotion":
                                        string rprog = reader.GetAttribute("Program");
                                        string file = rprog;
                                        // The program name is stored with the full Programs path.
                                        // WriteSequence removes that prefix again when saving.
                                        rprog = Blackboard.Instance.DataDirectory + @"\Programs\" + rprog;
                                        // Override is stored in the speed field of an arm command.
                                        float speed = float.Parse(reader.GetAttribute("Override"), loc);
                                        var navap = new SeqNode(SeqType.RobotArmCommand, 0.0f, 0.0f, 0.0f, speed, 0f);
                                        navap.name= rprog;
                                        nodes.Add(navap);

                                        log.InfoFormat("   {0}: RobotProgram file={1}", nodes.Count, file, speed.ToString("0.00"));
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        reader.Close();
                    }
                    // FileName is set only after a successful read.
                    FileName = fn;
                    var span = DateTime.Now - start;
                    log.InfoFormat("Sequencer: Mission with {0} commands read in {1} ms", CntStates, span.TotalMilliseconds);
                    log.InfoFormat("");
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Sequencer: Error in reading Mission data: {0}", ex.Message);
                    // Errors are reported to the user and not thrown. The caller sees only the
                    // number of nodes loaded before the error.
                    DataTypes.ComCentral.ShowErrorMessage(string.Format("Sequencer: Error in reading Mission data: {0}", ex.Message), "Error");
                }
                // MissionChanged fires even after a failed load.
                MissionChanged?.Invoke();
                return nodes.Count;
            }
        }

        /// <summary>
        /// write the sequence to a XML file
        /// </summary>
        /// <param name="fn"> the full path name as string where the mission will be stored</param>
        public void WriteSequence(string fn)
        {
            // FileName is set before the file is opened, so it changes even if opening the file
            // throws.
            FileName = fn;
            using (StreamWriter seqw = new StreamWriter(fn))
            {
                var loc = CultureInfo.InvariantCulture;

                seqw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                seqw.WriteLine("<!-- Mission Data for Contoso Navigation -->");
                seqw.WriteLine("<!-- Position Data in Meter, Heading in Degree -->");
                seqw.WriteLine("<Mission>");
                // Info is always written with the name "na". When read back, MissionName becomes
                // "na", not the name the mission was loaded with.
                seqw.WriteLine("   <Info Name = \"na\" Author = \"na\" />");
                for (int a = 0; a < nodes.Count; a++)
                {
                    var xmlstr = "";
                    switch (nodes[a].type)
                    {
                        case SeqType.MovePos:
                            xmlstr = "   <MovePos x=\"" + nodes[a].trans.x.ToString("0.000", loc) + "\" y=\"" + nodes[a].trans.y.ToString("0.000", loc) + "\" vel=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                            break;
                        case SeqType.MovePosOri:
                            // Radians are converted back to degrees, matching the conversion in
                            // LoadSequence. The XML is built by concatenation and values are not
                            // escaped.
                            xmlstr = "   <MovePosOri x=\"" + nodes[a].trans.x.ToString("0.000", loc) + "\" y=\"" + nodes[a].trans.y.ToString("0.000", loc) + "\" r=\"" + (rad2deg * nodes[a].rot).ToString("0.00", loc) + "\" vel=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                            break;
                        case SeqType.BackOut:
                        case SeqType.Approach:
                            xmlstr = "   <Approach dx=\"" + nodes[a].trans.x.ToString("0.000", loc) + "\" vel=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                            break;
                        case SeqType.TurnLeft:
                        case SeqType.TurnRight:
                            xmlstr = "   <Rotate dr=\"" + (rad2deg * nodes[a].rot).ToString("0.00", loc) + "\" vel=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                            break;
                        case SeqType.Precision:
                            xmlstr = "   <Target dx=\"" + nodes[a].trans.x.ToString("0.000", loc) + "\" dy=\"" + nodes[a].trans.y.ToString("0.000", loc) + "\" dr=\"" + (rad2deg * nodes[a].rot).ToString("0.00", loc) + "\" vel=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                            break;
                        case SeqType.Wait:
                            // Wait is written with one decimal, so sub-tenth precision is lost.
                            // For example, 2.25 is rounded to one decimal.
                            xmlstr = "   <Wait time=\"" + nodes[a].waitTime.ToString("0.0", loc) + "\"/>";
                            break;
                        case SeqType.RobotArmCommand:
                            {
                                var prfx = Blackboard.Instance.DataDirectory + @"\Programs\";
                                string fname = nodes[a].name;
                                // Removing the prefix keeps the saved mission independent of the
                                // data directory. LoadSequence adds the prefix back.
                                if (fname.StartsWith(prfx))
                                {
                                    fname = fname.Substring(prfx.Length);
                                }
                                xmlstr = "   <ArmMotion Program=\"" + fname + "\" Override=\"" + nodes[a].speed.ToString("0.00", loc) + "\"/>";
                                break;
                            }
                        default:
                            // A throw here leaves the file partly written.
                            throw new System.NotImplementedException("SeqType '" + nodes[a].type.ToString() + "' not implemented in Sequencer.WriteSequence!");
                    }
                    seqw.WriteLine(xmlstr);
                }
                seqw.WriteLine("</Mission>");
                seqw.Flush();
            }
            MissionChanged?.Invoke();
        }
    }
}
