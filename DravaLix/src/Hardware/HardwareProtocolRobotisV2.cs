/*
 * Drives Dynamixel servos over a serial bus with protocol 2 through the dynamixel_sdk wrapper,
 * behind the HardwareProtocol interface. Init reads the port, baud rate, joint IDs, gear scaling
 * and control gains from an XML file. InitTool and InitPlatform then add a gripper joint and
 * platform joints to the same joints array. Connect configures only the joints counted when it
 * runs, so it must come after them. After connecting, SetJoints is called repeatedly: it writes
 * goal positions or velocities without waiting for replies, then reads back one arm joint's
 * position per call. flagConnected and flagEnabled gate bus traffic and decide the reported error
 * status.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Reflection;
using log4net;
using DataTypes;
using dynamixel_sdk;

using System.Runtime.InteropServices;

namespace Hardware
{
	// class for Dynamixel protocol V2

	public class HardwareProtocolRobotisV2 : HardwareProtocol
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public bool flagActive;

		/// <summary>
		/// Set true by Connect when no torque-enable write reported an error, and cleared by
		/// Disconnect; the set and read helpers below return early while it is false.
		/// </summary>
		public bool flagConnected;
		/// <summary>
		/// Only EnableMotor sets this; Connect, Disconnect and ResetError clear it. While it is
		/// false, arm and gripper position goals are not sent and platform velocities are forced to
		/// 0.
		/// </summary>
		public bool flagEnabled;

		// ********* Control table addresses **********

		public const int ADDR_PRO_OPERATINGMODE = 11;    // Control mode
		public const int ADDR_PRO_CURRENTLIMIT = 38;
		public const int ADDR_PRO_TORQUE_ENABLE = 64;       // Control table address is different in Dynamixel model
		public const int ADDR_PRO_GOAL_POSITION = 116;
		public const int ADDR_PRO_GOAL_VELOCITY = 104;
		public const int ADDR_PRO_GOAL_CURRENT = 102;
		public const int ADDR_PRO_PRESENT_POSITION = 132;
		public const int ADDR_PRO_VELI = 76;
		public const int ADDR_PRO_VELP = 78;
		public const int ADDR_PRO_POSD = 80;
		public const int ADDR_PRO_POSI = 82;
		public const int ADDR_PRO_POSP = 84;
		public const int ADDR_PRO_PROFILEACC = 108;		// profile acceleration limit
		public const int ADDR_PRO_PROFILEVEL = 112;		// profile velocity limit
														// Protocol version
		public const int PROTOCOL_VERSION = 2;

		// Default setting
		public int BAUDRATE = 1000000;
		/// <summary>
		/// The BusConfiguration element read by Init overwrites this and BAUDRATE; these defaults
		/// stay if the file lacks that element or cannot be read.
		/// </summary>
		public string DEVICENAME = "COM3";

		public const int TORQUE_ENABLE = 1;     // Value for enabling the torque
		public const int TORQUE_DISABLE = 0;     // Value for disabling the torque

		public const int DXL_MINIMUM_POSITION_VALUE = 0;
		public const int DXL_MAXIMUM_POSITION_VALUE = 4095;
		public const int DXL_MOVING_STATUS_THRESHOLD = 20;

		public const byte ESC_ASCII_VALUE = 0x1b;

		/// <summary>
		/// Handle returned by dynamixel.portHandler in Connect; every later SDK call names the port
		/// by this value.
		/// </summary>
		private int port_num;
		public const int COMM_SUCCESS = 0;        // Communication Success result value
		public const int COMM_TX_FAIL = -1001;    // Communication Tx Failed

		/// <summary>
		/// Position-loop gains and motion profile limits that Connect writes to position-mode
		/// servos; Init replaces them from the ControlParameter element.
		/// </summary>
		private int parameterPosI = 10;
		private int parameterPosD;
		private int parameterPosP = 100;
		private int profileVel = 30;
		private int profileAcc = 100;

		private string lastStatus = "";

		/// <summary>
		/// DynamixelSetPosition and DynamixelSetVelocity share this counter and only ever decrement
		/// it, so the first three set commands after construction, of either kind, are dropped.
		/// </summary>
		private int cycleCnt = 3;   // packet "collision" protection

		/// <summary>
		/// Index of the arm joint whose position DynamixelGetPosition reads next; it wraps back to
		/// 0 at nrOfJoints.
		/// </summary>
		private int readIndex = 0;

		public override string ProtocolName {  get { return "RobotisV2"; } }

		public HardwareProtocolRobotisV2()
		{

		}

		/// <summary>
		/// Parses the robot XML file one element at a time. A missing or malformed attribute
		/// throws, and the catch only logs it, so the defaults and any values parsed before the
		/// failure stay in place.
		/// </summary>
		public override void Init(string name, string type, string filename)
		{
			RobotName = name;
			RobotType = type;
			nrOfJoints = 0;
			try
			{
				using (XmlTextReader reader = new XmlTextReader(filename))
				{
					// No external entities or DTDs are resolved while the file is read.
					reader.XmlResolver = null;
					reader.MoveToContent();
					while (reader.Read())
					{
						if (reader.NodeType != XmlNodeType.Element) continue;

						if (reader.Name == "BusConfiguration")
						{
							DEVICENAME = reader.GetAttribute("ComPort");
							BAUDRATE = int.Parse(reader.GetAttribute("BaudRate"));
						}
						if (reader.Name == "Joints")
						{
							nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
							// The array holds the arm joints plus six further slots: the gripper
							// goes at index nrOfJoints, and external and platform joints come
							// after it. For example, NrOfJoints 6 gives 12 entries, and each
							// jointID is set to its own index.
							joints = new JointData[nrOfJoints + 1 + 5];
							for (int i = 0; i < joints.Length; i++)
							{
								joints[i].jointID = i;
							}
						}
						// JointN elements are matched only after a Joints element has set
						// nrOfJoints, so that element must come earlier in the file; Joint0 fills
						// joints[0].
						for (int i = 0; i < nrOfJoints; i++)
						{
							string label = "Joint" + i;
							if (reader.Name == label)
							{
								joints[i].typeOfJoint = JointTypes.servoDrive;
								string ID = reader.GetAttribute("ID");
								joints[i].messageID = (byte)int.Parse(ID);
								// Doubles are parsed with the invariant culture, so the decimal
								// separator is a dot whatever the system locale; the int fields
								// use int.Parse without a culture.
								joints[i].GearScale = double.Parse(reader.GetAttribute("GearScale"), CultureInfo.InvariantCulture);
								joints[i].GearZero = double.Parse(reader.GetAttribute("GearZero"), CultureInfo.InvariantCulture);
								joints[i].SetPointPosition = 0;
								joints[i].motorEnabled = 0;
							}
						}
						if (reader.Name == "ControlParameter")
						{
							parameterPosP = int.Parse(reader.GetAttribute("PosP"));
							parameterPosI = int.Parse(reader.GetAttribute("PosI"));
							parameterPosD = int.Parse(reader.GetAttribute("PosD"));
							profileVel = int.Parse(reader.GetAttribute("ProfileVel"));
							profileAcc = int.Parse(reader.GetAttribute("ProfileAcc"));
						}
					}
					reader.Close();
				}
				log.InfoFormat("Robot ini file for RobotisV2 protocol read");
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not read robot ini file for RobotisV2 protocol - using standard values ({0})", ex.Message);
			}
		}

		/// <summary>
		/// Adds a gripper as one torque-mode joint at index nrOfJoints, copying its scaling, ID,
		/// limits and state from ToolLink. A tool is added only when its Protocol is "bus";
		/// otherwise nothing changes.
		/// </summary>
		public override void InitTool()
		{
			if ((ToolLink == null)) return;

			if (ToolLink.Protocol == "bus")
			{
				nrOfGripperJoints = 1;
				int nr = nrOfJoints + nrOfGripperJoints - 1;

				joints[nr].typeOfJoint = JointTypes.servoDrive;
				joints[nr].Mode = JointMode.Torque;
				joints[nr].GearScale = ToolLink.gearScale;
				joints[nr].GearZero = ToolLink.gearZero;
				joints[nr].CurrentScale = ToolLink.currentScale;
				joints[nr].CurrentZero = ToolLink.currentZero;
				joints[nr].messageID = (byte)ToolLink.id;
				joints[nr].Min = ToolLink.motionMin;
				joints[nr].Max = ToolLink.motionMax;
				joints[nr].Position = ToolLink.CurrentState;
				joints[nr].SetPointPosition = ToolLink.DesiredState;
				joints[nr].bus = ToolLink.bus;
				joints[nr].torque = ToolLink.torque;
				joints[nr].complianceSlope = ToolLink.complianceSlope;
				log.InfoFormat("Added Gripper joint to the RobotisV2 bus on ID {0}", ToolLink.id);
			}
		}

		/// <summary>
		/// Places cnt velocity-mode platform joints after the arm, gripper and external joints.
		/// With 6 arm joints, one gripper and no external joints, ids[0] goes to joints[7]. ids and
		/// gearScales need at least cnt entries.
		/// </summary>
		public override void InitPlatform(int cnt, int[] ids, bool flagVelMode, double[] gearScales, double tempScale, double tempZero)
		{
			nrOfPlatformJoints = cnt;

			for (int i = 0; i < nrOfPlatformJoints; i++)
			{
				int n = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i;
				joints[n].typeOfJoint = JointTypes.servoDrive;
				joints[n].Mode = JointMode.Velocity;
				joints[n].messageID = (byte)ids[i];
				joints[n].GearZero = 0;
				joints[n].GearScale = gearScales[i];
				joints[n].Position = 0.0;
				joints[n].tempScale = tempScale;
				joints[n].tempZero = tempZero;
			}
		}

		/// <summary>
		/// Opens the port, sets the baud rate, then puts each joint into the operating mode its
		/// Mode asks for and switches torque on. If the open or the baud-rate change fails, it
		/// returns early with flagConnected false.
		/// </summary>
		public override void Connect()
		{
			bool flagSuccess = true;

			flagConnected = false;
			flagEnabled = false;

			port_num = dynamixel.portHandler(DEVICENAME);
			dynamixel.packetHandler();

			// Open port
			if (dynamixel.openPort(port_num))
			{
				log.InfoFormat("Dynamixel: Succeeded to open the port!");
			}
			else
			{
				log.InfoFormat("Dynamixel: Failed to open port {0}!", DEVICENAME);
				flagConnected = false;
				return;
			}

			// Set port baudrate
			if (dynamixel.setBaudRate(port_num, BAUDRATE))
			{
				log.InfoFormat("Dynamixel: Succeeded to change the baudrate!");
			}
			else
			{
				log.InfoFormat("Dynamixel: Failed to change the baudrate!");
				flagConnected = false;
				dynamixel.closePort(port_num);
				return;
			}

			int dxl_comm_result = COMM_TX_FAIL;

			byte dxl_error2 = 0;   
			// Enable op mode and enable all servo motors

			for (int i = 0; i < nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + nrOfPlatformJoints; i++)
			{
				Thread.Sleep(10);
				byte dxl_torque_on_off = dynamixel.read1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_TORQUE_ENABLE);
				Thread.Sleep(10);
				byte dxl_opMode = dynamixel.read1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_OPERATINGMODE);
				Thread.Sleep(10);
				// make sure that the right operating mode is available. Switch off the servo if necessary
				if (joints[i].Mode == JointMode.Position)
				{
					// Operating Mode: S=3 position, (T=4 extended position)
					// Torque OFF, change operating mode, set extra control parameters, Torque ON
					if (dxl_opMode != 3)
					{
						dxl_torque_on_off = TORQUE_DISABLE;
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_TORQUE_ENABLE, TORQUE_DISABLE);
						Thread.Sleep(10);
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_OPERATINGMODE, 3);
						Thread.Sleep(10);
					}
					// The gains and profile limits are rewritten on every connect, even when the
					// mode already matched.
					dynamixel.write2ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_POSI, (ushort)parameterPosI);
					Thread.Sleep(10);
					dynamixel.write2ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_POSD, (ushort)parameterPosD);
					Thread.Sleep(10);
					dynamixel.write2ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_POSP, (ushort)parameterPosP);
					Thread.Sleep(10);
					dynamixel.write4ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_PROFILEACC, (uint)profileAcc);
					Thread.Sleep(10);
					dynamixel.write4ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_PROFILEVEL, (uint)profileVel);
					Thread.Sleep(10);
				}
				else if (joints[i].Mode == JointMode.Velocity)
				{
					// Operating Mode: S=1, 
					// set operating mode, Torque ON
					if (dxl_opMode != 1)
					{
						dxl_torque_on_off = TORQUE_DISABLE;
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_TORQUE_ENABLE, TORQUE_DISABLE);
						Thread.Sleep(10);
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_OPERATINGMODE, 1);
						Thread.Sleep(10);
					}
				}
				else if (joints[i].Mode == JointMode.Torque)
				{
					// Torque joints are set to mode 5, and the current limit register is written
					// only when the mode had to change.
					if (dxl_opMode != 5)
					{
						dxl_torque_on_off = TORQUE_DISABLE;
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_TORQUE_ENABLE, TORQUE_DISABLE);
						Thread.Sleep(10);
						dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_OPERATINGMODE, 5);
						Thread.Sleep(10);
						dynamixel.write2ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_CURRENTLIMIT, 50);
						Thread.Sleep(10);
					}
				}

				// Torque was read before any mode change; a motor that had its torque switched off
				// for a mode change is treated as disabled and re-enabled here.
				if (dxl_torque_on_off != TORQUE_ENABLE)
				{
					dynamixel.write1ByteTxRx(port_num, PROTOCOL_VERSION, joints[i].messageID, ADDR_PRO_TORQUE_ENABLE, TORQUE_ENABLE);

					// retrieve the error result
					if ((dxl_comm_result = dynamixel.getLastTxRxResult(port_num, 2)) != COMM_SUCCESS)
					{
						log.InfoFormat(Marshal.PtrToStringAnsi(dynamixel.getTxRxResult(2, dxl_comm_result)));
						flagSuccess = false;
					}
					else if ((dxl_error2 = dynamixel.getLastRxPacketError(port_num, 2)) != 0)
					{
						log.InfoFormat(Marshal.PtrToStringAnsi(dynamixel.getRxPacketError(2, dxl_error2)));
						flagSuccess = false;
					}
					else
					{
						log.InfoFormat("Dynamixel {0} has been successfully connected", i);
						flagConnected = true;
					}
					Thread.Sleep(10);
				}
			}

			// The final result overwrites the flagConnected value set per joint above; any failure
			// disconnects and closes the port.
			if (flagSuccess)
			{
				log.InfoFormat("RobotisV2 has been successfully connected");
				flagConnected = true;
			}
			else
			{
				flagConnected = false;
				log.InfoFormat("RobotisV2: ERROR while connecting!");
				Disconnect(true);
				dynamixel.closePort(port_num);
			}
			Thread.Sleep(10);
		}

		public override void Disconnect(bool bJoin)
		{
			// The port is only closed if the connection had been marked as up; after a failed
			// connect flagConnected is already false, so Connect closes the port itself.
			bool flag = flagConnected;
			flagConnected = false;
			flagEnabled = false;

			Thread.Sleep(100);

			if (flag)
			{
				dynamixel.closePort(port_num);
			}
		}

		public override void ResetError()
		{
			flagEnabled = false;
		}

		public override void EnableMotor(bool enable)
		{
			flagEnabled = enable;
		}

		public override bool GetMotorEnabled()
		{
			return flagEnabled;
		}

		/// <summary>
		/// Pushes one cycle of setpoints from rs to the bus, then refreshes the measured position
		/// of one arm joint. Every joint's status follows flagEnabled alone: MNE with code 4 when
		/// disabled. Exceptions are logged, not thrown.
		/// </summary>
		public override void SetJoints(RobotState rs)
		{
			if (!GetConnectionStatus()) return;

			for (int i = 0; i < nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + nrOfPlatformJoints; i++)
			{
				if (flagEnabled)
				{
					joints[i].errorCode = 0;
					joints[i].status = "NoError";
				}
				else
				{
					joints[i].errorCode = 4;   // MNE
					joints[i].status = "MNE";
				}
			}

			try
			{
				for (int i = 0; i < nrOfJoints; i++)
				{
					// Arm joints in position mode get goals only while enabled; arm joints in
					// torque or zero-torque mode get no command.
					if (joints[i].Mode == JointMode.Position)
					{
						if (flagEnabled)
						{
							joints[i].SetPointPosition = rs.axis[i];
							DynamixelSetPosition(i);
						}
						Thread.Sleep(1);
					}
					else if ((joints[i].Mode == JointMode.Torque) || (joints[i].Mode == JointMode.ZeroTorque))
					{
						Thread.Sleep(1);
					}
					else if (joints[i].Mode == JointMode.Velocity)
					{
						// velSetPoint is indexed by axis, so an arm joint takes its own entry.
						joints[i].SetPointVelocity = rs.velSetPoint[i];
						// Velocity goals are sent whether or not the motor is enabled.
						DynamixelSetVelocity(i);
						Thread.Sleep(1);
					}
				}


				// if gripper present set position or torque
				for (int i = 0; i < nrOfGripperJoints; i++)
				{
					// Grippers in both position and torque mode are sent ToolLink.hwPosition as a
					// goal position, and only while enabled.
					int n = nrOfJoints + i;
					// use the gripper desired state as position or current mode
					if (joints[n].Mode == JointMode.Position)
					{
						if (flagEnabled)
						{
							joints[n].SetPointPosition = ToolLink.hwPosition;
							DynamixelSetPosition(n);
							Thread.Sleep(1);
						}
					}
					else if (joints[n].Mode == JointMode.Torque)
					{
						if (flagEnabled)
						{
							joints[n].SetPointPosition = ToolLink.hwPosition;
							DynamixelSetPosition(n);
							Thread.Sleep(1);
						}
					}
				}

				for (int i = 0; i < nrOfPlatformJoints; i++)
				{
					int n = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints + i;
					// Disabled platform joints are still commanded, with velocity 0.
					if (flagEnabled) joints[n].SetPointVelocity = rs.platformVelocities[i];
					else joints[n].SetPointVelocity = 0;
					DynamixelSetVelocity(n);
					Thread.Sleep(1);
				}

				// Only one arm joint is read per call, so with 6 arm joints each one is refreshed
				// every sixth cycle.
				DynamixelGetPosition();
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
			}
		}

		/// <summary>
		/// Converts the setpoint to servo counts as GearZero + SetPointPosition * GearScale,
		/// truncated toward zero. With GearZero 2048, GearScale 651.9 and setpoint 1.0, it sends
		/// 2699. The write is transmit-only, so no reply or error is waited for.
		/// </summary>
		private void DynamixelSetPosition(int nr)
		{
			if (!flagConnected) return;

			// protection against async commands
			if (cycleCnt > 0)
			{
				cycleCnt--;
				return;
			}

			int bitPosition = (int)(joints[nr].GearZero + joints[nr].SetPointPosition * joints[nr].GearScale);

			dynamixel.write4ByteTxOnly(port_num, PROTOCOL_VERSION, joints[nr].messageID, ADDR_PRO_GOAL_POSITION, (uint)bitPosition);
		}

		private void DynamixelSetVelocity(int nr)
		{
			if (!flagConnected) return;
			// protection against async commands
			if (cycleCnt > 0)
			{
				cycleCnt--;
				return;
			}

			// The setpoint is sent in raw register units. A negative value such as -10 is cast to
			// uint as 4294967286, the 32-bit two's complement pattern of -10.
			int bitVelocity = (int)joints[nr].SetPointVelocity;

			dynamixel.write4ByteTxOnly(port_num, PROTOCOL_VERSION, joints[nr].messageID, ADDR_PRO_GOAL_VELOCITY, (uint)bitVelocity);
		}
		/// <summary>
		/// Reads the present position of one arm joint and moves readIndex on, round-robin.
		/// </summary>
		private void DynamixelGetPosition()
		{
			if (!flagConnected) return;
			Thread.Sleep(1);
			// The port buffer is cleared first so that data left from earlier transactions does
			// not mix into this reply.
			dynamixel.clearPort(port_num);

			Thread.Sleep(1);
			int nr = readIndex;
			readIndex++;
			if (readIndex >= nrOfJoints) readIndex = 0;
			Thread.Sleep(1);
			int temp = (int)dynamixel.read4ByteTxRx(port_num, PROTOCOL_VERSION, joints[nr].messageID, ADDR_PRO_PRESENT_POSITION);
			// On a communication or packet error, the joint keeps its previous Position and
			// status.
			if (dynamixel.getLastTxRxResult(port_num, PROTOCOL_VERSION) != COMM_SUCCESS || dynamixel.getLastRxPacketError(port_num, PROTOCOL_VERSION) != 0)
			{
				return;
			}

			// Inverse of the setpoint conversion: 2699 counts with GearZero 2048 and GearScale
			// 651.9 gives about 0.9986.
			joints[nr].Position = (temp - joints[nr].GearZero) / joints[nr].GearScale;
			string status = "NoError";
			joints[nr].status = status;
		}

		/// <summary>
		/// Copies each joint's last measured position out and also makes it the joint's position
		/// setpoint. jointValues needs room for every counted joint.
		/// </summary>
		public override void GetJoints(ref double[] jointValues)
		{
			for (int i = 0; i < nrOfJoints + nrOfExternalJoints + nrOfPlatformJoints + nrOfGripperJoints; i++)
			{
				jointValues[i] = joints[i].Position;
				joints[i].SetPointPosition = joints[i].Position;
			}
		}

		public override void GetGripperPos(ref double[] gripperValues)
		{
			try
			{
				if (nrOfGripperJoints > 0)
				{
					// With one gripper, this index is nrOfJoints, the slot InitTool filled; an
					// index error is logged, not thrown.
					gripperValues[0] = joints[nrOfJoints + nrOfGripperJoints - 1].Position;
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat("GetGripperPos: {0}", ex.Message);
			}
		}

		public override void SetToZeroPos(int joint)
		{
			log.InfoFormat("Cannot set Servo modules to zero!");
		}

		/// <summary>
		/// Checks the connection first, then the enable state. The message is logged only when it
		/// differs from the previous call's, which is kept in lastStatus.
		/// </summary>
		public override void GetError(ref string ec, ref string ecs)
		{
			string error = "no error";
			string status = "No Error";

			if (!flagConnected)
			{
				error = "not connected";
				status = "Not Connected";
			}
			else if (!flagEnabled)
			{
				error = " - motor not enabled";
				status = " MNE";
			}
			error = "Status: " + error;
			if (!error.Equals(lastStatus))
			{
				log.InfoFormat(error);
			}
			lastStatus = error;
			ec = error;
			ecs = status;
		}

		/// <summary>
		/// Each entry below nrOfAllModules is set to MNE regardless of connection or enable state;
		/// the int overload below does the same with code 4.
		/// </summary>
		public override void GetError(ref string[] jointErrors)
		{
			for (int i = 0; i < nrOfAllModules; i++)
			{
				jointErrors[i] = " MNE";
			}
		}
		public override void GetError(ref int[] jointErrorCodes)
		{
			for (int i = 0; i < nrOfAllModules; i++)
			{
				jointErrorCodes[i] = 4;    // MNE
			}
		}

		public override double GetFrequency()
		{
			return 0.0;
		}

		public override bool GetConnectionStatus()
		{
			return flagConnected;
		}
	}
}
