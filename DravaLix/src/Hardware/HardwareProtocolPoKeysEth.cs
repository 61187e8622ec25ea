/*
 * Drives a PoKeys pulse engine over Ethernet as a HardwareProtocol. Init reads the IP, the cycle
 * time and each joint's gear scale and offset from XML. Connect opens the device, configures the
 * pulse engine and clears its motion buffer, and EnableMotor switches it to buffered motion. Each
 * SetJoints call converts targets to device counts, splits the change into per-row step
 * increments, queues those rows in a ring buffer, then sends up to three batches of seven rows.
 * After each batch EvaluateAnswer reads the engine state and current positions back into the
 * joints, which GetJoints and GetJointsPlatform return, and all device calls share the one status
 * struct m_PEstat.
 */
using DataTypes;
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Xml;
using MicroLibrary;
using PoKeysDevice_DLL;
using static System.Math;

namespace Hardware
{
    public class HardwareProtocolPoKeysEth : HardwareProtocol
    {
        public static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Running total, in counts, of what has already been queued per joint. SetJoints measures
        /// each new target against this total rather than against the measured position, and it
        /// adds only whole increments, so any remainder carries into a later call. EnableMotor
        /// seeds it from the current positions.
        /// </summary>
        private readonly long[] lastBufferJointValues = new long[9];

        /// <summary>
        /// Becomes true only at the end of a successful Connect; while it is false, SetJoints
        /// returns at once.
        /// </summary>
        private bool flagConnected = false;

        /// <summary>
        /// Set by EnableMotor and EnableMotorForJogging and cleared by StopMotion. While it is
        /// false, SetJoints commands zero platform velocity and GetError reports the motor as not
        /// enabled.
        /// </summary>
        private bool flagEnabled = false;

        // PoKeys specific Data
        // lasttime change
        private long m_lastComm;

        /// <summary>
        /// Queue of motion rows, each holding one signed increment per module. SetJoints pushes
        /// rows, and TransferBuffer reads them with Peek and removes only those the device
        /// accepted. Connect creates it.
        /// </summary>
        private DataTypes.RingBuffer buf;

        private PoKeysDevice MyDevice = new PoKeysDevice();

        // constructor
        public HardwareProtocolPoKeysEth()
        {

            for (int i = 0; i < 9; i++)
                lastBufferJointValues[i] = 0;
            // Field initialisers run before this body, so the stopwatch exists here. The three
            // timed sleeps only log how long 1, 10 and 100 ms sleeps really take, in microseconds.
            watch.Reset();
            watch.Start();
            long time0 = watch.ElapsedMicroseconds;
            Thread.Sleep(1);
            long time1 = watch.ElapsedMicroseconds;
            log.InfoFormat("PoKeysEth: Time measured after 1 ms sleep: {0} us",
                (time1 - time0).ToString());
            time0 = watch.ElapsedMicroseconds;
            Thread.Sleep(10);
            time1 = watch.ElapsedMicroseconds;
            log.InfoFormat("PoKeysEth: Time measured after 10 ms sleep: {0} us",
                (time1 - time0).ToString());
            time0 = watch.ElapsedMicroseconds;
            Thread.Sleep(100);
            time1 = watch.ElapsedMicroseconds;
            log.InfoFormat("PoKeysEth: Time measured after 100 ms sleep: {0} us",
                (time1 - time0).ToString());
        }

