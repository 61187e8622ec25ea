/*
 * Hosts the command sequence editor for one robot program. It loads and saves the program as XML,
 * reads the robot's parameter file to build a kinematic and a bus protocol, and pushes every edit
 * record the sequence control reports onto an undo buffer so Undo and Redo can replay it by type.
 * The sequence control gets this object back through RequestRobotHardwareHandler to read robot
 * name, type, gripper and jog scales, and the active robot's master through RequestRobotMaster.
 * Clear, run from the constructor, and a program's Header during LoadFromStream both set the robot
 * fields and run UpdateRobotHardware, and both sequences begin with a FakeCommandStart. Most other
 * public members forward straight to MyCommandSequenceControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for ProgramCtrl.xaml
    /// </summary>
    public partial class ProgramCtrl : UserControl, IRobotHardware
    {
        #region Data Members

        /// <summary>
        /// One logger for the class, named after ProgramCtrl through reflection;
        /// UpdateRobotHardware and ReadRobotFile write parse failures to it.
        /// </summary>
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filename of the loaded program
        /// </summary>
        string MyFileName;

        /// <summary>
        /// Name of the loaded robot
        /// </summary>
        string MyRobotName;

        /// <summary>
        /// Robot type to which the program is written
        /// </summary>
        string MyRobotType;

        /// <summary>
        /// Robot type without options. i.e. both S3 and S3Plus resolve to S3
        /// </summary>
        string MyRobotTypeSimple;

        /// <summary>
        /// Gripper type to which the program is written
        /// </summary>
        string MyGripperType;

        /// <summary>
        /// Software version
        /// </summary>
        string MySoftware;

        /// <summary>
        /// Type of robot kinematic
        /// </summary>
        string MyKinematicType;

        /// <summary>
        /// Kinematic, reflects the current robot
        /// </summary>
        Kinematic.RobotKinematic MyKinematic;

        /// Scales used for velocity setting in the motion controls on the manual page
        double MyScaleJogCart;
        /// <summary>
        /// Set from the JogOri attribute in ReadRobotFile and 1.5 when it is missing or
        /// unparseable; JogCart falls back to 20 and JogJoint to 1 in the same way.
        /// </summary>
        double MyScaleJogOri;
        double MyScaleJogJoint;

        /// <summary>
        /// Type of protocol, currently CPRCAN
        /// </summary>
        string MyBusProtocol;
        /// <summary>
        /// Built from MyBusProtocol by HardwareProtocol.Parse in UpdateRobotHardware and then
        /// linked to MyKinematic; when parsing fails the previous instance stays.
        /// </summary>
        Hardware.HardwareProtocol MyHardwareProtocol;

        #endregion

        #region Events

        #region Cut

        public event RequestCutHandler RequestCut;
        /// <summary>
        /// Re-raises a cut reported by the sequence control, passing the command numbers and the id
        /// unchanged; without a subscriber nothing happens.
        /// </summary>
        private void IssueCutRequest(IEnumerable<uint> numbers, Guid id)
        {
            if (RequestCut != null)
                RequestCut(numbers, id);
        }

        #endregion Cut

        #region Modified

        /// <summary>
        /// Raised from the sequence control's own ModifiedFlagChanged, so listeners learn when
        /// IsModified changes.
        /// </summary>
        public event ModifiedHandler ModifiedFlagChanged;
        /// <summary>
        /// The flag lives in the sequence control; setting it here writes straight through to that
        /// control.
        /// </summary>
        public bool IsModified
        {
            get { return MyCommandSequenceControl.IsModified; }
            set { MyCommandSequenceControl.IsModified = value; }
        }

        #endregion  Modified

        #region Set Start

        public event SelectionHandler SetStartRequest;

        /// <summary>
        /// Relays a start-command request from the sequence control to SetStartRequest subscribers,
        /// if there are any.
        /// </summary>
        void SetStart(uint number)
        {
            if (SetStartRequest != null)
                SetStartRequest(number);
        }
        #endregion Set Start
        #endregion Events

        #region Properties
        #region RobotKinematic
        /// <summary>
        /// Created in UpdateRobotHardware for the loaded robot type; it stays null until that
        /// method first parses the kinematic type successfully.
        /// </summary>
        public Kinematic.RobotKinematic RobotKinematic
        {
            get { return MyKinematic; }
        }

        #endregion
        #region RobotHardware Interface

        /// <summary>
        /// These getters serve IRobotHardware. They report the values last set by Clear or
        /// LoadFromStream and by ReadRobotFile, not a live query of the active robot.
        /// </summary>
        public Hardware.HardwareProtocol HardwareProtocol
        {
            get { return MyHardwareProtocol; }
        }
        public string RobotName
        {
            get { return MyRobotName; }
        }
        /// <summary>
        /// Robot type without attributes. Ex. "CPM2" instead of "CPM2Plus"
        /// </summary>
        public string RobotTypeSimple
        {
            get { return MyRobotTypeSimple; }
        }
        public string RobotType
        {
            get { return MyRobotType; }
        }
        public string GripperType
        {
            get { return MyGripperType; }
        }
        public string Software
        {
            get { return MySoftware; }
        }
        public string FileName
        {
            // Null after Clear. SaveToFile sets it once the file was created, and LoadFromFile
            // sets it only on a successful load.
            get { return MyFileName; }
        }
        public string KinematicType
        {
            // Read from the Type attribute of the robot file's Kinematic element;
            // StandardSixAxisPlus when the file cannot be read.
            get { return MyKinematicType; }
        }


        public double ScaleJogCart
        {
            get { return MyScaleJogCart; }
        }

        public double ScaleJogJoint
        {
            get { return MyScaleJogJoint; }
        }

        public double ScaleJogOri
        {
            get { return MyScaleJogOri; }
        }

        #endregion RobotHardware Interface

        #endregion

        #region Methods

        #region RobotHardware Interface

        /// <summary>
        /// Returns this control itself, so command views read the robot data loaded with the
        /// program instead of querying the active robot.
        /// </summary>
        IRobotHardware RequestRobotHardwareHandler()
        {
            //Here we request information about the current robot
            return this;
        }
        #endregion RobotHardware Interface
        /// <summary>
        /// Unlike the hardware handler, this looks up the master of the Blackboard's currently
        /// active robot anew on each call.
        /// </summary>
        private Kinematic.RobotMaster RequestRobotMaster()
        {
            //Here we request information about the current robot
            return Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot);
        }
        #region Undo Stack

        /// <summary>
        /// Receives each edit record the sequence control reports. Undo pops from it, Redo takes
        /// records back through Stash, and LoadFromFile empties it.
        /// </summary>
        UndoBuffer MyUndoBuffer = new UndoBuffer();

        #endregion
        #region Constructors

        /// <summary>
        /// InitializeComponent comes first because it creates MyCommandSequenceControl and
        /// Scroller. Request handlers and edit events are attached before Clear, so the first
        /// command list built there already has them. Clear also loads robot 0's data and its robot
        /// file.
        /// </summary>
        public ProgramCtrl()
        {
            InitializeComponent();
            MyCommandSequenceControl.SetRequestHandlers(RequestRobotHardwareHandler, RequestRobotMaster);

            MyCommandSequenceControl.RequestCut += MyCommandSequenceControl_RequestCut;
            MyCommandSequenceControl.SetStartRequest += MyCommandSequenceControl_SetStartRequest;
            MyCommandSequenceControl.ValueChanged += MyCommandSequenceControl_ValueChanged;
            MyCommandSequenceControl.CommandsSwapped += MyCommandSequenceControl_CommandsSwapped;
            MyCommandSequenceControl.CommandsInserted += MyCommandSequenceControl_CommandsInserted;
            MyCommandSequenceControl.CommandsDeleted += MyCommandSequenceControl_CommandsDeleted;
            MyCommandSequenceControl.ModifiedFlagChanged += MyCommandSequenceControl_ModifiedFlagChanged;
            Clear();
            // Width is recalculated on load, on each scroller layout pass and on every visibility
            // change, so the sequence follows the viewport width.
            this.Loaded += OnLoaded;
            Scroller.LayoutUpdated += OnScrollerLayoutUpdated;
            Scroller.IsVisibleChanged += OnIsVisibleChanged;

        }
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RecalculateChildSize();
        }
        private void OnScrollerLayoutUpdated(object sender, EventArgs e)
        {
            RecalculateChildSize();
        }
        private void RecalculateChildSize()
        {
            // Never narrower than 480: a viewport 300 wide gives 480, while one 900 wide gives
            // 900.
            MyCommandSequenceControl.Width = Math.Max(480, Scroller.ViewportWidth);
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RecalculateChildSize();
        }
        /// <summary>
        /// Re-raises the sequence control's modified notification unchanged.
        /// </summary>
        private void MyCommandSequenceControl_ModifiedFlagChanged()
        {
            if (ModifiedFlagChanged != null)
                ModifiedFlagChanged();
        }
        /// <summary>
        /// This handler and the three below only push the reported record onto the undo buffer;
        /// applying an edit is left to the sequence control.
        /// </summary>
        private void MyCommandSequenceControl_CommandsDeleted(DeleteOperation operation)
        {
            MyUndoBuffer.Push(operation);
        }
        private void MyCommandSequenceControl_CommandsInserted(InsertOperation operation)
        {
            MyUndoBuffer.Push(operation);
        }
        private void MyCommandSequenceControl_CommandsSwapped(SwapCommands operation)
        {
            MyUndoBuffer.Push(operation);
        }
        private void MyCommandSequenceControl_ValueChanged(ValueChange change)
        {
            MyUndoBuffer.Push(change);
        }
        /// <summary>
        /// Does nothing when the buffer cannot undo. The runtime type of the popped record picks
        /// the matching Undo method on the sequence control. A record of any other EditOperation
        /// subclass throws NotImplementedException.
        /// </summary>
        public void Undo()
        {
            if (MyUndoBuffer.CanUndo)
            {
                EditOperation op = MyUndoBuffer.Pop();
                if (op is ValueChange)
                {
                    MyCommandSequenceControl.UndoValueChange(op as ValueChange);
                    return;
                }
                if (op is SwapCommands)
                {
                    MyCommandSequenceControl.UndoSwapCommands(op as SwapCommands);
                    return;
                }
                if (op is InsertOperation)
                {
                    MyCommandSequenceControl.UndoInsertOperation(op as InsertOperation);
                    return;
                }
                if (op is DeleteOperation)
                {
                    MyCommandSequenceControl.UndoDeleteOperation(op as DeleteOperation);
                    return;
                }
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Same dispatch as Undo, but it takes the record from Stash and calls the Redo
        /// counterparts; it does nothing when CanRedo is false.
        /// </summary>
        public void Redo()
        {
            if (MyUndoBuffer.CanRedo)
            {
                EditOperation op = MyUndoBuffer.Stash();

                if (op is ValueChange)
                {
                    MyCommandSequenceControl.RedoValueChange(op as ValueChange);
                    return;
                }
                if (op is SwapCommands)
                {
                    MyCommandSequenceControl.RedoSwapCommands(op as SwapCommands);
                    return;
                }
                if (op is InsertOperation)
                {
                    MyCommandSequenceControl.RedoInsertOperation(op as InsertOperation);
                    return;
                }
                if (op is DeleteOperation)
                {
                    MyCommandSequenceControl.RedoDeleteOperation(op as DeleteOperation);
                    return;
                }
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Forwards the requested command number to SetStartRequest listeners.
        /// </summary>
        private void MyCommandSequenceControl_SetStartRequest(uint idx)
        {
            SetStart(idx);
        }


        #endregion Constructors
        #region Cut

        /// <summary>
        /// Applies a cut requested from outside by passing the numbers and the id through to the
        /// sequence control.
        /// </summary>
        public void Cut(IEnumerable<uint> numbers, Guid id)
        {
            MyCommandSequenceControl.Cut(numbers, id);
        }

        /// <summary>
        /// Outgoing side of a cut: the sequence control's RequestCut becomes this control's
        /// RequestCut.
        /// </summary>
        void MyCommandSequenceControl_RequestCut(IEnumerable<uint> numbers, Guid id)
        {
            IssueCutRequest(numbers, id);
        }

        #endregion Cut
        /// <summary>
        /// Whether command cmdNr may be deleted is decided entirely by the sequence control.
        /// </summary>
        public bool AllowDelete(uint cmdNr)
        {
            return MyCommandSequenceControl.AllowDelete(cmdNr);
        }
        /// <summary>
        /// CanUndo and CanRedo mirror the undo buffer's state.
        /// </summary>
        public bool CanUndo
        {
            get { return MyUndoBuffer.CanUndo; }
        }
        public bool CanRedo
        {
            get { return MyUndoBuffer.CanRedo; }
        }
        public uint CommandCount
        {
            get { return MyCommandSequenceControl.CommandCount; }
        }
        /// <summary>
        /// Selects all commands up to the referenced one. 
        /// </summary>
        public void SelectUpTo(uint idx)
        {
            MyCommandSequenceControl.SelectUpTo(idx);
        }
        /// <summary>
        /// Numbers of selected commands
        /// </summary>
        public List<uint> Selection
        {
            get { return MyCommandSequenceControl.Selection; }
        }
        /// <summary>
        /// Selects listed commands and scrolls the selection into view
        /// </summary>
        /// <param name="selection"></param>
        public void SelectCommands(List<uint> selection)
        {
            MyCommandSequenceControl.SelectCommands(selection);
        }
        public uint CurrentCommand
        {
            get { return MyCommandSequenceControl.CurrentCommand; }
        }
        public uint FirstSelected
        {
            get { return MyCommandSequenceControl.FirstSelected; }
        }
        public uint LastSelected
        {
            get { return MyCommandSequenceControl.LastSelected; }
        }
        #region IO



        /// <summary>
        /// File.Create creates or overwrites fileName, and SaveToStream writes the XML. MyFileName
        /// takes the new name whenever no exception escapes, even if SaveToStream returned false
        /// after showing its own error. Errors while creating the file show the write-error message
        /// and return false.
        /// </summary>
        public bool SaveToFile(string fileName)
        {
            bool ret = false;
            try
            {
                using (FileStream f = File.Create(fileName))
                {
                    ret = SaveToStream(f);
                    f.Close();
                }
                MyFileName = fileName;
            }
            catch (System.Exception ex)
            {
                string caption = App.LoadString("ProgramErrorMsgBoxTitle");
                MainWindow.ShowErrorMessage(App.LoadString("ProgramCtrlWriteError", ex.Message), caption);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Undo history is cleared before the file is opened, so it is gone even when the load
        /// fails. MyFileName changes only when LoadFromStream returns true. Exceptions while
        /// opening show the read-error message and give false.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            bool ret = false;
            try
            {
                MyUndoBuffer.Clear();
                using (FileStream fs = File.OpenRead(fileName))
                {
                    ret = LoadFromStream(fs, fileName);
                    fs.Close();
                }
                if (ret)
                    MyFileName = fileName;
            }
            catch (System.Exception ex)
            {
                string caption = App.LoadString("ProgramErrorMsgBoxTitle");
                MainWindow.ShowErrorMessage(App.LoadString("ProgramCtrlReadError", ex.Message), caption);
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Writes an indented UTF-8 document with a Program root. Inside are a Header element
        /// carrying robot name, simple robot type, gripper and software, then each command from the
        /// sequence control, which serializes itself. Any exception shows the write-error message
        /// and yields false.
        /// </summary>
        public bool SaveToStream(Stream stream)
        {
            try
            {
                using (XmlTextWriter tw = new XmlTextWriter(stream, System.Text.Encoding.UTF8))
                {
                    tw.Formatting = Formatting.Indented;
                    tw.Indentation = 4;
                    tw.WriteStartDocument();

                    tw.WriteStartElement("Program");

                    tw.WriteStartElement("Header");
                    tw.WriteAttributeString("RobotName", MyRobotName);
                    // The Header's RobotType holds the simple type, and LoadFromStream reads it
                    // back into MyRobotTypeSimple.
                    tw.WriteAttributeString("RobotType", MyRobotTypeSimple);
                    tw.WriteAttributeString("GripperType", MyGripperType);
                    tw.WriteAttributeString("Software", MySoftware);
                    tw.WriteEndElement();

                    foreach (Programs.Command command in MyCommandSequenceControl.GetCommands())
                    {
                        command.WriteToXml(tw);
                    }

                    tw.WriteEndElement();
                    tw.WriteEndDocument();
                    tw.Flush();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                string caption = App.LoadString("ProgramErrorMsgBoxTitle");
                MainWindow.ShowErrorMessage(App.LoadString("ProgramCtrlWriteError", ex.Message), caption);
                return false;
            }
        }

        /// <summary>
        /// Reads the robot parameter file for MyRobotType, then builds the kinematic and the bus
        /// protocol from the types it names. It returns false, after logging and showing a message
        /// box, when either type cannot be parsed. In that case the earlier objects stay, except
        /// that a failed protocol parse leaves the newly parsed kinematic in place.
        /// </summary>
        bool UpdateRobotHardware()
        {
            // The path is DataDirectory\Robots\<type>\<type>.xml; for example, type TypeA gives
            // Robots\TypeA\TypeA.xml under the data directory.
            string fn = Path.ChangeExtension(Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Robots", Path.Combine(MyRobotType, Path.GetFileNameWithoutExtension(MyRobotType))), "xml");
            // ReadRobotFile catches its own errors and falls back to defaults, so the parsing
            // below runs even when the file is missing.
            ReadRobotFile(fn);
                            

            //Update the kinematic type and the hardware protocol from the information read from the robot file.
            try
            {
                MyKinematic = Kinematic.RobotKinematic.Parse(MyKinematicType);
            }
            catch (Exception ex)
            {
                m_Log.Error(ex.Message);
                MessageBox.Show(App.LoadString("ProgramCtrlUnkownKinematic", MyKinematicType), App.LoadString("ErrorMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            try
            {
                MyHardwareProtocol = Hardware.HardwareProtocol.Parse(MyBusProtocol);
            }
            catch (Exception ex)
            {
                m_Log.Error(ex.Message);
                MessageBox.Show(App.LoadString("ProgramCtrlUnknownProtocol", MyBusProtocol), App.LoadString("ErrorMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The protocol is linked to the kinematic before both are initialised from the same
            // robot file.
            MyHardwareProtocol.rk = MyKinematic;
            MyHardwareProtocol.Init(MyRobotName, MyRobotType, fn);
            //Init sets the machtine paramters, including the reduction ratios for the axes
            MyKinematic.Init(MyRobotName, MyRobotType, fn);
            return true;
        }

        public bool LoadFromStream(Stream stream, string fn)
        {
            try
            {
                // Commands are collected first and handed to the sequence control only after the
                // whole stream has parsed. An aborted or failed read therefore leaves the
                // displayed program unchanged.
                List<Programs.Command> commands = new List<Programs.Command>();
                using (XmlTextReader rdr = new XmlTextReader(stream))
                {
                    // A null XmlResolver keeps the reader from resolving external entities or
                    // DTDs.
                    rdr.XmlResolver = null;
                    // MoveToContent stops on the root element, and the first Read moves past it,
                    // so the Program root is never handed to Command.FromXML.
                    rdr.MoveToContent();
                    while (rdr.Read())
                    {
                        if (rdr.NodeType == XmlNodeType.Element)
                        {
                            //Read Hardware Parameters from program file
                            if (rdr.Name == "Header")
                            {
                                // The previous robot fields are saved so they can be restored if
                                // the user aborts the load.
                                string prevName = MyRobotName, prevType = MyRobotType, prevTypeSimple = MyRobotTypeSimple, prevGripper = MyGripperType, prevSoftware = MySoftware;
                                //First read the current information about the robot
                                DataTypes.Blackboard.Instance.GetNameAndType(DataTypes.Blackboard.Instance.ActiveRobot, ref MyRobotName, ref MyRobotType, ref MyRobotTypeSimple);
                                MyGripperType = null;
                                DataTypes.Blackboard.Instance.GetGripperType(DataTypes.Blackboard.Instance.ActiveRobot, ref MyGripperType);
                                //Parsing of the header is currently really tolerant as we can not assume that the robot name is part of the program at this moment.
                                try
                                {
                                    MySoftware = null;
                                    MySoftware = rdr.GetAttribute("Software");
                                }
                                catch (Exception)
                                {
                                    //no problem as this information will not be used but instead derived from the actual software
                                }
                                try
                                {
                                    MyRobotType = "";
                                    MyRobotTypeSimple = "";

                                    MyRobotTypeSimple = rdr.GetAttribute("RobotType");
                                }
                                catch (Exception)
                                {
                                    //no problem as this information will not be used but instead derived from the actual software
                                }

                                try
                                {
                                    MyRobotName = "";
                                    MyRobotName = rdr.GetAttribute("RobotName");
                                }
                                catch (Exception)
                                {
                                    //no problem as this information will not be used but instead derived from the actual software
                                }
                                try
                                {
                                    MyGripperType = "";
                                    MyGripperType = rdr.GetAttribute("GripperType");
                                }
                                catch (System.Exception)
                                {
                                }


                                // Fresh copies of the active robot's name, type, simple type and
                                // gripper, to compare with the values just read from the header.
                                string robotNameSimpleType = "n/a";
                                string robotNameType = "n/a";
                                string robotNameName = "n/a";
                                string robotgrippername = "n/a";
                                DataTypes.Blackboard.Instance.GetNameAndType(DataTypes.Blackboard.Instance.ActiveRobot, ref robotNameName, ref robotNameType, ref robotNameSimpleType);
                                DataTypes.Blackboard.Instance.GetGripperType(DataTypes.Blackboard.Instance.ActiveRobot, ref robotgrippername);
                                //if the robot found in the file differs from the active robot, the user may abort loading the program.
                                if (robotNameSimpleType != MyRobotTypeSimple || robotNameName != MyRobotName || robotgrippername != MyGripperType)
                                {
                                    // A difference in simple type, name or gripper asks the user.
                                    // Aborting restores every saved field and returns false
                                    // without touching the displayed program.
                                    if (MainWindow.AbortInconsistentProgramLoad(robotNameName, MyRobotName, robotNameSimpleType, MyRobotTypeSimple, robotgrippername, MyGripperType, fn))
                                    {
                                        MyRobotName = prevName;
                                        MyRobotType = prevType;
                                        MyRobotTypeSimple = prevTypeSimple;
                                        MyGripperType = prevGripper;
                                        MySoftware = prevSoftware;
                                        return false;
                                    }
                                }
                                // Whether or not the header matched, the active robot's values win
                                // and Software is set to the running application, so the header
                                // serves only for this check.
                                MyRobotName = robotNameName;
                                MyRobotTypeSimple = robotNameSimpleType;
                                MyRobotType = robotNameType;
                                MyGripperType = robotgrippername;

                                MySoftware = App.SWNameShort + " " + App.SWVersion;


                                //We now want to update the robot with kinematic information, hardware information,  axis mapping for general axis controllers, 
                                if (!UpdateRobotHardware()) {
                                    // A robot file whose kinematic or protocol type cannot be
                                    // parsed stops the load; the robot fields already hold the
                                    // active robot's values.
                                    return false;
                                }
                                // A Header builds no command, so parsing moves on to the next
                                // node.
                                continue;
                            }

                            // Every element other than Header is turned into a command by
                            // Command.FromXML.
                            Programs.Command cmd = Programs.Command.FromXML(rdr);

                            commands.Add(cmd);

                            // Speeds from the file are capped for the active robot: a linear
                            // command with velMms 350 on a robot whose cartMaxVelocity is 200
                            // loads as 200.
                            if (cmd is Programs.CommandLinear)
                            {
                                if (cmd.velMms > Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                                    cmd.velMms = Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;
                            }

                            // A velPercent above 100, for example 150, loads as 100.
                            if (cmd is Programs.CommandJoint)
                            {
                                if (cmd.velPercent > 100)
                                    cmd.velPercent = 100;
                            }
                            // Relative commands get both caps.
                            if (cmd is Programs.CommandRelative)
                            {
                                if (cmd.velMms > Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                                    cmd.velMms = Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;
                                if (cmd.velPercent > 100)
                                    cmd.velPercent = 100;
                            }
                        }
                    }
                    // The start marker carrying robot name, type, gripper, software, kinematic and
                    // protocol is put first, matching the single entry Clear creates. A file
                    // without a Header uses whatever these fields held before.
                    commands.Insert(0, new Programs.FakeCommandStart(MyRobotName, MyRobotType, MyGripperType, MySoftware, MyKinematicType, MyBusProtocol));
                    MyCommandSequenceControl.SetCommands(commands);
                    return true;
                }
            }
            catch (System.NotImplementedException ex)
            {
                // NotImplementedException is caught ahead of the general handler so it gets its
                // own message. Either way the program is not replaced and false is returned.
                string caption = App.LoadString("ProgramErrorMsgBoxTitle");
                MainWindow.ShowErrorMessage(App.LoadString("ProgramCtrlCommandNotImplementedError", ex.Message), caption);
                return false;
            }
            catch (System.Exception ex)
            {
                string caption = App.LoadString("ProgramErrorMsgBoxTitle");
                MainWindow.ShowErrorMessage(App.LoadString("ProgramCtrlReadError", ex.Message), caption);
                return false;
            }
        }

        /// <summary>
        /// Scans every element of the robot file and takes attributes from Kinematic, Velocities
        /// and BusConfiguration, ignoring all other elements. An element that is absent leaves its
        /// fields at their previous values. Any reader error, such as a missing file, resets all
        /// five fields to their defaults, including those already read.
        /// </summary>
        void ReadRobotFile(string path)
        {
            //Load xml-file into structure
            try
            {
                XmlTextReader xmlnav = new XmlTextReader(path);
                xmlnav.XmlResolver = null;
                xmlnav.MoveToContent();
                while (xmlnav.Read())
                {
                    if (xmlnav.NodeType == XmlNodeType.Element)
                    {
                        if (xmlnav.Name == "Kinematic")
                        {
                            try
                            {
                                // GetAttribute returns null for a missing attribute rather than
                                // throwing, so a Kinematic element without Type leaves
                                // MyKinematicType null.
                                MyKinematicType = xmlnav.GetAttribute("Type");
                            }
                            catch (Exception)
                            {
                                m_Log.ErrorFormat(App.LoadString("ProgramCtrlParameterMissing", "Kinematic Type", "StandardSixAxisPlus"));
                                MyKinematicType = "StandardSixAxisPlus";
                            }
                        }
                        else if (xmlnav.Name == "Velocities")
                        {

                            try
                            {
                                // Parsed with the invariant culture, so 20.5 is read with a dot
                                // whatever the UI language. A missing attribute makes double.Parse
                                // throw, and the default 20 is used.
                                MyScaleJogCart = double.Parse(xmlnav.GetAttribute("JogCart"), CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                m_Log.ErrorFormat(App.LoadString("ProgramCtrlParameterMissing", "Velocities JogCart", "20.0"));
                                MyScaleJogCart = 20;
                            }

                            try
                            {
                                MyScaleJogOri = double.Parse(xmlnav.GetAttribute("JogOri"), CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                m_Log.ErrorFormat(App.LoadString("ProgramCtrlParameterMissing", "Velocities JogOri", "1.5"));
                                MyScaleJogOri = 1.5;
                            }

                            try
                            {
                                MyScaleJogJoint = double.Parse(xmlnav.GetAttribute("JogJoint"), CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                m_Log.ErrorFormat(App.LoadString("ProgramCtrlParameterMissing", "Velocities JogJoint", "1.0"));
                                MyScaleJogJoint = 1;
                            }
                        }
                        else if (xmlnav.Name == "BusConfiguration")
                        {
                            try
                            {
                                MyBusProtocol = xmlnav.GetAttribute("Protocol");
                                // The explicit throw sends a missing Protocol to the same CPRCAN
                                // fallback as a read error.
                                if (MyBusProtocol == null)
                                    throw new Exception();
                            }
                            catch (Exception)
                            {
                                m_Log.ErrorFormat(App.LoadString("ProgramCtrlParameterMissing", "BusConfiguration Protocol", "CPRCAN"));
                                MyBusProtocol = "CPRCAN";
                            }

                        }
                    }
                }
                xmlnav.Close();
            }
            catch (System.Exception ex)
            {
                //use default values for all properties loaded from the robot file
                MyScaleJogCart = 20;
                MyScaleJogOri = 1.5;
                MyScaleJogJoint = 1;
                MyKinematicType = "StandardSixAxisPlus";
                MyBusProtocol = "CPRCAN";
                // A missing or unreadable file is only logged at info level; no message box is
                // shown.
                m_Log.InfoFormat(App.LoadString("ProgramCtrlIniFileError", ex.Message));
            }

        }


        #endregion
        #region Selected Command

        /// <summary>
        /// Returns the selected command (i.e. the command last selected)
        /// </summary>
        public CommandCtrlHolder SelectedCommandCtrl
        {
            get { return MyCommandSequenceControl.SelectedCommandCtrl; }
        }

        #endregion

        #region Clear

        /// <summary>
        /// Resets to an empty program for robot 0 of the Blackboard, not the active robot. It
        /// clears the file name, sets software to the running application and re-reads the robot
        /// file. UpdateRobotHardware's result is ignored, so the start marker is built even if a
        /// parse failed.
        /// </summary>
        public void Clear()
        {
            MyCommandSequenceControl.Clear();
            MyFileName = null;

            DataTypes.Blackboard.Instance.GetNameAndType(0, ref MyRobotName, ref MyRobotType, ref MyRobotTypeSimple);
            DataTypes.Blackboard.Instance.GetGripperType(0, ref MyGripperType);
            MySoftware = App.SWNameShort + " " + App.SWVersion;

            UpdateRobotHardware();

            // The sequence is left holding only the start marker, which LoadFromStream also places
            // at index 0.
            MyCommandSequenceControl.SetCommands(new Programs.Command[] { new Programs.FakeCommandStart(MyRobotName, MyRobotType, MyGripperType, MySoftware, MyKinematicType, MyBusProtocol) });
        }

        #endregion

        #region InsertCommands

        /// <summary>
        /// Inserts commands at the given position
        /// Note: This method is asynchronous!
        /// </summary>
        /// <param name="position"></param>
        /// <param name="commands"></param>
        public void InsertCommands(uint position, Programs.Command[] commands)
        {
            MyCommandSequenceControl.InsertCommands(position, commands,true);
        }

        #endregion

        #region Program Selection
        /// <summary>
        /// Returns the selected set of commands
        /// </summary>
        /// <returns>returns the command numbers of all selected commands, not considering 
        /// if more then one element is selected.
        /// If no command is selected, a new empty list is returned.
        /// </returns>
        public List<uint> ComputeSelection()
        {
            return MyCommandSequenceControl.ComputeSelection();
        }

        #endregion

        #region Copy&Paste
        /// <summary>
        /// The clipboard, active-command, selection, delete, move and expand members below keep no
        /// state of their own and forward to the sequence control.
        /// </summary>
        public void CopyCommandsToClipboard(List<uint> commands)
        {
            MyCommandSequenceControl.CopyCommandsToClipboard(commands);
        }
        public void CutCommandsToClipboard(List<uint> commands)
        {
            MyCommandSequenceControl.CutCommandsToClipboard(commands);
        }
        public bool CanPaste
        {
            get { return MyCommandSequenceControl.CanPaste; }
        }
        public void Paste()
        {
            MyCommandSequenceControl.Paste();
        }
        #endregion Copy&Paste
        #region Active, Selection

        /// <summary>
        /// cmdNr is passed through unchanged; SetNoActiveCommand is the counterpart that clears it.
        /// </summary>
        public void SetActiveCommand(uint cmdNr)
        {
            MyCommandSequenceControl.SetActiveCommand(cmdNr);
        }
        public void SetNoActiveCommand()
        {
            MyCommandSequenceControl.SetNoActiveCommand();
        }
        public void SelectCommand(uint cmdNr)
        {
            MyCommandSequenceControl.SelectCommand(cmdNr);
        }
        public bool IsSelected(uint cmdNr)
        {
            return MyCommandSequenceControl.IsSelected(cmdNr);
        }

        #endregion

        #region DeleteSelected
        public void DeleteSelected()
        {
            MyCommandSequenceControl.DeleteSelected();
        }
        #endregion DeleteSelected
        #region MoveUp, MoveDown
        public void MoveUp(uint idx)
        {
            MyCommandSequenceControl.MoveUp(idx);
        }
        public void MoveDown(uint idx)
        {
            MyCommandSequenceControl.MoveDown(idx);
        }
        public bool CanMoveUp(uint idx)
        {
            return MyCommandSequenceControl.CanMoveUp(idx);
        }
        public bool CanMoveDown(uint idx)
        {
            return MyCommandSequenceControl.CanMoveDown(idx);
        }
        #endregion MoveUp, MoveDown
        #region Expand, Collpase
        public void CollapseAll()
        {
            MyCommandSequenceControl.CollapseAll();
        }
        public void ExpandSelection()
        {
            MyCommandSequenceControl.ExpandSelection();
        }
        public void CollapseSelection()
        {
            MyCommandSequenceControl.CollapseSelection();
        }
        #endregion  Expand, Collpase

        #endregion Methods
    }
}
