using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Threading;
using DataTypes;
using DravaLix;
using DravaLix.PkgCloud;
using DravaLix.PkgHardware.Camera;
using log4net;

namespace BELBEFEN
{
    /// <summary>
    /// One remote-control (CRI) session: serves the text commands of one TCP client (created by
    /// CRIServerManager for each accepted connection). The framing is shared with the client
    /// (Hardware.HardwareProtocolCRIClient): one command per line ('\n'-terminated, UTF-8), tokens
    /// separated by spaces, a token with spaces or quotes written in double quotes with \" and \\
    /// escapes. Every command gets exactly one answer line: "OK" or "OK data...", or
    /// "ERROR reason...". Lines the server sends on its own start with "INFO" (the cloud state, see
    /// PublishCloudInfo). Commands that act on the robot are carried out only while this session is
    /// the active one; queries are answered always. The commands are listed in the header of
    /// Hardware.HardwareProtocolCRIClient, which sends them; file and program names are relative
    /// (with "/") and must stay inside the Programs folder of the data directory.
    /// </summary>
    public class InterfaceCRIServer
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void CRIServerChangedHandler(InterfaceCRIServer server);

        /// <summary> Raised once when the connection has ended (closed by the client, by an error or by Disconnect). </summary>
        public event CRIServerChangedHandler Disconnected;

        /// <summary> Version of this protocol, answered to "VERSION". </summary>
        public const int ProtocolVersion = 16;

        /// <summary> Only the active session may control the robot. </summary>
        public bool IsActive { get; set; }

        private readonly TcpClient client;
        private readonly object sendLock = new object();
        private Stream stream;
        private Kinematic.RobotMaster robot;
        private Thread readerThread;
        private int disconnectedRaised;

        // Camera names the client gave with CLOUD SetInfo; sent back with the cloud state.
        private string cloudCameraEnvironmentName = "";
        private string cloudCameraWorkareaName = "";

        // Folder of the program list (PROG List), relative to the Programs folder: "" or ending with "/".
        private string programBrowseDir = "";