        //setjoints: transmit RobotState to PoKeys
        public override void SetJoints(RobotState rs)
        {
            // Nothing is queued or sent until Connect has fully succeeded.
            if (!flagConnected)
                return;

            int nrOfEntries = buf.GetCnt();

            // The number of rows pushed per call adapts to the buffer fill: one fewer above 270
            // queued rows and one more below 220, so the queue drifts back toward that band. With
            // cycleTime 20, a fill of 280 gives 19 rows and a fill of 200 gives 21.
            int modifiedCycleTime = cycleTime;
            if (nrOfEntries > 270)
                modifiedCycleTime--;
            else if (nrOfEntries < 220)
                modifiedCycleTime++;

            //sende platformvelocity (kein Timing)
            for (int i = 0; i < nrOfPlatformJoints; i++)
            {
                // Platform joints sit after the primary, gripper and external joints in the joints
                // array.
                int n = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i;
                if (flagEnabled)
                    joints[n].SetPointVelocity = rs.platformVelocities[i];
                else
                    joints[n].SetPointVelocity = 0;
            }

            float[] errVect = new float[nrOfAllModules];
            int[] intVect = new int[nrOfAllModules];
            int[] fracVect = new int[nrOfAllModules];
            long[] TMCLJointValues = new long[nrOfAllModules];

            for (int i = 0; i < nrOfJoints; i++)
            {
                // Target in device counts is the axis value times GearScale plus GearZero, the
                // inverse of the conversion in EvaluateAnswer.
                TMCLJointValues[i] = (long) (rs.axis[i] * joints[i].GearScale + joints[i].GearZero);

                errVect[i] = TMCLJointValues[i] - lastBufferJointValues[i];
                // The per-row increment is the error divided by the row count, truncated toward
                // zero, and only rows times increment is added to the total. Example: with 20
                // rows, a last total of 0 and a target of 1005, each row gets 50 and the total
                // becomes 1000, leaving 5 counts for a later call. fracVect stays 0 for these
                // joints, so every row gets the same value.
                intVect[i] = (int) (errVect[i] / modifiedCycleTime);
                lastBufferJointValues[i] += modifiedCycleTime * intVect[i];
            }

            for (int i = 0; i < nrOfPlatformJoints; i++)
            {
                int index = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i;
                // In position mode a platform joint is handled exactly like a primary joint, using
                // rs.platformJoints.
                if (joints[index].Mode == JointMode.Position)
                {
                    //Values in profile mode:
                    TMCLJointValues[index] =
                        (long) (rs.platformJoints[i] * joints[index].GearScale + joints[index].GearZero);
                    errVect[index] = TMCLJointValues[index] - lastBufferJointValues[index];
                    intVect[index] = (int) (errVect[index] / modifiedCycleTime);
                    lastBufferJointValues[index] += modifiedCycleTime * intVect[index];
                }
                else
                {
                    // Counts for one nominal cycle are velocity times GearScale times cycleTime in
                    // seconds, with the sign inverted. This uses cycleTime rather than the
                    // adjusted row count, so the distance per call stays the same when the row
                    // count changes.
                    double vToSet =
                        joints[index].SetPointVelocity * joints[index].GearScale *
                        cycleTime / 1000d * -1;
                    double rest = vToSet / modifiedCycleTime;
                    //return error-free value
                    if (vToSet > 0)
                    {
                        // The counts split into a whole per-row value plus a remainder, fracVect,
                        // which the row loop spreads as an extra ±1 over the first rows. Example:
                        // 45 counts over 20 rows gives x = 2 and remainder 5, so 5 rows of 3 and
                        // 15 rows of 2, 45 in total.
                        double x = Floor(rest);
                        fracVect[index] = (int) (vToSet - x * modifiedCycleTime);
                        intVect[index] = (int) x;
                    }
                    else
                    {
                        // For negative counts, Ceiling rounds toward zero and keeps the remainder
                        // negative. Example: -45 over 20 rows gives x = -2 and remainder -5, so 5
                        // rows of -3 and 15 rows of -2.
                        double x = Ceiling(rest);
                        fracVect[index] = (int) (vToSet - x * modifiedCycleTime);
                        intVect[index] = (int) x;
                    }
                }
            }

            // Pushes one row per adjusted cycle step. Row j gets the whole increment plus one
            // extra count in the direction of the remainder while j is below the remainder's
            // magnitude.
            for (int j = 0; j < modifiedCycleTime; j++)
            {
                int[] v = new int[nrOfAllModules];
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    v[i] = intVect[i];
                    if (Abs(fracVect[i]) > j)
                    {
                        if (fracVect[i] > 0)
                        {
                            v[i]++;
                        }
                        else
                        {
                            v[i]--;
                        }
                    }
                }

                buf.Push(v);
            }

