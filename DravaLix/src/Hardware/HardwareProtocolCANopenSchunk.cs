/*
 * Drives servo modules, an optional gripper and up to five digital I/O rail modules over a CANopen
 * bus. Init reads the robot XML file and builds the joints array. InitTool and InitDIOModules then
 * append the gripper and the I/O modules after the arm joints, and Connect opens the bus and puts
 * each drive into interpolated position mode. ResetError and EnableMotor move each drive up the
 * status ladder with SDO commands; after that, SetJoints is called cyclically to send filtered
 * position PDOs and a SYNC, and to poll temperatures, I/O and the commutation check. Replies
 * arrive asynchronously in CallbackDataReceived, which routes them through idToArrayMapping to the
 * SDO and PDO parsers that update the shared joint records.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;

using log4net;

using DataTypes;

namespace Hardware
{
    public class HardwareProtocolCANopenSchunk : HardwareProtocol
    {
        /// <summary>
        /// Logger named after this class. Most caught failures in this file are logged here rather
        /// than rethrown; the stepsize exception in SetJoints is the only one thrown on purpose.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // CAN variables
        private HardwareInterface hwInterface;
        private string RobotName;
        private string RobotType;

        // Joint variables: joints and the nrOf* counts are the base class fields.

        // variables for enabling the joints
        private bool flagAllMotorsEnabled = false; // init to false

        // cleanup
        private bool flagStopTransmission = false; // init to false

        // Commutation search success results
        private bool flagCommutationSearchSuccessfullArm = false;
        private bool flagCommutationSearchSuccessfullGripper = false;
        /// <summary>
        /// One slot per arm or gripper module in slot order, filled by SchunkGetCommutationInfo.
        /// Slot k holds the result for joints[k], so the check covers at most 15 arm and gripper
        /// modules.
        /// </summary>
        private Boolean[] commutationSearchSuccessfull = new bool[15];
        private String[] commutationSearchResult = new String[15];
        private Boolean flagRequireCommutationSearchSuccessArm = false;
        private Boolean flagRequireCommutationSearchSuccessGripper = false;

        /// <summary>
        /// Upper limit in the same units as joints[].temperature. GetTemperature reports an error
        /// when any arm or gripper module exceeds it. Overridden by the MaxTemperature attribute of
        /// the Safety element.
        /// </summary>
        private double maxTemperature = 70.0;

        /// <summary>
        /// One moving-average filter per module slot, indexed like joints. SetJoints passes each
        /// commanded position in thousandths through it, so a filter must exist for every arm and
        /// gripper slot before the first SetJoints call. Connect recreates all of them with
        /// filterStagesCount stages.
        /// </summary>
        public DataTypes.FilterAverage[] jointFilter;
        private int cntStepsizeError = 0;

        /// <summary>
        /// slowCnt counts SetJoints calls; on every 101st call, one temperature request goes to the
        /// module at slowCntID, which then advances. With 7 arm and gripper modules, ids 0..6 are
        /// requested on seven triggers and the eighth only wraps slowCntID to 0, so a full round
        /// takes 808 calls.
        /// </summary>
        private int slowCnt = 0;
        private int slowCntID = 0;

        /// <summary>
        /// True once Connect or ResetError has run InitJointForInterpolatedPositionMode on every
        /// arm and gripper module. ReferenceGripper clears it, so the next ResetError repeats that
        /// setup after homing.
        /// </summary>
        private bool flagInitedforPosition = false;

        /// <summary>
        /// Moment of the last successful EnableMotor(true). The constructor sets it to
        /// DateTime.MaxValue, so the elapsed time tested in SetJoints stays negative and the
        /// commutation check cannot start before the motors have been enabled once.
        /// </summary>
        private System.DateTime lastEnableTime = new System.DateTime(); // init to default(DateTime)
        /// <summary>
        /// Countdown for the commutation check in SetJoints: each step calls
        /// SchunkGetCommutationInfo with 17 minus this value, so the calls run with nr = 0 through
        /// 16 and stop when it reaches 0. Nothing in this class sets it back, so the check runs
        /// once per instance. SetRailIO waits for it to reach 0 before reporting an inactive I/O
        /// rail.
        /// </summary>
        private int flagSchunkCommutationTested = 17;

        //Default Values
        public int jointID = 3;
        /// <summary>
        /// Number of averaging stages for the per-module filters built in Connect. Read from the
        /// FilterNumber attribute of BusConfiguration, else 20.
        /// </summary>
        public int filterStagesCount = 20; //default
        /// <summary>
        /// Sent to each arm and gripper module as the timeout parameter in SchunkPrepareModules.
        /// Read from SyncTimeoutFactor in the Safety element, else 20.
        /// </summary>
        private int timeOutCnt = 20; //default
        /// <summary>
        /// Largest allowed difference between a new set point and the current position of an arm
        /// joint in SetJoints, in the same units as the positions. Exceeding it while all motors
        /// are enabled disables them and throws. Read from MaxDeltaDeg.
        /// </summary>
        public double maxStepsizeDeg = 5; //default 5 Deg


        // table to quickly find out the array position of a joint according to their device id
        // for speed reasons. The CAN unit returns a received message ID for further processing.
        // That ID has to be converted into an array position.
        // create table
        private int[] idToArrayMapping;

        // access classes for sending SDO, PDO and NMT messages
        HardwareProtocolCANopenSDOSchunk sdo = new HardwareProtocolCANopenSDOSchunk();
        /// <summary>
        /// SchunkGetCommutationInfo both presets and reads sdo.tmpSchunkExtendedStatus, so the sdo
        /// instance carries the last extended-status reply from one SetJoints call to the next.
        /// </summary>
        HardwareProtocolCANopenPDOSchunk pdo = new HardwareProtocolCANopenPDOSchunk();

        // ---------------------------
        // Constructor
        // ---------------------------
        public HardwareProtocolCANopenSchunk()
        {
            // Marked as referenced from construction; nothing in this class clears it.
            flagReferenced = true;

            flagAllMotorsEnabled = false;

            // Lookup from CANopen node id to joints index, filled by Init, InitTool and
            // InitDIOModules. The value -1 marks ids with no module, which CallbackDataReceived
            // uses to drop frames from unknown nodes.
            idToArrayMapping = new int[126];
            for (int i = 0; i < 126; i++)
            {
                idToArrayMapping[i] = -1;
            }

            lastEnableTime = System.DateTime.MaxValue;

            DataTypes.Blackboard.instance.flagEmbeddedControlIsConnected = false;
            log.Info("CANopen protocol has been inited.");

        }

        // ---------------------------
        // callback for answers
        // ---------------------------
        public void CallbackDataReceived(int id, int length, byte[] data, long time)
        {
            // Each incoming frame is classified by its CANopen COB-ID: a function code in the high
            // bits plus the node id in the low seven bits. ALIVE is only the starting value; every
            // branch that continues assigns its own type.
            CANopenMessageType messageType = CANopenMessageType.ALIVE;
            int canid = 0, arrayid = -1;

            bool flagToolIsConnected = false;

            try
            {
                // offset recieve range -> CANOpen Message ID
                if ((id >= 0x181) && (id <= 0x1FF))
                {
                    // Transmit PDO 1 range (0x180 + node id), carrying position or input reports.
                    // Example: id 0x187 gives canid 7, and arrayid is whatever Init or InitTool
                    // stored for node 7, or -1.
                    messageType = CANopenMessageType.PDOREC;
                    canid = id - 0x180;
                    arrayid = idToArrayMapping[canid];
                }
                else if ((id >= 0x581) && (id <= 0x5FF))
                {
                    // SDO response range (0x580 + node id), carrying the answers to the SendSDO
                    // requests issued throughout this class.
                    messageType = CANopenMessageType.SDOREC;
                    canid = id - 0x580;
                    arrayid = idToArrayMapping[canid];
                }
                else if ((id >= 0x81) && (id <= 0xFF))
                {
                    // Emergency range (0x80 + node id). Plain 0x80 itself, the SYNC this class
                    // sends, falls outside every range and is ignored by the final else.
                    messageType = CANopenMessageType.ERROR;
                    canid = id - 0x80;
                    arrayid = idToArrayMapping[canid];
                }
                else if ((id >= 0x701) && (id <= 0x77F))
                { // in case that we find a new joint...
                    // Heartbeat or boot-up range (0x700 + node id). These frames pass even for
                    // nodes not in idToArrayMapping; arrayid stays -1, and only the log case below
                    // uses them.
                    messageType = CANopenMessageType.ALIVE;
                    flagToolIsConnected = true;
                    canid = id - 0x700;
                }
                else
                    return;

                // Make sure we're dealing with a 'tool' joint...
                if (arrayid >= 0 && arrayid < joints.Length) flagToolIsConnected = true;

                // For PDO, SDO and emergency frames this drops anything from an unregistered node,
                // so the switch below can index joints[arrayid] without another range check.
                if (!flagToolIsConnected) return;
            }

            catch (Exception ex)
            {
                // A node id beyond the end of the mapping table makes the lookup throw; the frame
                // is then logged and dropped.
                log.ErrorFormat("Error in CANopen adress: {0}", ex.Message);
                return;
            }


            switch (messageType)
            {
                case CANopenMessageType.PDOREC:
                    // The same transmit PDO range carries different payloads for each module type.
                    // The parsers update the joint record in place through the ref argument, which
                    // is how Position and similar fields reach the other methods.
                    if (joints[arrayid].typeOfJoint == JointTypes.servoDrive)
                        pdo.ParsePosPDO(ref joints[arrayid], canid, length, data, time);
                    else if (joints[arrayid].typeOfJoint == JointTypes.digitalInOut)
                        pdo.ParseDIOPDO(ref joints[arrayid], canid, length, data, time);
                    break;

                case CANopenMessageType.SDOREC:
                    // Apart from the resets in Init and Connect, arm and gripper statuses change
                    // only through parsed replies like this one. ResetError and EnableMotor
                    // re-read status a few milliseconds after each "get_statusword" request and
                    // depend on the reply having arrived.
                    sdo.ParseSDOAnswer(ref joints[arrayid], canid, length, data, time);
                    break;

                case CANopenMessageType.ERROR:
                    // The emergency frame is decoded into text, and for one voltage code a global
                    // error is raised as well. The log line prints id - 128, which is the node id,
                    // followed by all eight data bytes.
                    string txt = ParseErrorMessage(id, length, data, time);
                    log.ErrorFormat("CANopen: Emergency message from ID {0}: {1} {2} {3} {4} {5} {6} {7} {8} - {9}", (id - 128), data[0].ToString("X"), data[1].ToString("X"), data[2].ToString("X"), data[3].ToString("X"), data[4].ToString("X"), data[5].ToString("X"), data[6].ToString("X"), data[7].ToString("X"), txt);
                    break;

                case CANopenMessageType.ALIVE:
                    // Only logged; a node seen here is not added to idToArrayMapping.
                    log.InfoFormat("CANopen: found device with ID {0}", (id - 0x700));
                    break;
            }
        }


        // ---------------------------
        // Init
        // ---------------------------
        public override void Init(string name, string type, string filename)
        {
            // Resets counts and flags, reads the XML file, then creates the hardware interface. A
            // parse failure anywhere replaces the joint data wholesale with the fallback below
            // rather than merging.
            RobotName = name;
            RobotType = type;
            nrOfJoints = 0;
            flagAllMotorsEnabled = false;
            flagStopTransmission = false;

            // Defaults used when BusConfiguration is missing or the whole file fails to load. Only
            // "PCANUSB" leads to a hardware interface being created below.
            String busType = "PCANUSB";
            String baudrateStr = "500kBaud";

            // read from robot ini file
            try
            {
                // The file is streamed once, and each element is tested against every name below.
                // The Joints element must come before the JointN elements, because until it is
                // read nrOfJoints is 0 and joints is unallocated.
                XmlTextReader reader = new XmlTextReader(filename);

                reader.MoveToContent();
                while (reader.Read())
                {
                    //Bus Type:
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "BusConfiguration")
                        {
                            busType = reader.GetAttribute("Type");

                            if (busType == "PCANUSB")
                            {
                                try
                                {
                                    baudrateStr = reader.GetAttribute("BaudRate");
                                }
                                catch (Exception)
                                {
                                    log.ErrorFormat("Cannot read PCAN baudrate from ini file, setting standard: 500kBaud");
                                }

                            }
                            else if (busType == "RS232")
                            {
                                String comPortStr = reader.GetAttribute("ComPort");
                                // With RS232, a missing or non-numeric BaudRate throws out of the
                                // whole reading loop and drops to the single-joint defaults below.
                                Int32 baudrateNr = Int32.Parse(reader.GetAttribute("BaudRate"));
                            }

                            try
                            {
                                // A missing attribute reaches Int32.Parse as null and throws,
                                // which silently keeps the default of 20.
                                filterStagesCount = Int32.Parse(reader.GetAttribute("FilterNumber"));
                            }
                            catch (Exception)
                            {
                                //Do not announce this since default...
                            }
                        }

                        if (reader.Name == "Joints")
                        {
                            nrOfJoints = Int32.Parse(reader.GetAttribute("NrOfJoints"));

                            // Computed with the gripper and I/O counts as they are at this moment,
                            // normally 0; InitTool and InitDIOModules recompute it when they add
                            // modules.
                            nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;

                            // create variables on heap - one more joint for later inits here...

                            joints = new JointData[nrOfJoints + 1 + 5];
                            // Six extra slots beyond the arm joints: one for the gripper from
                            // InitTool and five for the I/O modules InitDIOModules allows. Both
                            // arrays share this indexing.
                            jointFilter = new FilterAverage[nrOfJoints + 1 + 5];
                        }

                        if (reader.Name == "Safety")
                        {
                            try //backwards compatibility
                            {
                                timeOutCnt = Int32.Parse(reader.GetAttribute("SyncTimeoutFactor"));
                            }
                            catch (Exception)
                            {
                                // Do not announce this since default...
                            }
                            try
                            {
                                // The four safety values share one try block and are parsed in
                                // order, so a missing or malformed one stops the rest. If
                                // MaxTemperature is absent, maxStepsizeDeg is already set but both
                                // calibration requirement flags stay false.
                                maxStepsizeDeg = Double.Parse(reader.GetAttribute("MaxDeltaDeg"), System.Globalization.CultureInfo.InvariantCulture);
                                maxTemperature = Double.Parse(reader.GetAttribute("MaxTemperature"), System.Globalization.CultureInfo.InvariantCulture);
                                flagRequireCommutationSearchSuccessGripper = Boolean.Parse(reader.GetAttribute("CalibrationGripperRequired"));
                                flagRequireCommutationSearchSuccessArm = Boolean.Parse(reader.GetAttribute("CalibrationArmRequired"));
                            }
                            catch (Exception)
                            {
                            }
                        }

                        //read joint nodes;
                        for (int i = 0; i < nrOfJoints; i++)
                        {
                            // For element JointK with K below nrOfJoints, fills joints[K];
                            // elements that match no name just pass through. Example: with
                            // NrOfJoints 6, an element "Joint6" is never matched.
                            string jointNodeName = "Joint" + i.ToString();
                            if (reader.Name == jointNodeName)
                            {
                                joints[i].typeOfJoint = JointTypes.servoDrive;

                                string id = reader.GetAttribute("ID");
                                // The node id is cast to a byte and used to index
                                // idToArrayMapping. An ID above 125 makes that indexing throw,
                                // which ends reading and falls back to the defaults below.
                                joints[i].messageID = (byte)Int32.Parse(id);
                                idToArrayMapping[joints[i].messageID] = i;

                                // Min, Max, GearScale and GearZero are required, and a missing or
                                // unparseable value throws into the single-joint fallback. The
                                // invariant culture makes a dot the decimal separator whatever the
                                // system locale.
                                joints[i].Min = double.Parse(reader.GetAttribute("Min"), System.Globalization.CultureInfo.InvariantCulture);
                                joints[i].Max = double.Parse(reader.GetAttribute("Max"), System.Globalization.CultureInfo.InvariantCulture);
                                joints[i].GearScale = double.Parse(reader.GetAttribute("GearScale"), System.Globalization.CultureInfo.InvariantCulture);
                                joints[i].GearZero = double.Parse(reader.GetAttribute("GearZero"), System.Globalization.CultureInfo.InvariantCulture);
                                joints[i].SetPointPosition = 0.0;
                                joints[i].motorEnabled = 0;
                                joints[i].flagPositionLoaded = false;
                                joints[i].flagVoltageEnabled = false;
                                joints[i].status = "not inited";

                                try
                                {
                                    // Current scaling is optional; without it, the joint keeps
                                    // whatever CurrentScale and CurrentZero it already had.
                                    joints[i].CurrentScale = double.Parse(reader.GetAttribute("CurrentScale"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[i].CurrentZero = double.Parse(reader.GetAttribute("CurrentZero"), System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }

                reader.Close();

                log.InfoFormat("Robot ini file for CANopen read");
            }

            catch (Exception ex)
            {
                // Any failure while reading replaces the whole configuration, including joints
                // already read, with one joint at node 7 and limits of ±130000. busType and
                // baudrateStr keep whatever had been read before the failure.
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", ex.Message);

                //inits for one joint
                nrOfJoints = 1;

                nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;

                // create variables on heap - one more joint for later inits here...
                joints = new JointData[nrOfJoints + 1 + 5];
                jointFilter = new FilterAverage[nrOfJoints + 1 + 5];

                // Only the fallback gives slot 0 a filter here; Connect builds filters for all
                // modules anyway.
                jointFilter[0] = new FilterAverage(50);

                joints[0].messageID = 7; // Node-Id for joint 1
                idToArrayMapping[joints[0].messageID] = 0;
                joints[0].Min = -130000;
                joints[0].Max = 130000;
                joints[0].GearScale = 1.0;
                joints[0].GearZero = 0.0;
                joints[0].SetPointPosition = 0.0;
                joints[0].motorEnabled = 0;
                joints[0].flagPositionLoaded = false;
                joints[0].flagVoltageEnabled = false;
                joints[0].status = "not inited";
            }

            // setup hardware interface
            try
            {
                if (busType == "PCANUSB")
                {
                    hwInterface = new HardwareInterfacePeakCAN();
                    // This delegate is how received frames reach CallbackDataReceived, and so how
                    // joint records get updated.
                    HardwareInterface.ReceiveCallbackHandler rc = new HardwareInterface.ReceiveCallbackHandler(CallbackDataReceived);
                    hwInterface.myReceiveCallback = rc;

                    // The baud rate is applied through the static HardwareInterface.instance
                    // rather than through hwInterface.
                    HardwareInterface.instance.SetBaudRate(baudrateStr);
                }
                log.InfoFormat("Hardware Interface created");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not create hardware interface PCAN! ({0})", ex.Message);
            }
        }

        // ---------------------------
        // InitTool
        // ---------------------------
        public override void InitTool()
        {
            // Without a tool link, nrOfGripperJoints stays as it is, and the gripper branches
            // elsewhere are skipped while it is 0.
            if (toolLink == null) return;

            // Only a bus-attached tool becomes a module here; any other protocol leaves the
            // gripper count unchanged.
            if (toolLink.Protocol == "bus") // CANopen Schunk module!
            {
                nrOfGripperJoints = 1;
                nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;

                // With one gripper, the index is nrOfJoints, the first extra slot Init allocated.
                // Example: 6 arm joints put the gripper at joints[6]. InitDIOModules places I/O
                // modules after this slot, so this method must run before them.
                int index = nrOfJoints + nrOfGripperJoints - 1;

                joints[index].typeOfJoint = JointTypes.servoDrive;

                joints[index].GearScale = toolLink.gearScale;
                joints[index].GearZero = toolLink.gearZero;
                joints[index].CurrentScale = toolLink.currentScale;
                joints[index].CurrentZero = toolLink.currentZero;

                joints[index].messageID = (byte)toolLink.id;
                // Registers the node id so that CallbackDataReceived routes the gripper's PDO and
                // SDO replies to this slot.
                idToArrayMapping[toolLink.id] = index;

                joints[index].Min = toolLink.motionMin;
                joints[index].Max = toolLink.motionMax;

                // Position and set point are seeded from the tool link's current and desired
                // state.
                joints[index].Position = toolLink.CurrentState;
                joints[index].SetPointPosition = toolLink.DesiredState;

                // A 50-stage filter for the gripper; Connect replaces it with one of
                // filterStagesCount stages.
                jointFilter[index] = new FilterAverage(50);

                log.InfoFormat("Added Gripper joint to the CANopen bus on ID {0}", toolLink.id);
            }
        }


        // ---------------------------
        // InitFTSensor
        // ---------------------------
        public override void InitFTSensor(String type, double distTZ, double offsetRZ, string fn, int operationTime, double scaleTrans, double scaleRot)
        {
            ftSensor = new FTSensor_SchunkFTL115();
            // The file name is appended directly to the data directory string, so that string must
            // already end with a separator.
            string fileName = Blackboard.instance.stringDataDirectory + fn;
            ftSensor.Init(type, distTZ, offsetRZ, fileName, operationTime, scaleTrans, scaleRot);
        }


        // ---------------------------
        // InitDIOModules
        // ---------------------------
        public override void InitDIOModules(int id)
        {
            // At most five I/O modules fit, matching the five spare slots Init allocates after the
            // gripper slot.
            if (nrOfDIOModules == 5)
            {
                log.ErrorFormat("Cannot add more then 5 DIO modules!");
                return;
            }

            nrOfDIOModules++;
            nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;

            // The new module takes the last slot of the enlarged range. Example: 6 arm joints, a
            // gripper and a second I/O module give nrOfAllModules 9 and slot 8.
            joints[nrOfAllModules - 1].typeOfJoint = JointTypes.digitalInOut;
            joints[nrOfAllModules - 1].messageID = (byte)id;
            idToArrayMapping[id] = nrOfAllModules - 1;

            log.InfoFormat("Added DIO module nr. {0} on ID {1}", nrOfDIOModules, id);

        }

        // ---------------------------
        // Connect
        // ---------------------------
        public override void Connect()
        {
            try
            {
                // clear joint info, wait for new data
                // cleanup - reset all

                flagAllMotorsEnabled = false;
                // Clears every module's status and enable mark and rebuilds its filter, so
                // readings and averaged set points from an earlier session are discarded; statuses
                // fill in again as replies arrive.
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    joints[i].flagPositionLoaded = false;
                    joints[i].motorEnabled = 0;
                    joints[i].status = "";
                    jointFilter[i] = new FilterAverage(filterStagesCount);
                }

                flagInitedforPosition = false;

                // open can port
                HardwareInterface.Instance.Connect();
                // Gives the interface 200 ms to come up before the first requests are sent.
                waitMS(200);

                log.InfoFormat("CANopen interface init'd");

                // ask for further device info / reset device
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    // Device information is requested from every module, I/O modules included; the
                    // later steps address only arm and gripper modules.
                    int temp = joints[i].messageID;
                    sdo.RequestDeviceInformation( temp);
                }

                //send schunk-specific information
                SchunkPrepareModules();

                // Each call takes roughly 370 ms of sleeps: two NMT commands at 50 ms plus 100 ms
                // each, 20 ms in IncreaseStatus and 50 ms more. A 6-joint arm with a gripper
                // therefore blocks here for about 2.6 s.
                for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                {
                    int temp = joints[i].messageID;
                    InitJointForInterpolatedPositionMode(temp);
                }

                // Set only when every module went through the setup without an exception;
                // otherwise ResetError repeats it.
                flagInitedforPosition = true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CANopen interface: connect failed ({0})", ex.Message);
            }
        }

        public override void Disconnect(bool bJoin)
        {
            // bJoin is not used; only the shared interface is closed.
            if (HardwareInterface.Instance != null)
                HardwareInterface.Instance.Disconnect();
        }


        public override bool GetConnectionStatus()
        {
            if ((HardwareInterface.instance != null) && HardwareInterface.Instance.connected)
                return true;
            else
                return false;
        }

        /// <summary>
        /// SchunkPrepareModules
        /// </summary>
        private void SchunkPrepareModules()
        {
            // The 5 ms wait between modules paces the SDOs on the bus.
            for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
            {
                sdo.SendSDO(joints[i].messageID, "set_Schunk_Timeout", timeOutCnt);
                System.Threading.Thread.Sleep(5);
            }

            if (nrOfGripperJoints > 0)
            {
                // The maximum current goes only to the gripper slot. In this class,
                // nrOfGripperJoints is raised only by InitTool after it has checked toolLink, so
                // toolLink is set here.
                sdo.SendSDO(joints[nrOfJoints + nrOfGripperJoints - 1].messageID, "set_current_max", toolLink.maxCurrentmA);
                System.Threading.Thread.Sleep(5);
            }

            log.InfoFormat("Preparing Schunk Modules: timeout {0}, gripper max current {1} mA", timeOutCnt, (toolLink != null) ? toolLink.maxCurrentmA.ToString() : "-");
        }

        /// <summary>
        /// SchunkGetCommutationInfo
        /// </summary>
        /// <param name="nr"></param>
        private void SchunkGetCommutationInfo(int nr)
        {
            // get data
            if ((nr > 0) && (nr <= (nrOfJoints + nrOfGripperJoints)))
            {
                // Called from SetJoints with nr rising from 0 to 16, one step per call. Step nr
                // records the reply to the request made at step nr-1 for joints[nr-1], then asks
                // joints[nr] for its extended status. Example with 7 modules: steps 1..7 record
                // modules 0..6, steps 8..14 do nothing, step 15 logs the summary and step 16 acts
                // on it.
                commutationSearchSuccessfull[nr - 1] = false;

                // 0 means not verified and 2 or 3 means verified. 255 is the marker set before the
                // request, so finding it still there means no reply came. Any other value leaves
                // the slot unsuccessful with its earlier text.
                if (sdo.tmpSchunkExtendedStatus == 0) commutationSearchResult[nr - 1] = "ERROR: position not verified";
                else if ((sdo.tmpSchunkExtendedStatus == 2) || (sdo.tmpSchunkExtendedStatus == 3))
                {
                    commutationSearchResult[nr - 1] = "posiion verified";
                    commutationSearchSuccessfull[nr - 1] = true;
                }
                else if (sdo.tmpSchunkExtendedStatus == 255) commutationSearchResult[nr - 1] = "no information available";
            }

            // get next data
            if (nr < (nrOfJoints + nrOfGripperJoints))
            {
                // Preset so that a missing reply shows up as 255 on the next step.
                sdo.tmpSchunkExtendedStatus = 255;
                sdo.SendSDO(joints[nr].messageID, "get_Schunk_ExtendedStatus");
            }

            if (nr == 15)
            {
                log.Info("Requesting Schunk commutation information:");

                // The arm result is true only if every arm slot verified. With no gripper, the
                // gripper loop is empty and its result stays true.
                Boolean tmp = true;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    if (!commutationSearchSuccessfull[i]) tmp = false;
                    log.InfoFormat("Joint {0}: {1}", i, commutationSearchResult[i]);
                }

                flagCommutationSearchSuccessfullArm = tmp;

                tmp = true;

                for (int i = nrOfJoints; i < (nrOfJoints + nrOfGripperJoints); i++)
                {
                    if (!commutationSearchSuccessfull[i]) tmp = false;
                    log.InfoFormat("Gripper {0}: {1}", i, commutationSearchResult[i]);
                }

                flagCommutationSearchSuccessfullGripper = tmp;
            }

            // check for errors
            if (nr == 16)
            {
                // Each failing combination is logged. Motors are disabled and an error window is
                // shown only when the Safety element required calibration for the failing part;
                // when both parts fail, either requirement flag is enough.
                if (flagCommutationSearchSuccessfullArm && flagCommutationSearchSuccessfullGripper) log.Info("All joints are in pseudo-absolute-position");
                else if (!flagCommutationSearchSuccessfullArm && !flagCommutationSearchSuccessfullGripper)
                {
                    string message = "Arm and gripper not in pseudo-absolute-position, please do a calibration and referencing.";

                    if (flagRequireCommutationSearchSuccessArm || flagRequireCommutationSearchSuccessGripper)
                    {
                        this.EnableMotor(false);
                        ComCentral.instance.ShowGenericErrorWindow("Calibration Error", message);
                    }

                    log.Error(message);

                }
                else if ((!flagCommutationSearchSuccessfullArm) && flagCommutationSearchSuccessfullGripper)
                {
                    string message = "Arm not in pseudo-absolute-position, please do a calibration.";

                    if (flagRequireCommutationSearchSuccessArm)
                    {
                        this.EnableMotor(false);
                        ComCentral.instance.ShowGenericErrorWindow("Calibration Error", message);
                    }

                    log.Error(message);
                }
                else if (flagCommutationSearchSuccessfullArm && (!flagCommutationSearchSuccessfullGripper))
                {
                    string message = "Gripper not in pseudo-absolute-position, please reference.";

                    if (flagRequireCommutationSearchSuccessGripper)
                    {
                        this.EnableMotor(false);
                        ComCentral.instance.ShowGenericErrorWindow("Calibration Error", message);
                    }

                    log.Error(message);
                }

            }
        }

        // ---------------------------
        // ReferenceGripper
        // ---------------------------
        public override void ReferenceGripper()
        {
            if (nrOfGripperJoints > 0)
            {

                // The gripper must already be in "operation_enabled". Homing mode is then
                // selected, and all motors are disabled through EnableMotor(false).
                string state = joints[nrOfJoints + nrOfGripperJoints - 1].status;
                if (state == "operation_enabled")
                {
                    log.Info("Gripper: starting reference motion");
                    sdo.SendSDO(joints[nrOfJoints + nrOfGripperJoints - 1].messageID, "operation_mode_homing");
                    // Cleared so that the next ResetError puts every module back into interpolated
                    // position mode after homing.
                    this.flagInitedforPosition = false;
                    this.EnableMotor(false);
                }
                else log.Info("Cannot reference gripper: not enabled");
            }
        }

        // ---------------------------
        // ResetError
        // ---------------------------
        public override void ResetError()
        {
            // has to be packed in some "InitJoints" function
            try
            {
                // Runs the NMT and mode setup again if Connect did not finish it or
                // ReferenceGripper cleared it.
                if (!flagInitedforPosition)
                {
                    // too slow here - do each one when waiting... - problem is with usb connection PCAN
                    for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                    {
                        int temp = joints[i].messageID;
                        InitJointForInterpolatedPositionMode(temp);
                    }
                    flagInitedforPosition = true;
                }

                bool flagAllAreInStateReadyToSwitchOn = true;


                // first bring all joints to the same status
                for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                {
                    // Brings each module to "ready_to_switch_on", the state EnableMotor requires.
                    // A module in "switched_on" or "operation_enabled" is stepped down; from any
                    // other status, IncreaseStatus steps it up one level. Each pass waits and then
                    // re-reads joints[i].status, which the receive callback updates.
                    if (!(joints[i].status == "ready_to_switch_on"))
                    {
                        flagAllAreInStateReadyToSwitchOn = false;
                        int joint = joints[i].messageID;
                        string targetState = "ready_to_switch_on";
                        string stateAct = joints[i].status;

                        // cnt is raised after each attempt and then checked against cntmax, so a
                        // module gets eight attempts. After the eighth, the method returns,
                        // skipping later modules, the temperature request and the I/O reset.
                        int cnt = 0, cntmax = 7;
                        while (stateAct != targetState)
                        {
                            if ((stateAct == "switched_on") || (stateAct == "operation_enabled"))
                            {
                                sdo.SendSDO(joint, "control_2_prepareswitchon");
                                System.Threading.Thread.Sleep(20);
                                sdo.SendSDO(joint, "get_statusword");
                            }
                            else
                                IncreaseStatus(joint);
                            System.Threading.Thread.Sleep(10);
                            stateAct = joints[i].status;
                            cnt++;
                            if (cnt > cntmax)
                            {
                                log.ErrorFormat("Could not set joint {0} into mode {1}. Current State: {2}", i, targetState, stateAct);
                                return;
                            }
                        }
                    }
                }

                if (flagAllAreInStateReadyToSwitchOn) log.InfoFormat("Joints already in state \"ready to switch on\"");

                RequestTemperatureAllJoints();

                // I/O modules are reset and enabled only after all drives have reached the target
                // state.
                ResetandEnableRailDIO();
            }

            catch (Exception ex)
            {
                log.ErrorFormat("Could not reset: {0}", ex.Message);
            }
        }

        // --------------------------------------
        // ResetandEnableRailDIO
        // --------------------------------------
        public void ResetandEnableRailDIO()
        {
            for (int i = 0; i < nrOfDIOModules; i++)
            {
                // Frames go straight to the module's node id without the SDO class: two data
                // bytes, the first 1 and the second 6, then 9, as labelled, with 1 ms between the
                // two frames.
                int CANid = joints[nrOfJoints + nrOfGripperJoints + i].messageID;
                byte[] dataArr = new byte[8];
                dataArr[0] = 1;
                dataArr[1] = 6; //reset
                HardwareInterface.Instance.WriteCAN(CANid, dataArr, 2, false);
                System.Threading.Thread.Sleep(1);
                dataArr[0] = 1;
                dataArr[1] = 9; //enable
                HardwareInterface.Instance.WriteCAN(CANid, dataArr, 2, false);
                System.Threading.Thread.Sleep(1);
            }
        }

        // --------------------------------------
        // GetValuesFromCANRailDIO
        // --------------------------------------
        private void GetValuesFromCANRailDIO(int moduleNr)
        {
            // moduleNr counts from 0 within the I/O modules; its slot comes after the arm and
            // gripper slots.
            int jointNr = nrOfJoints + nrOfGripperJoints + moduleNr;

            // The input report is looked up under the module's id plus one, using the last frame
            // the interface stored for that id.
            int CANid = joints[jointNr].messageID + 1;

            byte[] data = new byte[8];

            int dataLength = 0;
            long time = 0;

            HardwareInterface.Instance.GetLastMessage(CANid, ref data, ref dataLength, ref time);

            // DateTime ticks are 100 ns, so 1,000,000 ticks is 0.1 s; this assumes the stored
            // frame time uses the same tick count. A module without a frame for longer than that
            // is marked "dead", and its DIn keeps the last value.
            long timeDelta = System.DateTime.Now.Ticks - time;

            if (timeDelta > 1000000) // 0.1s
            {
                joints[jointNr].status = "dead";
                joints[jointNr].errorCode = 0x0200;
                return;
            }

            // Byte 0 is taken as the module's error code, with 0 meaning online, and byte 7 as its
            // input bits.
            byte tmp1 = data[0];

            joints[jointNr].errorCode = tmp1;
            if (tmp1 == 0) joints[jointNr].status = "online";
            else joints[jointNr].status = "error: " + tmp1.ToString();

            byte tmp7 = data[7];

            joints[jointNr].DIn = tmp7;

        }

        // ---------------------------
        // GetRailDIOStatus
        // ---------------------------
        public override int GetRailDIOStatus(int moduleNr, ref string status, ref bool[] dIn)
        {
            // Returns -1 for a module number past the registered I/O modules, leaving status and
            // dIn untouched; otherwise returns 0.
            if (moduleNr >= nrOfDIOModules) return -1;

            int jointNr = nrOfJoints + nrOfGripperJoints + moduleNr;

            status = joints[jointNr].status;

            // Bits 0 to 6 of the stored input byte map to dIn[0] to dIn[6]; bit 7 is ignored, and
            // dIn needs at least seven elements. Example: DIn 0x05 sets dIn[0] and dIn[2] true and
            // the rest false.
            if ((joints[jointNr].DIn & 0x01) > 0) dIn[0] = true; else dIn[0] = false;
            if ((joints[jointNr].DIn & 0x02) > 0) dIn[1] = true; else dIn[1] = false;
            if ((joints[jointNr].DIn & 0x04) > 0) dIn[2] = true; else dIn[2] = false;
            if ((joints[jointNr].DIn & 0x08) > 0) dIn[3] = true; else dIn[3] = false;
            if ((joints[jointNr].DIn & 0x10) > 0) dIn[4] = true; else dIn[4] = false;
            if ((joints[jointNr].DIn & 0x20) > 0) dIn[5] = true; else dIn[5] = false;
            if ((joints[jointNr].DIn & 0x40) > 0) dIn[6] = true; else dIn[6] = false;

            return 0;
        }


        // ---------------------------
        // EnableMotor
        // ---------------------------
        public override void EnableMotor(bool enable)
        {
            log.DebugFormat("Enable: {0}", enable);

            if (enable)
            {
                // Declared outside the try so that the catch can name the module that failed.
                int i = 0;
                int joint = 0;

                try
                {
                    //preload current axis positions to avoid stepsize error

                    RobotState robotState = new RobotState(); //empty set
                    // The measured positions become the set points for the SetJoints calls below,
                    // so enabling does not command a move. SetJoints takes the gripper target from
                    // toolLink.hwPosition, not from gripperState.
                    for (i = 0; i < nrOfJoints; i++)
                        robotState.axis[i] = joints[i].Position;

                    robotState.gripperState = joints[nrOfJoints + nrOfGripperJoints - 1].Position;

                    // Modules are enabled one at a time in slot order, each in two steps: switch
                    // on, then enable, with 7 ms waits. Each step first checks the status produced
                    // by the previous statusword reply; on a mismatch the method returns at once,
                    // leaving earlier modules switched on or enabled.
                    for (i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                    {
                        joint = joints[i].messageID;

                        // send SDOs to controllers in the correct order ("ready_to_switch_on","operation_enabled")
                        if (joints[i].status == "ready_to_switch_on")
                        {
                            sdo.SendSDO(joint, "control_3_switchon");
                            System.Threading.Thread.Sleep(7);
                            sdo.SendSDO(joint, "get_statusword");
                            System.Threading.Thread.Sleep(7);
                        }
                        else
                        {
                            log.ErrorFormat("Enable: Joint {0} not ready to change to status switched_on ({1})", i, joints[i].status);
                            return;
                        }

                        // SetJoints sends the preloaded positions between the steps. If it finds
                        // too large a step, it disables all motors and throws; the catch below
                        // logs this, and the remaining modules are not enabled.
                        SetJoints(robotState); //in between reset current position, avoid overshoot

                        if (joints[i].status == "switched_on")
                        {
                            sdo.SendSDO(joint, "control_4_enable");
                            System.Threading.Thread.Sleep(7);
                            sdo.SendSDO(joint, "get_statusword");
                            System.Threading.Thread.Sleep(7);
                        }
                        else
                        {
                            log.ErrorFormat("Enable: Joint {0} not ready to change to status switched_on ({1})", i, joints[i].status);
                            return;
                        }

                        SetJoints(robotState); //in between reset current position, avoid overshoot

                        //trust-based outcome on flag
                        joints[i].motorEnabled = 1;
                    }

                    // Reached only when every arm and gripper module passed both steps. This time
                    // starts the delay of at least 8 s before SetJoints begins the commutation
                    // check.
                    flagAllMotorsEnabled = true;
                    lastEnableTime = System.DateTime.Now; //for commutation search feedback

                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not enable joint {0}, status {1}: {2}", i, joints[i].status, ex.Message);
                }
            }
            else
            {
                // Sends "control_2_prepareswitchon" to each arm and gripper module without
                // waiting, and clears the enable marks straight away rather than after a status
                // reply.
                flagAllMotorsEnabled = false;

                for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                {
                    sdo.SendSDO(joints[i].messageID, "control_2_prepareswitchon");
                    joints[i].motorEnabled = 0;
                }
            }
        }


        // ---------------------------
        // GetMotorEnabled
        // ---------------------------
        public override bool GetMotorEnabled()
        {
            // True only when joints were configured and every arm and gripper slot is marked
            // enabled; I/O modules do not count. Example: with 6 joints and a gripper, a 0 in slot
            // 6 makes the result false.
            bool motEnabled = true;

            // check if data has been loaded
            if (nrOfJoints == 0)
                motEnabled = false;

            for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                if (joints[i].motorEnabled != 1)
                    motEnabled = false;

            return motEnabled;
        }

        // --------------------------------------
        // GetJoints
        // --------------------------------------
        public override void GetJoints(ref double[] jointValues)
        {
            try
            {
                // jointValues needs nrOfJoints entries. A shorter array throws and the error is
                // logged, with the entries before the end already written.
                for (int i = 0; i < nrOfJoints; i++)
                {
                    jointValues[i] = joints[i].Position;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CANopen GetJoints: {0}", e.Message);
            }
        }

        // --------------------------------------
        // GetGripperPos
        // --------------------------------------
        public override void GetGripperPos(ref double[] gripperValues)
        {
            try
            {
                // The gripper value is left unchanged when no gripper is configured.
                if (nrOfGripperJoints > 0) gripperValues[0] = joints[nrOfJoints + nrOfGripperJoints - 1].Position;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CANopen GetGripperPos: {0}", e.Message);
            }
        }

        // --------------------------------------
        // GetDigitalInputsRail
        // --------------------------------------
        public override void GetDigitalInputsRail(ref bool[] din)
        {
            // The first three I/O modules map bits 0..6 of their inputs to din[20..26],
            // din[30..36] and din[40..46]. Modules four and five are not mapped, and din needs 47
            // entries when three modules exist. Example: a first module with DIn 0x41 sets din[20]
            // and din[26].
            if (nrOfDIOModules > 0)
            {
                int jointNr = nrOfJoints + nrOfGripperJoints;
                
                int dinSchunk = joints[jointNr].DIn; //20..26

                if ((dinSchunk & 0x01) != 0) din[20] = true; else din[20] = false;
                if ((dinSchunk & 0x02) != 0) din[21] = true; else din[21] = false;
                if ((dinSchunk & 0x04) != 0) din[22] = true; else din[22] = false;
                if ((dinSchunk & 0x08) != 0) din[23] = true; else din[23] = false;
                if ((dinSchunk & 0x10) != 0) din[24] = true; else din[24] = false;
                if ((dinSchunk & 0x20) != 0) din[25] = true; else din[25] = false;
                if ((dinSchunk & 0x40) != 0) din[26] = true; else din[26] = false;
            }

            if (nrOfDIOModules > 1)
            {
                int jointNr = nrOfJoints + nrOfGripperJoints + 1;

                int dinSchunk = joints[jointNr].DIn; //30..36

                if ((dinSchunk & 0x01) != 0) din[30] = true; else din[30] = false;
                if ((dinSchunk & 0x02) != 0) din[31] = true; else din[31] = false;
                if ((dinSchunk & 0x04) != 0) din[32] = true; else din[32] = false;
                if ((dinSchunk & 0x08) != 0) din[33] = true; else din[33] = false;
                if ((dinSchunk & 0x10) != 0) din[34] = true; else din[34] = false;
                if ((dinSchunk & 0x20) != 0) din[35] = true; else din[35] = false;
                if ((dinSchunk & 0x40) != 0) din[36] = true; else din[36] = false;
            }

            if (nrOfDIOModules > 2)
            {
                int jointNr = nrOfJoints + nrOfGripperJoints + 2;

                int dinSchunk = joints[jointNr].DIn; //40..46

                if ((dinSchunk & 0x01) != 0) din[40] = true; else din[40] = false;
                if ((dinSchunk & 0x02) != 0) din[41] = true; else din[41] = false;
                if ((dinSchunk & 0x04) != 0) din[42] = true; else din[42] = false;
                if ((dinSchunk & 0x08) != 0) din[43] = true; else din[43] = false;
                if ((dinSchunk & 0x10) != 0) din[44] = true; else din[44] = false;
                if ((dinSchunk & 0x20) != 0) din[45] = true; else din[45] = false;
                if ((dinSchunk & 0x40) != 0) din[46] = true; else din[46] = false;
            }
        }

        // --------------------------------------
        // SetJoints
        // --------------------------------------
        public override void SetJoints(RobotState rs)
        {
            int joint = 0;
            double rad = 0.0;
            double delta = 0.0;

            // fast and dirty
            slowCnt++;
            if (slowCnt > 100)
            {
                slowCnt = 0;
                if (slowCntID < (nrOfJoints + nrOfGripperJoints))
                {
                    joint = joints[slowCntID].messageID;
                    sdo.RequestTemperatureSingle(joint);
                    slowCntID++;
                }
                else
                    slowCntID = 0;
            }

            // set temporary set point to actual position for stepsize safety
            flagAllMotorsEnabled = true;
            // flagAllMotorsEnabled is set true, then cleared for any module not in
            // "operation_enabled", so it reflects the statuses seen in this call. Because the flag
            // is tested inside the loop, a module that is not enabled also suspends the stepsize
            // check for the modules after it.
            for (int i = 0; i < nrOfJoints; i++)
            {
                joint = joints[i].messageID;
                rad = rs.axis[i];
                // Set points are clamped to the joint's Min..Max before the stepsize test.
                // Example: Min -90, Max 90, commanded 95 with Position 88 gives set point 90 and
                // delta 2.
                if (rad > joints[i].Max) rad = joints[i].Max;
                if (rad < joints[i].Min) rad = joints[i].Min;
                joints[i].SetPointPosition = rad;

                if (joints[i].status != "operation_enabled")
                {
                    joints[i].motorEnabled = 0;
                    flagAllMotorsEnabled = false;
                }
                // stepsize safety
                delta = Math.Abs(joints[i].SetPointPosition - joints[i].Position);
                // Compares the clamped set point with the last reported Position.
                // EnableMotor(false) runs before the throw, so the caller gets an exception with
                // motors already disabled, and nothing is sent in this call.
                if (flagAllMotorsEnabled && delta > maxStepsizeDeg)
                {
                    log.ErrorFormat("Stepsize max (set in robot xml file) violated for joint {0}: {1:#} m°. Disabling motors...", i, delta);
                    EnableMotor(false);
                    throw new Exception("Stepsize too big!");
                }
            }

            if (nrOfGripperJoints > 0)
            {
                int gripperIndex = nrOfJoints + nrOfGripperJoints - 1;

                joint = joints[gripperIndex].messageID;
                // The gripper target comes from toolLink.hwPosition and is only clamped, with no
                // stepsize test.
                rad = toolLink.hwPosition;

                if (rad > joints[gripperIndex].Max) rad = joints[gripperIndex].Max;
                if (rad < joints[gripperIndex].Min) rad = joints[gripperIndex].Min;

                joints[gripperIndex].SetPointPosition = rad;

                if (joints[gripperIndex].status != "operation_enabled")
                {
                    joints[gripperIndex].motorEnabled = 0;
                    flagAllMotorsEnabled = false;
                }
            }

            // real transfer
            if (GetConnectionStatus())
            {
                if (flagStopTransmission) return;
                // When any module is not enabled, every arm and gripper set point is replaced by
                // the measured position, so the PDOs below hold the modules where they stand.
                if (!flagAllMotorsEnabled)
                    for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
                    {
                        joints[i].SetPointPosition = joints[i].Position;
                    }

                try
                {
                    // send join motion
                    for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                    {
                        joint = joints[i].messageID;

                        // calculate position - rad to [1000*deg]
                        rad = joints[i].SetPointPosition * joints[i].GearScale + joints[i].GearZero;
                        // Converts to the drive's units: set point times GearScale plus GearZero,
                        // then times 1000, truncated toward zero. Example: set point 10.0,
                        // GearScale 2.0, GearZero 0.5 gives 20.5 and then 20500, which is averaged
                        // with earlier values in the module's filter before sending.
                        rad = Deg2mDeg(rad); //Schunk standardized!

                        pdo.SendPosPDO(joint, (int)jointFilter[i].GetNewAverage(rad));
                    }
                    //trigger
                    SendSync();

                    // digital IO to outside world
                    for (int i = nrOfJoints + nrOfGripperJoints; i < nrOfJoints + nrOfGripperJoints + nrOfDIOModules; i++)
                    {
                        // get values
                        GetValuesFromCANRailDIO(i - (nrOfJoints + nrOfGripperJoints));

                        // set values
                        joint = joints[i].messageID;
                        // Each I/O module's last input frame is read first; then its output byte
                        // from dOutSollRail, indexed from 0 within the I/O modules, is sent.
                        pdo.SendDIOPDO(joint, dOutSollRail[i - (nrOfJoints + nrOfGripperJoints)]);
                    }

                    // force torque sensor
                    if (ftSensor != null)
                    {
                        // The values read now are scaled and published, and the next reading is
                        // requested after them.
                        double[] ftValues = new double[6];
                        ftSensor.GetFTValues(ref ftValues);
                        ftSensor.ScaleFTValues(ref ftValues);
                        ftSensor.RequestFTValues();
                        Blackboard.instance.SetJogValuesFTSensor(ftValues);
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("in SetJoints: {0}", e.Message);
                }


                //Test this every once in a while - first row
                if (flagSchunkCommutationTested > 0)
                {
                    //force the system to wait until all joints are enabled (at least for slow connections)
                    if ((System.DateTime.Now - lastEnableTime).TotalMilliseconds > (1000.0 * 8 + (17 - flagSchunkCommutationTested) * 100))
                    {
                        // Step k runs only once 8000 + k*100 ms have passed since lastEnableTime,
                        // one step per SetJoints call. Example: step 0 needs 8.0 s and step 16
                        // needs 9.6 s, so the calibration verdict comes no sooner than 9.6 s after
                        // enabling.
                        SchunkGetCommutationInfo(17 - flagSchunkCommutationTested);
                        flagSchunkCommutationTested--;
                    }
                }

            } // end connection
        }

        // --------------------------------------
        // SetRailIO
        // --------------------------------------
        public override void SetRailIO(int moduleNr, int which, bool state)
        {
            // Outputs change only while connected and with all arm and gripper modules enabled;
            // otherwise the request is dropped, not stored.
            if (!GetConnectionStatus()) return;
            if (!GetMotorEnabled()) return;
            int index = nrOfJoints + nrOfGripperJoints + moduleNr;
            int status = joints[index].errorCode;//OK

            // A non-zero error code is reported only after the commutation sequence has finished,
            // so readings taken soon after enabling do not raise it.
            if (status != 0 && flagSchunkCommutationTested == 0) DataTypes.ComCentral.instance.SetErrorRailDIONotActive();

            // digital IO rail
            switch (which)
            {
                // which selects one bit from 0 to 6. Setting ORs it in; clearing ANDs with its
                // complement in the low byte. Example: 0x05 with which 1 set gives 0x07, and with
                // which 0 cleared gives 0x04. Any other value of which leaves the byte unchanged.
                case 0:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 1);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xFE);
                    break;
                case 1:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 2);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xFD);
                    break;
                case 2:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 4);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xFB);
                    break;
                case 3:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 8);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xF7);
                    break;
                case 4:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 16);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xEF);
                    break;
                case 5:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 32);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xDF);
                    break;
                case 6:
                    if (state) dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] | 64);
                    else dOutSollRail[moduleNr] = (dOutSollRail[moduleNr] & 0xBF);
                    break; // on Schunk DIO-Unit only max 7 possible outputs.
            }
        }

        // --------------------------------------
        // GetTemperature
        // --------------------------------------
        public override void GetTemperature(ref double[] jointTemp)
        {
            // Starting at 0 means negative readings never count. The error goes to ComCentral on
            // every call while the hottest module stays above maxTemperature.
            double maxTemp = 0.0;

            for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
            {
                // jointTemp needs an entry for each arm and gripper module; temperatures are
                // requested in SetJoints and ResetError.
                jointTemp[i] = joints[i].temperature;
                if (joints[i].temperature > maxTemp) maxTemp = joints[i].temperature;
            }

            if (maxTemp > maxTemperature) DataTypes.ComCentral.instance.SetErrorModuleTemperatureTooHigh(maxTemp);
        }

        // --------------------------------------
        // GetCurrent
        // --------------------------------------
        public override void GetCurrent(ref double[] currentValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
                {
                    // currentValues needs an entry for each arm and gripper module; a shorter
                    // array throws and is logged after the earlier entries are written.
                    currentValues[i] = joints[i].Current;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        // ---------------------------
        // GetErrorShort
        // ---------------------------
        public override string GetErrorShort()
        {
            // Both argument-free GetError variants call the ref version and keep one output each:
            // the short form here, the long form below. The two differ only when disconnected.
            string ec = "";
            string ecs = "";

            GetError(ref ec, ref ecs);

            return ecs;
        }

        // ---------------------------
        // GetError
        // ---------------------------
        public override string GetError()
        {
            string ec = "";
            string ecs = "";

            GetError(ref ec, ref ecs);

            return ec;
        }


        // ---------------------------
        // GetError
        // ---------------------------
        public override void GetError(ref string ec, ref string ecs)
        {
            string ec1 = "";
            string jointState = "";
            string error = "";

            if (HardwareInterface.Instance != null && HardwareInterface.instance.connected)
            {
                // ec1 starts at the highest state and is lowered as the modules are walked. The
                // first module not in "operation_enabled" sets ec1 to its own status; after that,
                // only "switched_on" and "ready_to_switch_on" are tracked, and any other ec1
                // becomes "fault" at the next module. Examples: [operation_enabled, switched_on]
                // gives "switched_on", and [switch_on_disabled, operation_enabled] gives "fault".
                ec1 = "operation_enabled";

                for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
                {
                    jointState = joints[i].status;
                    if (jointState == "") jointState = "not inited";

                    if (ec1 == "operation_enabled")
                    {
                        if (jointState != "operation_enabled") ec1 = jointState;
                    }
                    else if (ec1 == "switched_on")
                    {
                        if ((jointState != "operation_enabled") && (jointState != "switched_on")) ec1 = jointState;
                    }
                    else if (ec1 == "ready_to_switch_on")
                    {
                        if ((jointState != "operation_enabled") && (jointState != "switched_on") && (jointState != "ready_to_switch_on"))
                            ec1 = "fault";
                    }
                    else ec1 = "fault";
                }
                error = ec1;
            }
            else
            {
                ec1 = "not connected";
                error = "Not Connected";
            }

            // Error Controller (ec) and Error Controller Short (ecs)
            ec = ec1;
            ecs = error;
        }

        // --------------------------------------
        // SetToZeroPos
        // --------------------------------------
        public override void SetToZeroPos(int joint)
        {
            // Only a call with 0 starts homing, and any other value returns at once; the joints
            // are then chosen through the dialogs below.
            if (joint != 0) return;

            string mymessage = "Homing changes the joint zero positions. The robot has to stand in upright position.";

            mymessage += System.Environment.NewLine;
            mymessage += System.Environment.NewLine;
            mymessage += "Do you want to proceed?";
            if (MessageBox.Show(mymessage, "Homing", MessageBoxButtons.YesNo) == DialogResult.No) return;

            bool singleMotor = false;

            // Yes homes every arm joint, No asks about each joint in turn, and Cancel aborts.
            DialogResult allJointsAnswer = MessageBox.Show("Homing for all joints?", "Homing", MessageBoxButtons.YesNoCancel);
            if (allJointsAnswer == DialogResult.Yes)
            {
                singleMotor = false;

                log.Info("Homing for all joints");
            }
            else if (allJointsAnswer == DialogResult.No)
            {
                singleMotor = true;

                log.Info("Homing for selected joints:");
            }
            else {
                log.Info("Abort homing");
                return;
            }

            for (int i = 0; i < nrOfJoints; i++)
            {
                if (singleMotor)
                {
                    mymessage = "Homing joint " + (i + 1) + "?";

                    if (MessageBox.Show(mymessage, "Homing", MessageBoxButtons.YesNo) == DialogResult.No)
                        continue;
                }

                log.DebugFormat("Homing joint {0}...", i);

                // For each joint: homing mode, switch on, start homing, a fixed 1 s wait, then the
                // full interpolated-position setup of about 370 ms. No status reply is checked in
                // between.
                int index = joints[i].messageID;
                sdo.SendSDO(index, "operation_mode_homing");
                waitMS(10);

                sdo.SendSDO(index, "control_3_switchon");
                waitMS(10);

                //send homing
                sdo.SendSDO(index, "control_startHoming");
                waitMS(1000); //make sure...

                // back to normal operation:
                InitJointForInterpolatedPositionMode(index);
            }
            log.InfoFormat("... homing done");
        }

        // ---------------------------
        // IncreaseStatus
        // ---------------------------
        public void IncreaseStatus(int CANid)
        {
            // Takes a node id, not a slot index, and ignores ids that are not registered.
            int jointNr = idToArrayMapping[CANid];
            if (jointNr < 0 || jointNr >= joints.Length) return;

            // Moves the module one step along the status ladder: fault gets a fault reset,
            // switch_on_disabled gets prepare switch on, ready_to_switch_on gets switch on, and
            // switched_on gets enable. Any other status, including empty and operation_enabled,
            // also gets a fault reset.
            if (joints[jointNr].status == "fault")
                sdo.SendSDO(CANid, "control_15_faultreset");
            else if (joints[jointNr].status == "switch_on_disabled")
                sdo.SendSDO(CANid, "control_2_prepareswitchon");
            else if (joints[jointNr].status == "ready_to_switch_on")
                sdo.SendSDO(CANid, "control_3_switchon");
            else if (joints[jointNr].status == "switched_on")
                sdo.SendSDO(CANid, "control_4_enable");
            else
                sdo.SendSDO(CANid, "control_15_faultreset");

            // Waits 20 ms for the command to take effect, then requests the statusword. The reply
            // updates the status asynchronously, so callers wait and re-read.
            System.Threading.Thread.Sleep(20);
            sdo.SendSDO(CANid, "get_statusword");
        }

        // --------------------------------------
        // DecreaseStatus
        // --------------------------------------
        public void DecreaseStatus(int joint)
        {
            // Unlike IncreaseStatus, this takes a slot index and looks up the node id. It sends
            // the same switch-on command whatever the current status.
            int index = joints[joint].messageID;

            sdo.SendSDO(index, "control_3_switchon");

            System.Threading.Thread.Sleep(30);
            sdo.SendSDO(index, "get_statusword");
        }

        // --------------------------------------
        // InitJointForInterpolatedPositionMode
        // --------------------------------------
        public void InitJointForInterpolatedPositionMode(int CANid)
        {
            // try to start properly - reset node, get node id, heartbeat?
            // ignore for the moment...
            // set joint to enter at mode interpolated position...
            SendNMT((byte)CANid, "stop"); //stop first else timeout Schunk
            // Stop and start go out as NMT commands, each already followed in SendNMT by a 50 ms
            // wait and a statusword request. Then come one IncreaseStatus step and the switch to
            // interpolated position mode.
            System.Threading.Thread.Sleep(100);
            SendNMT((byte)CANid, "start");
            System.Threading.Thread.Sleep(100);

            IncreaseStatus(CANid);
            System.Threading.Thread.Sleep(50);
            sdo.SendSDO(CANid, "operation_mode_interpolated_position");
        }

        // --------------------------------------
        // SendSync
        // --------------------------------------
        private void SendSync()
        {
            // A SYNC: zero data bytes on COB-ID 0x80, sent after all position PDOs of a cycle so
            // the modules can take their new set points together.
            byte[] dataArr = new byte[8];

            HardwareInterface.Instance.WriteCAN(0x80, dataArr, 0, false);
        }

        // --------------------------------------
        // SendNMT
        // --------------------------------------
        public void SendNMT(byte CANid, string name)
        {
            // NMT frames go to COB-ID 0x00 with the command in byte 0 and the target node in byte
            // 1: 0x01 start, 0x02 stop, 0x81 reset. An unknown name sends nothing but still waits
            // and requests the statusword.
            if (name == "stop")
            {
                byte[] dataArrStop = new byte[2];
                dataArrStop[0] = 0x02;
                dataArrStop[1] = CANid;

                HardwareInterface.Instance.WriteCAN(0x00, dataArrStop, 2, false);
            }
            else if (name == "start")
            {
                byte[] dataArrStart = new byte[2];
                dataArrStart[0] = 0x01;
                dataArrStart[1] = CANid;

                HardwareInterface.Instance.WriteCAN(0x00, dataArrStart, 2, false);
            }

            else if (name == "reset")
            {
                byte[] dataArrReset = new byte[2];
                dataArrReset[0] = 0x81;
                dataArrReset[1] = CANid;

                HardwareInterface.Instance.WriteCAN(0x00, dataArrReset, 2, false);
            }


            System.Threading.Thread.Sleep(50);
            sdo.SendSDO((int)CANid, "get_statusword");
        }

        // --------------------------------------
        // ParseErrorMessage
        // --------------------------------------
        // byte description
        // Byte 0: error code 0 (lsb)
        // Byte 1: error class
        // Byte 2: error code 1 (msb)
        // Byte 3 – 7: Con guration data – manufacturer specific (see Rexroth Eclass specification)
        // Eclass:
        // 0x10 Generic Error
        // 0x20 Current
        // 0x21 Current, device side (primary side)
        // 0x22 Current, dc-link circuit
        // 0x23 Current condition on mains side (secondary)
        //
        // class 0x30
        // automatically set enable and remove error
        // Byte0
        // 0x4 Uce failure
        //
        // class 0x31
        // automatically set enable and remove error?????!?!?
        // Byte0 describes in which device voltage is too low
        // 0x8 Motor/Intermediate-circuitry voltage too low:
        // 
        // class 0x33
        // automatically set enable and remove error????!??!?
        // Byte0
        // 0x1 Logic controller supply voltage too high
        // 0x2 Logic controller supply voltage too low
        //
        // class 0x40 Temperature
        // class 0x41 Temperature, device side
        // class 0x42 Temperature, control electronics
        // class 0x43 Temperature, drive
        // class 0x44 Temperature, supply
        // class 0x50 Device hardware
        // class 0x60-0x70 device software
        // class 0x71 internal software
        // class 0x72 user software
        // class 0x73 data set
        // class 0x70 or 0x80 additional functions
        // class 0x81 overspeed
        // class 0x90-0x9F external error
        // class 0xF0 Additional Functions
        // class 0xFF device specific
        private String ParseErrorMessage(int CANid, int length, byte[] data, long time)
        {
            // Builds "class text - detail text", using "." for any part not recognised, and reads
            // only bytes 0 and 1. Example: byte 1 = 0x32 and byte 0 = 0x22 give "Voltage - Motor
            // voltage too low"; an unlisted class gives ". - .".
            string txt = "n/a";
            string txt1 = ".";
            string txt2 = ".";
            byte eclass = data[1];
            byte ecode0 = data[0];

            if (eclass == 0x10)
            {
                txt1 = "Generic Error";
            }


            else if ((eclass == 0x20) || (eclass == 0x21) || (eclass == 0x22) || (eclass == 0x23))
            {
                txt1 = "Current";

                if ((eclass == 0x21) && (ecode0 == 0x10))
                {
                    txt2 = "Short circuit or earth leakage on input side";
                }

                if (eclass == 0x23)
                {
                    //automatically sets enable false
                    if (ecode0 == 0x10)
                    {
                        txt2 = "Continuous overcurrent";
                    }
                    if (ecode0 == 0x50)
                    {
                        txt2 = "Load level fault I2T thermal state";
                    }
                }
            }

            else if ((eclass == 0x30) || (eclass == 0x31) || (eclass == 0x32) || (eclass == 0x33))
            {
                txt1 = "Voltage";

                if (eclass == 0x32)
                {
                    //automatically sets enable false
                    if (ecode0 == 0x11)
                    {
                        txt2 = "Logic voltage too high";
                    }

                    if (ecode0 == 0x12)
                    {
                        txt2 = "Logic voltage too low";
                    }

                    if (ecode0 == 0x21)
                    {
                        txt2 = "Motor voltage too high";
                    }

                    if (ecode0 == 0x22)
                    {
                        txt2 = "Motor voltage too low";
                        // The only decoded case with a side effect: a global motor-voltage error
                        // is raised in addition to the text.
                        DataTypes.ComCentral.instance.SetErrorMotorVoltageTooLow();
                    }
                }
            }

            else if ((eclass == 0x40) || (eclass == 0x41) || (eclass == 0x42) || (eclass == 0x43) || (eclass == 0x44))
            {
                txt1 = "Temperature";

                if (eclass == 0x42)
                {
                    if (ecode0 == 0x10)
                    {
                        txt2 = "Excess temperature device";
                    }
                    if (ecode0 == 0x20)
                    {
                        txt2 = "Too low temperature device";
                    }
                }
                if ((eclass == 0x43))
                {
                    if (ecode0 == 0x10)
                    {
                        txt2 = "Excess temperature drive";
                    }
                }

                if ((eclass == 0x44))
                {
                    if (ecode0 == 0x10)
                    {
                        txt2 = "Excess temperature supply";
                    }
                }
            }

            else if ((eclass == 0x50))
            {
                txt1 = "Device Hardware";
            }

            else if ((eclass == 0x60) || (eclass == 0x61) || (eclass == 0x62) || (eclass == 0x63))
            {
                txt1 = "Device Software";

                if ((eclass == 0x63))
                {
                    if (ecode0 == 0x20)
                    {
                        txt2 = "Parameter Error";
                    }
                }
            }

            else if ((eclass == 0x70) || (eclass == 0x71) || (eclass == 0x73))
            {
                txt1 = "Additional Modules";

                if ((eclass == 0x71))
                {
                    //Base drive logic controller software
                    //Both lower than 5.1, automatically sets enable false
                    if (ecode0 == 0x22)
                    {
                        txt2 = "Motor error or commutation malfunc";
                    }
                }

                if ((eclass == 0x73))
                {
                    if (ecode0 == 0x03)
                    {
                        txt2 = "Resolver 1 fault";
                    }
                    if (ecode0 == 0x05)
                    {
                        txt2 = "Incremental sensor 1 fault";
                    }
                    if (ecode0 == 0x20)
                    {
                        txt2 = "Position";
                    }
                }
            }

            else if ((eclass == 0x80) || (eclass == 0x81))
            {
                txt1 = "Monitoring";
                if ((eclass == 0x81))
                {
                    // Class 0x81 overrides the generic text set just above.
                    txt1 = "Monitoring Communication";
                    if (ecode0 == 0x10)
                    {
                        txt2 = "CAN overrun";
                    }
                    if (ecode0 == 0x20)
                    {
                        txt2 = "CAN in error passive mode";
                    }
                    if (ecode0 == 0x30)
                    {
                        txt2 = "Lifeguard error or Heartbeat error";
                    }
                    if (ecode0 == 0x40)
                    {
                        txt2 = "recovered from bus off";
                    }
                    if (ecode0 == 0x50)
                    {
                        txt2 = "Transmit COB-ID collision";
                    }
                }
            }

            else if ((eclass == 0x82))
            {
                txt1 = "Protocol";
                if (ecode0 == 0x10)
                {
                    txt2 = "PDO not processed due to length error";
                }
                if (ecode0 == 0x20)
                {
                    txt2 = "PDO length exceeded";
                }
                if (ecode0 == 0x50)
                {
                    txt2 = "RPDO timeout";
                }
            }

            else if ((eclass == 0x84))
            {
                txt1 = "Speed controller";
                if (ecode0 == 0x00)
                {
                    txt2 = "Measured velocity too high";
                }
            }

            else if ((eclass == 0x86))
            {
                txt1 = "Position";
                if (ecode0 == 0x11)
                {
                    txt2 = "Following error";
                }
                if (ecode0 == 0x12)
                {
                    txt2 = "Reference limit";
                }
            }

            else if ((eclass == 0x90))
            {
                txt1 = "External error";
            }
            else if ((eclass == 0xF0))
            {
                txt1 = "Additional functions";
            }
            else if ((eclass == 0xFF))
            {
                txt1 = "Device specific";
            }



            txt = txt1 + " - " + txt2;
            return txt;

        }

        private string MsgToString(int CANid, int length, byte[] data, long time)
        {
            // Formats the id as three hex digits and each of the first length bytes as two.
            // Example: id 0x187 with bytes 01 02 gives "Msg: ID 187 - Length: 2 - Data: 01 02 ".
            string txt = "Msg: ID ";
            txt += (CANid.ToString("X3"));
            txt += " - Length: ";
            txt += length;
            txt += " - Data: ";
            for (int i = 0; i < length; i++)
            {
                txt += data[i].ToString("X2");
                txt += " ";
            }

            return txt;
        }

        public double mDeg2Deg(int pmd)
        {
            double val = 0;
            // Inverse of Deg2mDeg. Example: 20500 gives 20.5.
            val = pmd / 1000.0;
            return val;
        }

        public int Deg2mDeg(double deg)
        {
            int val = 0;
            // The cast truncates toward zero: 1.2345 gives 1234 and -1.2345 gives -1234.
            val = (int)(deg * 1000.0);
            return val;
        }

        public void RequestTemperatureAllJoints()
        {
            // Waits 2 ms between requests; replies come back through the SDO parser in
            // CallbackDataReceived.
            for (int i = 0; i < (nrOfJoints + nrOfGripperJoints); i++)
            {
                sdo.RequestTemperatureSingle(joints[i].messageID);
                System.Threading.Thread.Sleep(2);
            }
        }
    }
}