        public InterfaceCRIServer(TcpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Starts serving the client's commands for the given robot on a background thread.
        /// </summary>
        public void Connect(Kinematic.RobotMaster robot)
        {
            this.robot = robot;
            stream = client.GetStream();
            readerThread = new Thread(ReadLoop) { Name = "InterfaceCRIServer", IsBackground = true };
            readerThread.Start();
        }

        /// <summary> Closes the connection; Disconnected is raised by the ending reader. </summary>
        public void Disconnect()
        {
            try
            {
                client.Close();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CRI server: error while closing the connection: {0}", ex.Message);
            }
            // Without a reader (never connected) nobody else reports the end.
            if (readerThread == null)
                RaiseDisconnected();
        }

        /// <summary>
        /// Sends the state of this program's cloud link to the client:
        /// "INFO CLOUD enabled connected credentialsSet clientId robotName robotOwner
        /// cameraEnvironmentName cameraWorkareaName" (flags as 0/1).
        /// </summary>
        public void PublishCloudInfo()
        {
            MqttClient cloud = CloudSingleton.Instance.Client;
            SendLine("INFO CLOUD " + Join(Flag(CloudSingleton.Instance.MqttEnabled), Flag(cloud.IsConnected), Flag(cloud.AreCredentialsSet),
                                           cloud.ClientId, cloud.RobotName, cloud.RobotOwner,
                                           cloudCameraEnvironmentName, cloudCameraWorkareaName));
        }

        private void ReadLoop()
        {
            try
            {
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        string answer;
                        try
                        {
                            answer = Execute(Tokenize(line));
                        }
                        catch (Exception ex)
                        {
                            log.ErrorFormat("CRI server: command '{0}' failed: {1}", line, ex.Message);
                            answer = "ERROR " + Quote(ex.Message);
                        }
                        SendLine(answer);
                    }
                }
            }
            catch (Exception ex)
            {
                // connection closed or broken
                log.DebugFormat("CRI server: connection ended: {0}", ex.Message);
            }
            try { client.Close(); } catch (Exception) { }
            RaiseDisconnected();
        }

        private void RaiseDisconnected()
        {
            if (Interlocked.Exchange(ref disconnectedRaised, 1) == 0)
            {
                log.Info("CRI server: client disconnected");
                Disconnected?.Invoke(this);
            }
        }

        private void SendLine(string line)
        {
            Stream s = stream;
            if (s == null) return;
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (sendLock)
            {
                try
                {
                    s.Write(bytes, 0, bytes.Length);
                    s.Flush();
                }
                catch (Exception ex)
                {
                    log.DebugFormat("CRI server: could not send: {0}", ex.Message);
                }
            }
        }

        #region commands

        /// <summary> Carries out one command and returns its answer line. </summary>
        private string Execute(List<string> t)
        {
            string group = t[0].ToUpperInvariant();
            string cmd = t.Count > 1 ? t[1] : "";
            switch (group)
            {
                case "VERSION":
                    return "OK " + ProtocolVersion;

                case "LICENSE":
                    // Features as the licence holds them, e.g. "CANopen;Modbus".
                    return "OK " + Quote(LicenseManager.Instance.License.GetFeaturesCRI());

                case "CONTROL":
                    // CONTROL Get | CONTROL Request | CONTROL Release
                    if (cmd == "Get") return "OK " + Flag(IsActive);
                    if (cmd == "Request" || cmd == "Release")
                    {
                        CRIServerManager.Instance.RequestActivate(this, cmd == "Request");
                        return "OK " + Flag(IsActive);
                    }
                    break;

                case "CMD":
                    {
                        string name = string.Join(" ", t.GetRange(1, t.Count - 1));
                        switch (name)
                        {
                            case "Start": return Act(() => robot.StartProgram());
                            case "Stop": return Act(() => robot.StopSimulation(0));
                            case "Pause": return Act(() => robot.Ipo.PauseInterpolation());
                            case "Zero Joints":
                                return Act(() =>
                                {
                                    robot.SetToZero();
                                    robot.ResetError();
                                    robot.ReadHWPosition();
                                });
                            case "Reset Error": return Act(() => robot.ResetError());
                            case "Enable": return Act(() => robot.EnableMotor());
                            case "Disable": return Act(() => robot.DisableMotor());
                        }
                        if (cmd == "Override" && t.Count == 3)
                        {
                            // The same value the client's program sets on its own robot.
                            double ov = ParseDouble(t[2]);
                            return Act(() => robot.SetOverride(ov));
                        }
                        if (cmd == "GetOverride")
                            return "OK " + robot.GetOverride().ToString(CultureInfo.InvariantCulture);
                        break;
                    }

                case "PROG":
                    if (cmd == "GetName")
                        return "OK " + Quote(robot.Ipo.IsProgramLoaded ? robot.Ipo.MainProgramName : "");
                    if (cmd == "Load" && t.Count == 3)
                    {
                        string fileName = t[2];
                        // A name ending with "/" is a folder of the list: it is entered, not loaded.
                        if (fileName.EndsWith("/"))
                        {
                            EnterProgramDirectory(fileName);
                            return "OK";
                        }
                        return Act(() => LoadProgram(fileName));
                    }
                    if (cmd == "List" && t.Count == 3)
                    {
                        // PROG List index -> OK index listLength name
                        int index = int.Parse(t[2], CultureInfo.InvariantCulture);
                        List<string> entries = ListPrograms();
                        if (index < 0 || index >= entries.Count)
                            return "ERROR NoSuchEntry " + Int(index);
                        return "OK " + Join(Int(index), Int(entries.Count), entries[index]);
                    }
                    break;

                case "STATUS":
                    if (cmd == "Get")
                        return "OK " + Status();
                    break;

                case "REF":
                    if (cmd == "Get")
                    {
                        bool[] referenced = robot.HardwareInterface.flagJointReferenced;
                        string[] flags = new string[referenced.Length];
                        for (int i = 0; i < referenced.Length; i++) flags[i] = Flag(referenced[i]);
                        return "OK " + string.Join(" ", flags);
                    }
                    break;

                case "FILE":
                    // Paths relative to the data directory, inside its Programs folder.
                    if (cmd == "Get" && t.Count == 3)
                        return "OK " + Convert.ToBase64String(File.ReadAllBytes(ProgramsPath(Blackboard.Instance.DataDirectory, t[2])));
                    if (cmd == "Put" && (t.Count == 3 || t.Count == 4))
                    {
                        // An empty file comes without a content token.
                        string path = ProgramsPath(Blackboard.Instance.DataDirectory, t[2]);
                        byte[] content = t.Count == 4 ? Convert.FromBase64String(t[3]) : new byte[0];
                        return Act(() =>
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            File.WriteAllBytes(path, content);
                        });
                    }
                    if (cmd == "Delete" && t.Count == 3)
                    {
                        string path = ProgramsPath(Blackboard.Instance.DataDirectory, t[2]);
                        return Act(() => DeleteProgramFile(path));
                    }
                    break;

                case "CAMERA":
                    // The cameras of this program (the local ones of the CameraManager), as the
                    // camera configuration page sets them.
                    if (cmd == "Clear")
                    {
                        return Act(() =>
                        {
                            foreach (CameraInterface camera in CameraManager.Instance.LocalEnumerator)
                                CameraManager.Instance.RemoveLocal(camera);
                        });
                    }
                    if (cmd == "Add" && t.Count == 3)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(t[2]);
                        CameraInterface camera = CameraManager.Create(doc.DocumentElement);
                        if (camera == null)
                            return "ERROR UnknownCameraType " + Quote(doc.DocumentElement.GetAttribute("Type"));
                        return Act(() => CameraManager.Instance.AddLocal(camera));
                    }
                    if (cmd == "List")
                    {
                        StringWriter xml = new StringWriter(CultureInfo.InvariantCulture);
                        using (XmlTextWriter w = new XmlTextWriter(xml))
                        {
                            CameraManager.Instance.Write(w);
                        }
                        return "OK " + Quote(xml.ToString());
                    }
                    break;

                case "CONFIG":
                    if (cmd == "SetDIOModules")
                    {
                        // CONFIG SetDIOModules id... (one CAN id per DIN rail slot, 0 = none)
                        byte[] ids = new byte[t.Count - 2];
                        for (int i = 0; i < ids.Length; i++) ids[i] = byte.Parse(t[2 + i], CultureInfo.InvariantCulture);
                        return Act(() => SetDIOModules(ids));
                    }
                    if (cmd == "SetGantryLength" && t.Count == 5)
                    {
                        float x = (float)ParseDouble(t[2]), y = (float)ParseDouble(t[3]), z = (float)ParseDouble(t[4]);
                        if (!(robot.kinematic is Kinematic.RobotKinematicCartesian1Axis || robot.kinematic is Kinematic.RobotKinematicCartesian2AxisLine ||
                              robot.kinematic is Kinematic.RobotKinematicCartesian2AxisPlane || robot.kinematic is Kinematic.RobotKinematicCartesian3Axis))
                            return "ERROR NoGantry";
                        return Act(() => SetGantryLength(x, y, z));
                    }
                    if (cmd == "SetKinematicLimits" && t.Count >= 3)
                    {
                        // CONFIG SetKinematicLimits n min0 max0 min1 max1 ...
                        int n = int.Parse(t[2], CultureInfo.InvariantCulture);
                        if (t.Count != 3 + 2 * n)
                            break;
                        double[] v = new double[2 * n];
                        for (int i = 0; i < v.Length; i++) v[i] = ParseDouble(t[3 + i]);
                        return Act(() =>
                        {
                            double[,] limits = robot.kinematic.minMaxValues;
                            for (int i = 0; i < n && i < limits.GetLength(0); i++)
                            {
                                limits[i, 0] = v[2 * i];
                                limits[i, 1] = v[2 * i + 1];
                            }
                        });
                    }
                    if (cmd == "SetReferencingProgram" && t.Count == 4)
                    {
                        // CONFIG SetReferencingProgram file afterRefAll
                        string file = t[2];
                        bool afterRefAll = ParseFlag(t[3]);
                        return Act(() =>
                        {
                            robot.ReferencingProgram = file;
                            robot.IsReferencingProgramRunAfterRefAllConfig = afterRefAll;
                        });
                    }
                    break;

                case "SYSTEM":
                    // Handed on to the system at once; the computer or the program goes down
                    // after the answer.
                    if (cmd == "Shutdown") return Act(App.ShutdownComputer);
                    if (cmd == "Reboot") return Act(RebootComputer);
                    if (cmd == "Restart") return Act(RestartProgram);
                    break;

                case "VAR":
                    if (cmd == "SetVariableSingle" && t.Count == 4)
                    {
                        string name = t[2];
                        double value = ParseDouble(t[3]);
                        return Act(() => robot.Memory.Store(new Programs.MemoryPosition(name, value), Programs.ProgramMemory.StoreContentType.Number));
                    }
                    if (cmd == "SetVariablePosCart" && t.Count == 12)
                    {
                        // name x y z A B C E1 E2 E3
                        string name = t[2];
                        double[] v = new double[9];
                        for (int i = 0; i < 9; i++) v[i] = ParseDouble(t[3 + i]);
                        return Act(() =>
                        {
                            Programs.MemoryPosition mpos = robot.Memory.GetPositionVariable(name);
                            if (mpos == null)
                                mpos = new Programs.MemoryPosition(name, Programs.MemoryPosition.MemoryType.Position);
                            mpos.Pos.mat[0, 3] = (float)v[0];
                            mpos.Pos.mat[1, 3] = (float)v[1];
                            mpos.Pos.mat[2, 3] = (float)v[2];
                            mpos.Pos.A = v[3];
                            mpos.Pos.B = v[4];
                            mpos.Pos.C = v[5];
                            mpos.Pos.axis[(int)RobotState.Axis.E1] = v[6];
                            mpos.Pos.axis[(int)RobotState.Axis.E2] = v[7];
                            mpos.Pos.axis[(int)RobotState.Axis.E3] = v[8];
                            robot.Memory.Store(mpos, Programs.ProgramMemory.StoreContentType.PositionCartesian);
                        });
                    }
                    break;

                case "CLOUD":
                    if (cmd == "Get")
                    {
                        // The state follows as an INFO CLOUD line after this answer.
                        ThreadPool.QueueUserWorkItem(_ => PublishCloudInfo());
                        return "OK";
                    }
                    if (cmd == "SetConnection" && (t.Count == 3 || t.Count == 6))
                    {
                        // CLOUD SetConnection enabled [clientId user password]
                        bool enabled = ParseFlag(t[2]);
                        return Act(() =>
                        {
                            if (t.Count == 6)
                            {
                                CloudSingleton.Instance.MqttEnabled = false;
                                CloudSingleton.Instance.Client.SetCredentials(t[4], t[5]);
                                CloudSingleton.Instance.Client.ClientId = t[3];
                            }
                            CloudSingleton.Instance.MqttEnabled = enabled;
                        });
                    }
                    if (cmd == "SetInfo" && t.Count == 6)
                    {
                        // CLOUD SetInfo robotName robotOwner cameraEnvironmentName cameraWorkareaName
                        return Act(() =>
                        {
                            CloudSingleton.Instance.Client.RobotName = t[2];
                            CloudSingleton.Instance.Client.RobotOwner = t[3];
                            cloudCameraEnvironmentName = t[4];
                            cloudCameraWorkareaName = t[5];
                        });
                    }
                    break;

                case "PLC":
                    if (cmd == "SetInterface" && t.Count == 8)
                    {
                        // PLC SetInterface inEnable inRequestReference inPlay outNoError outProgramRunning outRobotIsReferenced
                        int[] n = new int[6];
                        for (int i = 0; i < 6; i++) n[i] = int.Parse(t[2 + i], CultureInfo.InvariantCulture);
                        return Act(() =>
                        {
                            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
                            plc.InEnable = n[0];
                            plc.InRequestReference = n[1];
                            plc.InPlay = n[2];
                            plc.OutNoError = n[3];
                            plc.OutProgrammRunning = n[4];
                            plc.OutRobotIsReferenced = n[5];
                            Blackboard.Instance.plcInterfaceNr = plc;
                        });
                    }
                    if (cmd == "SetEnabled" && t.Count == 4)
                    {
                        // PLC SetEnabled active autoConnect
                        bool active = ParseFlag(t[2]), autoConnect = ParseFlag(t[3]);
                        return Act(() =>
                        {
                            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
                            plc.flagActive = active;
                            plc.flagAutoConnect = autoConnect;
                            Blackboard.Instance.plcInterfaceNr = plc;
                        });
                    }
                    break;
            }
            return "ERROR UnknownCommand " + Quote(string.Join(" ", t));
        }

        /// <summary> Carries out a command that acts on the robot, if this session is the active one. </summary>
        private string Act(Action action)
        {
            if (!IsActive)
                return "ERROR NotActive";
            if (robot == null)
                return "ERROR NoRobot";
            action();
            return "OK";
        }

        /// <summary> The Programs folder of the data directory (full path, no trailing separator). </summary>
        private static string ProgramsDirectory
        {
            get { return Path.GetFullPath(Path.Combine(Blackboard.Instance.DataDirectory, "Programs")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// Full path of name relative to baseDir; a path leading out of the Programs folder of the
        /// data directory is refused (the folder itself is allowed).
        /// </summary>
        private static string ProgramsPath(string baseDir, string name)
        {
            string programDir = ProgramsDirectory;
            string fullName = Path.GetFullPath(Path.Combine(baseDir, name)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (name.Contains(":") || !(fullName + Path.DirectorySeparatorChar).StartsWith(programDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArgumentException("Path must be inside the Programs folder: " + name);
            return fullName;
        }

        /// <summary>
        /// Loads a program file of the Programs folder of the data directory as the main program;
        /// paths leading out of that folder are refused.
        /// </summary>
        private void LoadProgram(string name)
        {
            string fileName = ProgramsPath(ProgramsDirectory, name);
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Program file does not exist: " + name);
            robot.Ipo.RemoveAllPrograms();
            double[] dummy = new double[6];
            robot.Ipo.ReadProgram(0, fileName, ref dummy, true);
        }

        /// <summary> Makes name (relative to the Programs folder, e.g. "sub/" or "sub/../") the folder of the program list. </summary>
        private void EnterProgramDirectory(string name)
        {
            string dir = ProgramsPath(ProgramsDirectory, name);
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("Folder does not exist: " + name);
            string relative = dir.Substring(ProgramsDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
            programBrowseDir = relative.Length > 0 ? relative + "/" : "";
        }

        /// <summary>
        /// The program list of the current folder, names relative to the Programs folder: the
        /// parent ("../", below the top only), the folders (ending with "/"), then the files.
        /// </summary>
        private List<string> ListPrograms()
        {
            string dir = ProgramsPath(ProgramsDirectory, programBrowseDir);
            List<string> entries = new List<string>();
            if (programBrowseDir.Length > 0)
                entries.Add(programBrowseDir + "../");
            string[] dirs = Directory.GetDirectories(dir);
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (string d in dirs)
                entries.Add(programBrowseDir + Path.GetFileName(d) + "/");
            string[] files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
                entries.Add(programBrowseDir + Path.GetFileName(f));
            return entries;
        }

        /// <summary> Deletes a file or a folder (with its content) inside the Programs folder, never the folder itself. </summary>
        private static void DeleteProgramFile(string path)
        {
            if (path == ProgramsDirectory)
                throw new ArgumentException("The Programs folder itself cannot be deleted");
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                throw new FileNotFoundException("File does not exist: " + path.Substring(ProgramsDirectory.Length));
        }

        /// <summary>
        /// The robot's state as key=value tokens (see the client's RequestStatus); lists are comma
        /// separated.
        /// </summary>
        private string Status()
        {
            RobotState state = robot.RobotState;
            double[] temperatures = new double[16], currents = new double[16];
            for (int i = 0; i < 16; i++)
            {
                temperatures[i] = robot.GetTemperature(i);
                currents[i] = robot.GetMotorCurrent(i);
            }
            bool[] referenced = robot.HardwareInterface.flagJointReferenced;
            string[] refFlags = new string[referenced.Length];
            for (int i = 0; i < referenced.Length; i++) refFlags[i] = Flag(referenced[i]);
            Blackboard bb = Blackboard.Instance;
            return Join("RunState=" + robot.RunState,
                        "Enabled=" + Flag(robot.IsMotionEnabled),
                        "Joints=" + Numbers(state.axis),
                        "Ref=" + string.Join(",", refFlags),
                        "Temp=" + Numbers(temperatures),
                        "Current=" + Numbers(currents),
                        "Gripper=" + Num(state.gripperState),
                        "Error=" + Int(robot.GetErrorCode()),
                        "ErrorText=" + robot.ErrorMessage,
                        "ErrorShort=" + robot.ShortErrorMessage,
                        "Cmd=" + Int(robot.CurrentCommand),
                        "NrCmds=" + Int(robot.NumberOfCommands),
                        "UpTimeComplete=" + Int(bb.UptimeComplete),
                        "UpTimeEnabled=" + Int(bb.UptimeEnabled),
                        "UpTimeMotion=" + Int(bb.UptimeMotion),
                        "UpTimeLast=" + Int(bb.UptimeLast),
                        "ProgramStarts=" + Int(bb.ProgramStarts),
                        "TotalProgramStarts=" + Int(bb.TotalProgramStarts),
                        "LastProgramDurationMs=" + Int((int)robot.Ipo.LastProgramDuration.TotalMilliseconds));
        }

        /// <summary>
        /// Sets the DIN rail I/O modules (one CAN id per slot, 0 = none) as the project
        /// configuration page does: Blackboard and the direct hardware interface.
        /// </summary>
        private void SetDIOModules(byte[] ids)
        {
            int count = 0;
            while (count < ids.Length && ids[count] != 0) count++;
            for (int i = 0; i < count && i < Blackboard.Instance.DINRailDigitalIOModuleCANIDs.Length; i++)
                Blackboard.Instance.DINRailDigitalIOModuleCANIDs[i] = ids[i];
            Blackboard.Instance.nrOfDINRailDigitalIOModules = count;
            robot.HardwareInterfaceDirect.SetDIOModules(ids);
        }

        /// <summary> Sets the axis lengths of a gantry robot as the robot configuration page does. </summary>
        private void SetGantryLength(float x, float y, float z)
        {
            if (robot.kinematic is Kinematic.RobotKinematicCartesian1Axis)
            {
                Kinematic.RobotKinematicCartesian1Axis kin = (Kinematic.RobotKinematicCartesian1Axis)robot.kinematic;
                kin.m_LengthX0 = x;
                kin.m_LengthY0 = y;
                kin.m_LengthZ3 = z;
            }
            else if (robot.kinematic is Kinematic.RobotKinematicCartesian2AxisLine)
            {
                // no Y length
                Kinematic.RobotKinematicCartesian2AxisLine kin = (Kinematic.RobotKinematicCartesian2AxisLine)robot.kinematic;
                kin.m_LengthX0 = x;
                kin.m_LengthZ2 = z;
            }
            else if (robot.kinematic is Kinematic.RobotKinematicCartesian2AxisPlane)
            {
                // no Z length
                Kinematic.RobotKinematicCartesian2AxisPlane kin = (Kinematic.RobotKinematicCartesian2AxisPlane)robot.kinematic;
                kin.m_LengthX0 = x;
                kin.m_LengthY0 = y;
            }
            else if (robot.kinematic is Kinematic.RobotKinematicCartesian3Axis)
            {
                Kinematic.RobotKinematicCartesian3Axis kin = (Kinematic.RobotKinematicCartesian3Axis)robot.kinematic;
                kin.m_LengthX0 = x;
                kin.m_LengthY0 = y;
                kin.m_LengthZ3 = z;
            }
        }

        /// <summary> Reboots this computer, the way App.ShutdownComputer shuts it down. </summary>
        private static void RebootComputer()
        {
            log.Info("CRI server: rebooting the computer");
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }

        /// <summary>
        /// Restarts this program: starts it anew and closes this one (its exit stops the robot's
        /// main loop).
        /// </summary>
        private static void RestartProgram()
        {
            log.Info("CRI server: restarting the program");
            Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location) { UseShellExecute = false });
            CloseApplication();
        }

        /// <summary> Kept out of the command methods, so that they name no WPF type and run where WPF is missing. </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseApplication()
        {
            System.Windows.Application application = System.Windows.Application.Current;
            application?.Dispatcher.BeginInvoke(new Action(() => application.Shutdown()));
        }

        #endregion

        #region framing

        private static double ParseDouble(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Int(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        private static string Num(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary> Comma separated numbers (invariant culture). </summary>
        private static string Numbers(double[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++) parts[i] = Num(values[i]);
            return string.Join(",", parts);
        }

        private static bool ParseFlag(string s)
        {
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Flag(bool b)
        {
            return b ? "1" : "0";
        }

        private static string Join(params string[] tokens)
        {
            var quoted = new string[tokens.Length];
            for (int i = 0; i < tokens.Length; i++) quoted[i] = Quote(tokens[i]);
            return string.Join(" ", quoted);
        }

        /// <summary> Writes a token so that Tokenize reads it back as one. </summary>
        internal static string Quote(string token)
        {
            if (token == null) token = "";
            if (token.Length > 0 && token.IndexOfAny(new[] { ' ', '"', '\\', '\t', '\r', '\n' }) < 0)
                return token;
            var sb = new StringBuilder("\"");
            foreach (char c in token)
            {
                if (c == '"' || c == '\\') sb.Append('\\');
                if (c == '\r' || c == '\n') { sb.Append(' '); continue; }
                sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary> Splits a command line into tokens (spaces separate; double quotes group, \ escapes). </summary>
        internal static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false, hasToken = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '\\' && i + 1 < line.Length) current.Append(line[++i]);
                    else if (c == '"') inQuotes = false;
                    else current.Append(c);
                }
                else if (c == '"')
                {
                    inQuotes = true;
                    hasToken = true;
                }
                else if (c == ' ' || c == '\t')
                {
                    if (hasToken) tokens.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
                else
                {
                    current.Append(c);
                    hasToken = true;
                }
            }
            if (hasToken) tokens.Add(current.ToString());
            return tokens;
        }

        #endregion
    }
}