            long newCommTime = watch.ElapsedMicroseconds;
            long delta_t5 = 0;
            // Three transfers of at most seven rows each, so up to 21 rows per call. Each transfer
            // reads back state and positions, and rows the device does not take stay queued for
            // the next call.
            delta_t5 += TransferBuffer(7, ref testPos);
            delta_t5 += TransferBuffer(7, ref testPos);
            TransferBuffer(7, ref testPos);
            long time2 = watch.ElapsedMicroseconds;

            // Logs when more than 80000 µs (80 ms) have passed since the previous call's transfer
            // start. On the first call m_lastComm is 0, so the gap is counted from the stopwatch
            // start in the constructor.
            if (newCommTime - m_lastComm > 80000)
            {
                log.DebugFormat(
                    "*****************************DELAY in PoKeys-Communication! {0} ms ***************************",
                    (newCommTime - m_lastComm) / 1000);
            }

            m_lastComm = newCommTime;
        }

        /// <summary>
        /// Device address used by Connect; Init replaces the default with the BusConfiguration IP
        /// attribute.
        /// </summary>
        public string IpAddress
        {
            get;
            set;
        } = "192.168.3.2";
        /// <summary>
        /// Nominal number of rows queued per SetJoints call, read from CycleTimeMS. The velocity
        /// path divides it by 1000 as milliseconds, so at nominal fill one row stands for one
        /// millisecond.
        /// </summary>
        public int cycleTime = 20;

        /// <summary>
        /// 255 is not one of the state codes named in EvaluateAnswer, so the first evaluation
        /// always logs the state.
        /// </summary>
        private byte peStateLastCycle = 255;
        /// <summary>
        /// Single status and command struct passed by ref to every device call. Fields set in one
        /// method, such as param1, param2, AxesConfig and the position arrays, stay set for later
        /// calls.
        /// </summary>
        sPoKeysPEv2 m_PEstat = new sPoKeysPEv2();

        private MicroStopwatch watch = new MicroStopwatch();
        /// <summary>
        /// after setting the communication data, the answer gets evaluated
        /// </summary>
        private void EvaluateAnswer()
        {
            //get state of PulseEngine:
            byte peState = m_PEstat.PulseEngineState;
            // Logs only when the state changes; codes not listed below log an empty name.
            if (peState != peStateLastCycle)
            {
                string stateText = "";
                switch (peState)
                {
                    case 0x02:
                        stateText = "Buffer";
                        break;
                    case 0x14:
                        stateText = "Home";
                        break;
                    case 0x15:
                        stateText = "Homing";
                        break;
                    case 0x01:
                        stateText = "Internal";
                        break;
                    case 0x0A:
                        stateText = "Jogging";
                        break;
                    case 0x1F:
                        stateText = "Probe";
                        break;
                    case 0x1E:
                        stateText = "ProbeComplete";
                        break;
                    case 0x20:
                        stateText = "ProbeError";
                        break;
                    case 0x03:
                        stateText = "Running";
                        break;
                    case 0x00:
                        stateText = "Stopped";
                        break;
                    case 0x0B:
                        stateText = "Stopping";
                        break;
                    case 0x66:
                        stateText = "StopBufferUnderflow";
                        break;
                    case 0x65:
                        stateText = "StopEmergency";
                        break;
                    case 0x64:
                        stateText = "StopLimit";
                        break;
                    case 0x6E:
                        stateText = "StopNotReady";
                        break;
                }

                peStateLastCycle = peState;
                byte bPulseEngineEnabled = m_PEstat.PulseEngineEnabled;
                log.InfoFormat("PoKeys: state switched to: {0} (Pulse engine actived for {1} joints)",
                    stateText, bPulseEngineEnabled);
            }

            //get real Position:
            int position = 0;
            for(int i = 0; i < nrOfAllModules; i++)
            {
                position = m_PEstat.CurrentPosition[i];
                // Converts device counts back to joint units, the inverse of SetJoints. Example:
                // with GearScale 100 and GearZero 50, 1050 counts give 10.
                joints[i].Position = (position - joints[i].GearZero) / joints[i].GearScale;
            }
        }

        /// <summary>
        /// write data to PoKeys
        /// </summary>
        /// <param name="newEntries">number of new entries to transfer</param>
        /// <param name="pos">accumulates the transferred increments per joint</param>
        /// <returns>number of transfered entries</returns>
        private int TransferBuffer(int newEntries, ref long[] pos)
        {
            int retVal = 0;
            int[] data = new int[nrOfAllModules];
            // One byte per module per row, laid out row by row, so row j and module i sit at j *
            // nrOfAllModules + i. Rows are only peeked here, so nothing leaves buf until the
            // device accepts it.
            m_PEstat.MotionBuffer = new byte[nrOfAllModules * newEntries];
            byte val = 0;

            //Prepare data to send
            for (int j = 0; j < newEntries; j++)
            {
                buf.Peek(j, ref data);
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    // Each increment's magnitude must fit in seven bits. A single larger value
                    // aborts the whole transfer with 0, which leaves every row queued and the
                    // positions not re-read.
                    if (Abs(data[i]) > 127)
                    {
                        log.ErrorFormat("HWInterface PoKeys: ERROR, values too big! {0}, {1}, {2}", data[0],
                            data[1], data[2]);
                        return 0;
                    }

                    // Sign and magnitude encoding: non-negative values go as they are, and
                    // negative ones go as 128 plus the magnitude, so -5 becomes 133.
                    if (data[i] >= 0)
                        val = (byte) data[i];
                    else
                        val = (byte) (128 - data[i]);

                    m_PEstat.MotionBuffer[j * nrOfAllModules + i] = val;
                }
            }


            m_PEstat.newMotionBufferEntries = (byte) newEntries;
            MyDevice.PEv2_FillBuffer(ref m_PEstat);

            // The device reports how many rows it took. Only that many are added to pos and
            // popped, and the rest go again from the front on the next transfer.
            retVal = m_PEstat.motionBufferEntriesAccepted;

            for (int i = 0; i < retVal; i++)
            {
                buf.Peek(i, ref data);
                for (int j = 0; j < nrOfAllModules; j++)
                {
                    pos[j] += data[j];
                }
            }
            //Remove transfered entries from List

            for (int i = 0; i < retVal; i++)
                buf.Pop();
            // Reads state and positions from the struct as the fill call left it.
            EvaluateAnswer();
            return retVal;
        }

        /// <summary>
        /// Connect replaces it with one entry per module. TransferBuffer adds every accepted
        /// increment to it, so it holds the sum of counts sent since Connect.
        /// </summary>
        private long[] testPos = new long[3];

        /// <summary>
        /// connect to PoKeys
        /// </summary>
        public override void Connect()
        {
            // The array and the ring buffer are allocated before the connection attempt, so they
            // exist even when it fails.
            testPos = new long[nrOfAllModules];

            buf = new DataTypes.RingBuffer(nrOfAllModules, 300);

            flagConnected = false;
            // flagConnected stays false on every early return, so SetJoints keeps doing nothing.
            if (!MyDevice.ConnectToNetworkDevice(IpAddress))
            {
                log.ErrorFormat("PoKeys ERROR: could not connect to device on {0}", IpAddress);
                flagConnected = false;
                return;
            }

            log.InfoFormat("PoKeys: successfully connected to device on {0}", IpAddress);
            //Pulse engine status check 
            MyDevice.PEv2_GetStatus(ref m_PEstat);
            // The device's pulse engine must already be enabled; otherwise Connect stops here
            // without setting it up.
            if (m_PEstat.PulseEngineEnabled == 0)
            {
                log.ErrorFormat("PoKeys ERROR: PulseEngine not enabled!");
                return;
            }

            m_PEstat.PulseEngineEnabled = 0x07; // 3 axes
            m_PEstat.PulseGeneratorType = 0; // 0 = step and direction

            m_PEstat.motionBufferEntriesAccepted = 128;
            MyDevice.PEv2_SetupPulseEngine(ref m_PEstat);
            // Waits 50 ms after setup before reading the status back for the log.
            Thread.Sleep(50);
            MyDevice.PEv2_GetStatus(ref m_PEstat);
            log.InfoFormat("PoKeys: EnabledJoints {0}, BufferDepth {1}, SlotTiming {2} BufferSize {3}",
                m_PEstat.PulseEngineEnabled, m_PEstat.info.bufferDepth, m_PEstat.info.slotTiming,
                m_PEstat.PulseEngineBufferSize);
            log.Info("");
            //check pulse gen parameters
            for (int i = 0; i < 7; i++)
            {
                // param1 selects the axis for each configuration read, covering axes 0 to 6.
                m_PEstat.param1 = (byte) i;
                MyDevice.PEv2_GetAxisConfiguration(ref m_PEstat);
            }

            // The device's motion buffer is cleared before the connection is marked usable.
            MyDevice.PEv2_ClearBuffer(ref m_PEstat);
            flagConnected = true;
        }

        /// <summary>
        /// disconnect from PoKeys
        /// </summary>
        /// <param name="bJoin"></param>
        public override void Disconnect(bool bJoin)
        {
            // Cleared first so that SetJoints stops queueing before the engine is stopped and the
            // device closed.
            flagConnected = false;
            watch.Stop();
            StopMotion();
            MyDevice.DisconnectDevice();
        }

        public void StopMotion()
        {
            // Sets zero reference speed for axes 0 to 2, with param2 as the bit mask 0x07 of those
            // three axes. After a 50 ms wait the engine state is set to 0, which EvaluateAnswer
            // names Stopped.
            m_PEstat.ReferencePositionSpeed[0] = 0;
            m_PEstat.ReferencePositionSpeed[1] = 0;
            m_PEstat.ReferencePositionSpeed[2] = 0;
            m_PEstat.param2 = 0x07;
            MyDevice.PEv2_Move(ref m_PEstat);
            Thread.Sleep(50);
            sPoKeysPEv2 ev2 = new sPoKeysPEv2();
            m_PEstat.PulseEngineStateSetup =(byte) 0; //turn off
            MyDevice.PEv2_SetState(ref m_PEstat);
            // With flagEnabled false, SetJoints commands zero platform velocity until EnableMotor
            // is called again.
            flagEnabled = false;
        }

        /// <summary>
        /// check motor enabled
        /// </summary>
        /// <returns>true if enabled</returns>
        public override bool GetMotorEnabled()
        {
            return flagEnabled;
        }

        /// <summary>
        /// Read joints
        /// </summary>
        /// <param name="jointValues">pass values of primary joints by reference</param>
        public override void GetJoints(ref double[] jointValues)
        {
            // These are the positions EvaluateAnswer wrote after the last transfer, not the
            // commanded values.
            for (int i = 0; i < nrOfJoints; i++)
            {
                jointValues[i] = joints[i].Position;
            }
        }

        /// <summary>
        /// Read external joints
        /// </summary>
        /// <param name="platformValues">pass values by reference</param>
        public override void GetJointsPlatform(ref double[] platformValues)
        {
            // Any exception, for example from a too-short array, is logged and swallowed, and
            // entries before the failing index are already filled.
            try
            {
                int pos = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints;
                for (int i = 0; i < nrOfPlatformJoints; i++)
                {
                    platformValues[i] = joints[pos + i].Position;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat(
                    "PoKeys: Error in GetJointsPlatform: {0}", ex.Message);
            }
        }

        /// <summary>
        /// set joint to zero position (also stops motor)
        /// </summary>
        /// <param name="joint">joint to be set, 666 for all</param>
        public override void SetToZeroPos(int joint)
        {
            // Motion is stopped first, which also clears flagEnabled; then axes 0 to 2 (mask 0x07)
            // get position 0.
            StopMotion();
            Thread.Sleep(5);
            m_PEstat.PositionSetup[0] = 0;
            m_PEstat.PositionSetup[1] = 0;
            m_PEstat.PositionSetup[2] = 0;
            m_PEstat.param2 = 0x07;
            MyDevice.PEv2_SetPositions(ref m_PEstat);
        }
        /// <summary>
        /// Returns the connection status
        /// </summary>
        /// <returns>true when program is connected, false if not</returns>
        public override bool GetConnectionStatus()
        {
            return flagConnected;
        }


        /// <summary>
        /// resets error codes
        /// </summary>
        public override void ResetError()
        {
            // Stopping motion is the whole reset, and it leaves flagEnabled false, so EnableMotor
            // must follow.
            StopMotion();
        }

        /// <summary>
        /// turns motor on or off
        /// </summary>
        /// <param name="enable">true to enable</param>
        public override void EnableMotor(bool enable)
        {
            if (!enable)
            {
                StopMotion();
                return;
            }

            // State 2, which EvaluateAnswer names Buffer, lets the device run the rows that
            // TransferBuffer sends.
            m_PEstat.PulseEngineStateSetup = (byte) 2; //PULSE ENGINE ON
            MyDevice.PEv2_SetState(ref m_PEstat);

            for (int i = 0; i < nrOfAllModules; i++)
            {
                // axes output enable -> true
                m_PEstat.AxesConfig[i] = (byte) (m_PEstat.AxesConfig[i] | 0x08);
                // Continuous ref switch disable -> true
                m_PEstat.AxesConfig[i] = (byte) (m_PEstat.AxesConfig[i] & 0xfb);


                // param1 selects which axis the configuration write applies to.
                m_PEstat.param1 = (byte) i;
                MyDevice.PEv2_SetAxisConfiguration(ref m_PEstat);
                // Seeds the running total from the measured position, so the first SetJoints after
                // enabling sends only the difference to the target. A total of 0 would instead
                // send the whole absolute count. Example: position 10, GearScale 100 and GearZero
                // 50 give 1050.
                lastBufferJointValues[i] = (long) (joints[i].Position * joints[i].GearScale +
                                                  joints[i].GearZero);
            }

            flagEnabled = true;
        }

        public void EnableMotorForJogging(bool enable)
        {
            // State 10 is named Jogging in EvaluateAnswer. Unlike EnableMotor, only axes 0 to 2
            // are configured, bit 0x04 is set rather than cleared, and lastBufferJointValues is
            // left as it is.
            m_PEstat.PulseEngineStateSetup = (byte) 10; //PULSE ENGINE JOGGING
            MyDevice.PEv2_SetState(ref m_PEstat);

            for (int i = 0; i < 3; i++)
            {
                // axes output enable true
                m_PEstat.AxesConfig[i] = (byte) (m_PEstat.AxesConfig[i] | 0x08);
                // Continuous ref switch disable -> false
                m_PEstat.AxesConfig[i] = (byte) (m_PEstat.AxesConfig[i] | 0x04);

                m_PEstat.param1 = (byte) i;
                MyDevice.PEv2_SetAxisConfiguration(ref m_PEstat);
            }

            flagEnabled = true;
        }

        /// <summary>
        /// reads temperature values from all joints
        /// </summary>
        /// <param name="jointTemp"> pass by reference</param>
        public override void GetTemperature(ref double[] jointTemp)
        {
        }

        /// <summary>
        /// reads current values from all joints
        /// </summary>
        /// <param name="currentValues">pass by reference</param>
        public override void GetCurrent(ref double[] currentValues)
        {
        }

        public override void Init(string name, string type, string path)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With XmlResolver null, external resources referenced by the file are not
                    // resolved.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "BusConfiguration")
                            {
                                IpAddress = reader.GetAttribute("IP");
                                // A missing attribute makes int.Parse throw. The catch below then
                                // logs it, keeping the values read so far and the defaults for the
                                // rest.
                                cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
                            }

                            if (reader.Name == "Joints")
                            {
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));

                                // Makes room for 12 joints whatever NrOfJoints says; primary,
                                // gripper, external and platform joints are all indexed into this
                                // array.
                                joints = new JointData[2 * 5 + 1 + 1];
                                for (int i = 0; i < joints.Length; i++)
                                {
                                    joints[i].jointID = i;
                                }
                            }

                            //jointConf
                            for (int i = 0; i < nrOfJoints; i++)
                            {
                                string jointName = "Joint" + i;
                                if (reader.Name == jointName)
                                {
                                    string id = reader.GetAttribute("ID");
                                    joints[i].messageID = (byte) int.Parse(id);
                                    // With the invariant culture, decimals use a point whatever
                                    // the system locale.
                                    joints[i].GearScale = double.Parse(reader.GetAttribute("GearScale"),
                                        CultureInfo.InvariantCulture);
                                    joints[i].GearZero = double.Parse(reader.GetAttribute("GearZero"),
                                        CultureInfo.InvariantCulture);
                                    joints[i].SetPointPosition = 0;
                                    joints[i].motorEnabled = 0;
                                }
                            }
                            //jointConf
                        }
                    }

                    reader.Close();
                    log.Info("PoKeysEthernet: Connection initialized...");
                    return;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("PoKeysEthernet: Could not read remote ini file - using standard values ({0})",
                    e.Message);
            }
        }

        public override void InitPlatform(int cnt, int[] CANids, bool flagVelMode, double[] gearScales,
            double tempScale, double tempZero)
        {
            nrOfPlatformJoints = cnt;
            for (int i = 0; i < nrOfPlatformJoints; i++)
            {
                // Platform joints are stored after the primary, gripper and external joints.
                // flagVelMode picks velocity or position mode for all of them, and that decides
                // the branch SetJoints takes.
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].typeOfJoint = JointTypes.servoDrive;

                //Velocity Mode
                if (flagVelMode == true)
                {
                    joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].Mode = JointMode.Velocity;
                }
                else
                {
                    joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].Mode = JointMode.Position;
                }

                // The cast keeps only the low byte of each id.
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].messageID = (byte) CANids[i];
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].GearZero = 0;
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].GearScale = gearScales[i];
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].Position = 0;
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].tempScale = tempScale;
                joints[nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i].tempZero = tempZero;
            }
        }

        public override void GetError(ref string ec, ref string ecs)
        {
            // Both texts depend only on flagEnabled.
            if (flagEnabled)
            {
                ec = "No Error";
                ecs = "No Error";
            }
            else
            {
                ec = " - motor not enabled";
                ecs = " MNE";
            }
        }

        public override void GetError(ref string[] jointErrors)
        {
            // Every module gets the not-enabled text, whatever the state.
            for (int i = 0; i < nrOfAllModules; i++)
                jointErrors[i] = " MNE";
        }

        public override void GetError(ref int[] jointErrorCodes)
        {
            // Every module gets code 4, whatever the state.
            for (int i = 0; i < nrOfAllModules; i++)
                jointErrorCodes[i] = 4;
        }
    }
}
