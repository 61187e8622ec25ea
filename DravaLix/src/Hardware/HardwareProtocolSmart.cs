/*
 * Drives servo joints, an optional bus gripper and digital I/O modules by building 64-byte frames
 * and passing them to HardwareInterface.Instance.WriteCAN. Init reads the robot XML file into the
 * joints array, sizes the per-slot filters and registers CallbackDataReceived. The joints array
 * holds arm joints first, then the gripper slot added by InitTool, then the DIO slots. The
 * callback decodes incoming frames into each slot's Position and errorCode. Connect sends a fixed
 * setup sequence per joint; after EnableMotor(true), each SetJoints call smooths the targets,
 * converts them to raw counts and sends them in one frame, while GetJoints requests every position
 * and reads what the callback has stored.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DataTypes;
using log4net;

namespace Hardware
{
	public class HardwareProtocolSmart : HardwareProtocol
	{
		public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Created in Init only for the BELBEFENBridge bus type and used to carry the receive
		/// callback; sending goes through HardwareInterface.Instance.
		/// </summary>
		HardwareInterface hwInterface;

		private string RobotName;
		private string RobotType;
		private double frequency;
		/// <summary>
		/// Rolling counter appended to each SetJoints frame, running 0 to 99 (99 wraps to 0).
		/// </summary>
		private int timeStamp = 0;
		/// <summary>
		/// Gate for SetJoints: cleared by Init, Connect, Disconnect and EnableMotor(false), and set
		/// only by EnableMotor(true).
		/// </summary>
		private bool flagAllMotorsEnabled = false;
		private string lastStatus;
		private long cycleTime = 50;
		private long cycleTimeInTics = 500000;
		/// <summary>
		/// When true, SetJoints sends nothing; Init clears it.
		/// </summary>
		private bool flagStopTransmittsion = false;
        /// <summary>
        /// Indexed the same way as joints; Init replaces it once the joint count is known.
        /// </summary>
        private FilterAverage[] jointFilter = new FilterAverage[12];

		public override string ProtocolName
		{ 
			get
			{
				return "Smart";
			}
		}

		public HardwareProtocolSmart() : base()
		{
			frequency = 0;
            // Only the first eight of twelve slots get a filter here, so filters exist before Init
            // resizes the array.
            for (int i = 0; i < 8; i++)
                jointFilter[i] = new FilterAverage(3);
		}

		public override void Init(string name, string type, string filename)
		{
			RobotName = name;
			RobotType = type;
			nrOfJoints = 0;
			flagAllMotorsEnabled = false;
			flagStopTransmittsion = false;

			// Default kept when the file has no BusConfiguration element or cannot be read, so the
			// bridge interface is still created.
			string busType = "BELBEFENBridge";
			try
			{
				using (XmlTextReader reader = new XmlTextReader(filename))
				{
					reader.MoveToContent();
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "BusConfiguration")
							{
								busType = reader.GetAttribute("Type");
								if (busType == "BELBEFENBridge")
								{
									cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
									// Replaced later in Init whenever the bus type is
									// BELBEFENBridge.
									cycleTimeInTics = 50 * cycleTime * 10000;
								}
							}

							if (reader.Name == "Joints")
							{
								nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
								nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules; 
								// Room for the arm joints plus six extra slots: slot n holds the
								// gripper and the rest hold DIO modules, e.g. 6 joints gives 12
								// slots with the gripper at 6 and DIO at 7 to 11.
								joints = new JointData[nrOfJoints + 1 + 5];
                                jointFilter = new FilterAverage[nrOfJoints + 1 + 5];
                                for (int i = 0; i < nrOfJoints + 1 + 5; i++)
                                    jointFilter[i] = new FilterAverage(3);
							}

							// Only names "Joint0" to "Joint{n-1}" match, and n stays 0 until the
							// Joints element is read, so Joints must come before its joint
							// elements.
							for (int nbr = 0; nbr < nrOfJoints; nbr++ )
							{
								string curjoint = "Joint" + nbr;
								if (reader.Name == curjoint)
								{
										joints[nbr].typeOfJoint = JointTypes.servoDrive;

										string messageID = reader.GetAttribute("ID");
										// The byte cast keeps only the low 8 bits, e.g. ID 300
										// becomes 44.
										joints[nbr].messageID = (byte)int.Parse(messageID);
										joints[nbr].GearScale = double.Parse(reader.GetAttribute("GearScale"), CultureInfo.InvariantCulture);
										joints[nbr].GearZero = double.Parse(reader.GetAttribute("GearZero"), CultureInfo.InvariantCulture);
										joints[nbr].SetPointPosition = 0;
										// Lower-cased so the "rs485" comparisons elsewhere match
										// any casing; a missing attribute throws and leads to the
										// defaults below.
										joints[nbr].bus = reader.GetAttribute("Bus").ToLower();
										joints[nbr].torque = int.Parse(reader.GetAttribute("Torque"));
										joints[nbr].complianceSlope = int.Parse(reader.GetAttribute("ComplianceSlope"));
										joints[nbr].motorEnabled = 0;
								}
							}
						}
					}
					reader.Close();
				}

				log.InfoFormat("Robot ini file for SmartProtocol read");
			}
			catch (Exception e)
			{
				// Any failure, such as a missing file, attribute or bad number, discards
				// everything parsed so far and installs one default joint: ID 1, GearScale 3,
				// GearZero 512, range -1000 to 1000, with cycleTime 100.
				log.ErrorFormat("Could not read robot ini file for Smart Protocol - using standard values ({0})", e.Message);
				cycleTime = 100;

				nrOfJoints = 1;
				joints = new JointData[nrOfJoints + 1 + 5];
				gearRatio = new float[nrOfJoints];
				gearZero = new int[nrOfJoints];

				joints[0].messageID = 1;
				joints[0].Min = -1000;
				joints[0].Max = 1000;
				joints[0].GearScale = 3;
				joints[0].GearZero = 512;
				gearRatio[0] = 3;
				gearZero[0] = 512;
				joints[0].SetPointPosition = 0;
				joints[0].motorEnabled = 0;
			}

			if (busType.ToLower() == "belbefenbridge")
			{
				hwInterface = new HardwareInterfaceBELBEFENBridge();
				// cycleTime 50 gives 5*50*10000 = 2,500,000; the fallback value 100 gives
				// 5,000,000.
				cycleTimeInTics = 5 * cycleTime * 10000;

				// lees de callback in
				HardwareInterface.ReceiveCallbackHandler cb = new HardwareInterface.ReceiveCallbackHandler(CallbackDataReceived);
				// From here on, frames received by the interface are decoded by
				// CallbackDataReceived.
				hwInterface.myReceiveCallback = cb;
			}
		}

		/// <summary>
		/// Adds the gripper only for a ToolLink using Protocol "bus", placing it at slot nrOfJoints
		/// (6 joints puts it at slot 6). A repeat call rewrites the same slot because the count is
		/// set, not incremented. The gripper's filter is built with 50 instead of 3.
		/// </summary>
		public override void InitTool()
		{
			if (ToolLink == null)
			    return;
			if (ToolLink.Protocol == "bus")
			{
				nrOfGripperJoints = 1;
				nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules; 
				int g = nrOfJoints + nrOfGripperJoints - 1;

				joints[g].typeOfJoint = JointTypes.servoDrive;
				joints[g].GearScale = ToolLink.gearScale;
				joints[g].GearZero = ToolLink.gearZero;
				joints[g].CurrentScale = ToolLink.currentScale;
				joints[g].CurrentZero = ToolLink.currentZero;
				joints[g].messageID = (byte)ToolLink.id;
                joints[g].Min = ToolLink.motionMin;
                joints[g].Max = ToolLink.motionMax;
				joints[g].Position = ToolLink.CurrentState;
				joints[g].SetPointPosition = ToolLink.DesiredState;
				joints[g].bus = ToolLink.bus;
				joints[g].torque = ToolLink.torque;
				joints[g].complianceSlope = ToolLink.complianceSlope;
				jointFilter[g] = new FilterAverage(50);

				log.InfoFormat("Added Gripper joint to the CANopen bus on ID {0}", ToolLink.id);
			}
		}

		/// <summary>
		/// Appends after joints and gripper: with 6 joints and a gripper, the first module lands in
		/// slot 7. Because DIO slots start after the gripper, InitTool has to run first or the
		/// gripper reuses the first DIO slot. A fourth module is refused.
		/// </summary>
		public override void InitDIOModules(int id)
		{
			if (nrOfDIOModules == 3)
		    {
		        log.ErrorFormat("Cannot add more then 3 DIO modules!");
		        return;
		    }
		    nrOfDIOModules++;
		    nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules; 

		    joints[nrOfAllModules-1].typeOfJoint = JointTypes.digitalInOut;
		    joints[nrOfAllModules-1].messageID = (byte)id;
		    log.InfoFormat("Added DIO module nr. {0} on ID {1}", nrOfDIOModules, id);
		}

		public override void GetDIOModules(out Byte[] ids)
		{
		    // The modules occupy the last nrOfDIOModules slots: with 6 joints, a gripper and 2
		    // modules, nrOfAllModules is 9 and slots 7 and 8 are read.
		    ids = new Byte[nrOfDIOModules];

		    for (int i = 0; i < nrOfDIOModules; i++)
		        ids[i] = joints[nrOfAllModules-nrOfDIOModules+i].messageID;
		}

		/// <summary>
		/// Rewinds the module count and rewrites the slots from the first DIO position, stopping at
		/// the first zero ID. The zero entry is written but not counted: {5,7,0,9} leaves two
		/// modules.
		/// </summary>
		public override void SetDIOModules(Byte[] ids)
		{
		    if (ids.Length > 3)
		        log.Error("Cannot add more then 3 DIO modules!");

		    int index = nrOfAllModules - nrOfDIOModules;
		    nrOfAllModules -= nrOfDIOModules;
		    nrOfDIOModules = 0;

		    for (int i = 0; (i < ids.Length) && (i < 5); ++i)
		    {
                joints[index + i].typeOfJoint = JointTypes.digitalInOut;
                joints[index + i].messageID = ids[i];
                if (ids[i] == 0)
                    break;
		        ++nrOfDIOModules;
		    }
		    nrOfAllModules += nrOfDIOModules;
		}

		/// <summary>
		/// Connects the shared interface, then configures every joint including the gripper, so
		/// InitTool must run before this. Each setting goes out as a 0x30 frame followed by a 0x40
		/// frame with the same payload, 100 ms apart. That is ten frames and about one second per
		/// joint.
		/// </summary>
		public override void Connect()
		{
			flagAllMotorsEnabled = false;

			HardwareInterface.Instance.Connect();

		// eerst motor uitzetten, gearscale en zero goedzetten, motor aanzetten
		for( int nbr = 0; nbr < nrOfJoints + nrOfGripperJoints; nbr++ )
			{
				 	int id = joints[nbr].messageID;
				 	
			byte [] data = new byte[64];
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x30;

			// Bus byte is 1 for "rs485" and 0 otherwise, the same rule SetJoints and GetPosition
			// use.
			if(joints[nbr].bus == "rs485"){
				data[2] = (byte) 0x01;		//based on the robotis servo this is on the other bus.
				}
			else{
				 data[2] = (byte) 0x00;
				}
				
			data[3] = (byte) id;		// Controller ID
			data[4] = (byte) 0x01;		// read write mode 
			data[5] = (byte) 28;		// cw compliance slope

			// The compliance slope is cut to one byte.
			data[6] = (byte)joints[nbr].complianceSlope;

			data[7] = (byte) 0;
			
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x40;
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
           		Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x30;
			data[5] = (byte) 29;
			data[6] = (byte)joints[nbr].complianceSlope;
			
	        HardwareInterface.Instance.WriteCAN( 0, data, 64, false ); 
            Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x40;
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false ); 
            Thread.Sleep(100);
			
			// turn motor off
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x30;
			data[5] = (byte) 0x1a;
			data[6] = (byte) 10;
			
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x40;
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			// gearscale and zero
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x30;
			data[5] = (byte) 0x1b;
			data[6] = (byte) 10;
			
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x40;
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			// torque
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x30;
			// Mode changes from 1 to 2 for the frames carrying the two-byte torque; the array is
			// recreated for each joint, so the next joint starts again with 1.
			data[4] = (byte) 0x02;
			data[5] = (byte) 0x22;
			// Low byte first: torque 1023 gives 0xFF then 0x03.
			data[6] = (byte) (joints[nbr].torque % 256);
			data[7] = (byte) (joints[nbr].torque / 256);
			
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);
			
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x40;
			HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
            Thread.Sleep(100);

		   }
		}

		public override void Disconnect(bool bJoin)
		{
			// Stays cleared after a reconnect until EnableMotor(true) is called again.
			flagAllMotorsEnabled = false;

			if (HardwareInterface.Instance != null)
				HardwareInterface.Instance.Disconnect();
		}

		public override string GetErrorShort()
		{
			string ec="";
			string ecs="";

			GetError(ref ec, ref ecs);

			return ecs;
		}

		public override string GetError()
		{
			string ec="";
			string ecs="";

			GetError(ref ec, ref ecs);

			return ec;
		}

		/// <summary>
		/// Always reports no error; the text is logged only when it differs from lastStatus, so
		/// only the first call logs.
		/// </summary>
		public override void GetError(ref string ec, ref string ecs)
		{
			string errorcode="";
			string errorcodeshort="";

			errorcode = "Status: no error";
			errorcodeshort = "No Error";


			if (!errorcode.Equals(lastStatus))
				log.InfoFormat(errorcode);

			lastStatus = errorcode;
			ec = errorcode;
			ecs = errorcodeshort;
		}

		/// <summary>
		/// The caller's array must hold nrOfAllModules entries, in joints order.
		/// </summary>
		public override void GetError(ref string[] jointErrors)
		{
			for (int i = 0; i < nrOfAllModules; i++)
				jointErrors[i] = joints[i].status;
		}
		

		public override void ResetError()
		{
			log.Info("Reset errors");
		}

		/// <summary>
		/// Only sets local state and sends no frame. Disabling clears the flag but leaves each
		/// motorEnabled value, so GetMotorEnabled, which reads those values, is unaffected.
		/// </summary>
		public override void EnableMotor(bool enable)
		{
		    if(enable)
		    {
		        for (int indx = 0; indx < nrOfJoints + nrOfGripperJoints; indx++)
		            joints[indx].motorEnabled = 1;
		        flagAllMotorsEnabled = true;
		    }
		    else
		    {
		        flagAllMotorsEnabled = false;
		    }
		}
		public override bool GetMotorEnabled()
		{
			bool allEnabled = true;

			// With no joints the result is false; otherwise it is true only if every arm joint and
			// the gripper equal motorState.StateOn.
			if (nrOfJoints == 0)
				allEnabled = false;
			
			for(int i=0; i<nrOfJoints + nrOfGripperJoints; i++)
				{
					if (joints[i].motorEnabled != (int)motorState.StateOn)
						allEnabled = false;
				}

			return allEnabled;
		}

		public override void SetJoints(RobotState rs)
		{
			if (!GetConnectionStatus())
				return;

			if (flagStopTransmittsion)
				return;

			if (!flagAllMotorsEnabled) 
				return;
				
			int nrOfit = 0;
		    
			byte[] data = new byte[64];
			// Frame type 4 with the entry count, then six bytes per entry from data[2]: bus, ID,
			// position high and low, velocity high and low. A two-byte trailer follows the last
			// entry. With 64 bytes, at most ten entries fit before the trailer.
			data[0] = (byte) 4;
			data[1] = (byte)(nrOfJoints + nrOfGripperJoints);
			double x = 0;

            for (int nbr = 0; nbr < nrOfJoints + nrOfGripperJoints; nbr++)
            {
                if (nrOfGripperJoints > 0)
                {
                    // When a gripper is present, the last slot takes ToolLink.hwPosition and the
                    // other slots take rs.axis; each value passes through its slot's filter.
                    if (nbr == nrOfJoints + nrOfGripperJoints - 1)
                        x = jointFilter[nbr].GetNewAverage(ToolLink.hwPosition);
                    else
                        x = jointFilter[nbr].GetNewAverage(rs.axis[nbr]);
                }
                else
                    x = jointFilter[nbr].GetNewAverage(rs.axis[nbr]);

			// only set the position when the motor state is defined
    	        if(!flagAllMotorsEnabled)
    	             x = joints[nbr].Position;  //we cannot get or test or set position since is can move and generate a fault.
    	             
             // Speed grows with the square of a quarter of the distance, clamped to 10..800. From
             // Position 0, target 100 gives 25 and then 625, target 200 gives 2500 and then 800,
             // and target 8 gives 4 and then 10.
             double diff = Math.Abs(joints[nbr].Position - x)/4.0 + 0/20; //we also give the motor a smaller velocity setpoint, since opposed to RAPID we do not use the trap velocities
             int vel = (int)(diff*diff);
		     if (vel > 800)
		       vel = 800;
		     else if (vel < 10)
		       vel = 10;
                    
             // Keeps the filtered target in joint units, before the conversion to raw counts.
             joints[nbr].SetPointPosition = x;

                // With GearZero 512 and GearScale 3, target 10 becomes 542, sent big-endian as
                // 0x02 0x1E; only the low 16 bits are sent.
                x = joints[nbr].GearZero + (x * joints[nbr].GearScale);
                int val = (int)x;

                byte b1 = 0;
                if (joints[nbr].bus == "rs485")
                {
                    b1 = (byte)0x01;    //based on the robotis servo this is on the other bus.
                }
                else
                {
                    b1 = (byte)0x00;
                }

                data[2 + (6 * nrOfit)] = b1;
                data[3 + (6 * nrOfit)] = joints[nbr].messageID;
                data[4 + (6 * nrOfit)] = (byte)((val >> 8) & 0xFF);
                data[5 + (6 * nrOfit)] = (byte)(val & 0xFF);
                data[6 + (6 * nrOfit)] = (byte)((vel >> 8) & 0xFF);
                data[7 + (6 * nrOfit)] = (byte)(vel & 0xFF);
                nrOfit++;
            }

			timeStamp = (timeStamp + 1) % 100;
			// For 3 entries the trailer lands at data[20] (0) and data[21] (timeStamp).
			data[2 + (6 * (nrOfJoints + nrOfGripperJoints))] = (byte) 0x00;
			data[3 + (6 * (nrOfJoints + nrOfGripperJoints))] = (byte) timeStamp;

			try
			{
				HardwareInterface.Instance.WriteCAN(0, data, 64, false);
			}
			catch (Exception e)
			{
				// A failed write drops this frame, and timeStamp has already advanced.
				log.Error(e.Message);
			}
		}
		
		
		/// <summary>
		/// Ignores null or short frames and handles two kinds: status frames and single-position
		/// replies.
		/// </summary>
		public void CallbackDataReceived(int mid, int length, byte[] data, long time)
        {
			if (data == null || data.Length < 3 || joints == null)
				return;

			if (data[1] == 9)
			{
				// Status records are six bytes from data[3]: error code, then raw position high
				// and low. They are applied to slots by order, not by ID, e.g. raw 542 with
				// GearZero 512 and GearScale 3 gives 10. The loop stops at the stated count, at
				// the last slot, or when a record would run past the data.
				int nrit = data[2];
				for (int nit = 0; nit < nrit && nit < joints.Length && 5 + (6 * nit) < data.Length; nit++)
				{
					int errorCode = data[3 + (6 * nit)];
					joints[nit].errorCode = errorCode;
					double position = ((data[4 + (6 * nit)] * 256) + data[5 + (6 * nit)] - joints[nit].GearZero) / joints[nit].GearScale;
					joints[nit].Position = position;
				}
			}

            if (data[1] == 0x50)
            {
                // Reply to GetPosition: motor ID in data[3] and raw big-endian position in
                // data[4..5], applied to the first arm or gripper slot whose messageID matches.
                if (data[2] == 07 && data.Length > 5)
                {
                    int motornmr = data[3];
                    int motorpos = data[4] * 256 + data[5];
					int i = 0;
                    for (i = 0; i < nrOfJoints + nrOfGripperJoints && i < joints.Length; i++)
                    {
                        if (joints[i].messageID == motornmr)
                        {
                            double position = (motorpos - joints[i].GearZero) / joints[i].GearScale;
                            joints[i].Position = position;
                            break;
                        }
                    }
                    if (i < joints.Length)
                        log.InfoFormat("Joint {0} Position: {1}", motornmr, joints[i].Position);

                }
            }
		}

		/// <summary>
		/// Only logs; no frame is sent.
		/// </summary>
		public override void SetToZeroPos(int joint)
		{
		        log.InfoFormat("Cannot set Servo modules to zero!");
		}

		/// <summary>
		/// Covers arm joints only, not the gripper; an array that is too short is logged instead of
		/// thrown.
		/// </summary>
		public override void GetVelocity(ref double[] velocityValues)
		{
			try
		    {
		        for (int indx = 0; indx < nrOfJoints; indx++)
		        {
		            velocityValues[indx] = joints[indx].Velocity;
		        }
		    }
		    catch (Exception e)
		    {
		        log.Error(e.Message);
		    }
		}

		/// <summary>
		/// Asks each slot for its position 50 ms apart and then waits 10 ms more, so 7 slots block
		/// for about 360 ms. Replies arrive through CallbackDataReceived, so the returned values
		/// are whatever has arrived by then. Resetting the filters makes the next SetJoints average
		/// start from these positions.
		/// </summary>
		public override void GetJoints(ref double[] jointValues)
		{
            for (int i = 0; i < nrOfJoints + nrOfGripperJoints; ++i )
            {
                GetPosition(i);
                Thread.Sleep(50);
            }
            Thread.Sleep(10);

			try
			{
                for (int i = 0; i < nrOfJoints + nrOfGripperJoints; ++i)
                {
                    jointValues[i] = joints[i].Position;
                    jointFilter[i].ResetFilterToValue(joints[i].Position);
                }
            
			}
			catch (Exception e)
			{
				log.Error(e.Message);
			}
				
		}

		public override void GetGripperPos(ref double[] gripperValues)
		{
			try
			{
				if(nrOfGripperJoints > 0)
					gripperValues[0] = joints[nrOfJoints+nrOfGripperJoints-1].Position;
			}
			catch(Exception e)
			{
				log.ErrorFormat("ProtocolSmart GetGripperPos: {0}", e.Message);
			}

		}

		public override double GetFrequency()
		{
			// Reports the stored value only while the interface is connected, and 0 otherwise.
			if (HardwareInterface.Instance != null && HardwareInterface.Instance.connected)
			    return frequency;
			
			return 0;
		}

		public override bool GetConnectionStatus()
		{
			return (HardwareInterface.instance != null && HardwareInterface.Instance.connected);
		}




		/// <summary>
		/// Start and end IDs are cut to one byte each.
		/// </summary>
		public void PingRobotisServos(int startID, int endID)
		{
			byte [] data = new byte[64];
			data[0] = (byte) 0x60;
			data[1] = (byte) startID;
			data[2] = (byte) endID;
			
			try
			{
				HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
			}
			catch (Exception e)
			{
				log.Error(e.Message);
			}
		}
		
		/// <summary>
		/// Carries the old ID, then the new ID twice, with no bus byte.
		/// </summary>
		public void ChangeRobotisID(int oldID, int newID){
			byte [] data = new byte[64];
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x20;
			data[2] = (byte) oldID;
			data[3] = (byte) newID;
			data[4] = (byte) newID;
			try
			{
				HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
			}
			catch (Exception e)
			{
				log.Error(e.Message);
			}
		}
		
		/// <summary>
		/// The id parameter is a slot index into joints; the frame carries that slot's bus byte and
		/// messageID.
		/// </summary>
		public void GetPosition(int id)
		{
			byte [] data = new byte[64];
			data[0] = (byte) 0x50;
			data[1] = (byte) 0x07;
			if(joints[id].bus == "rs485"){
				data[2] = (byte) 0x01;		//based on the robotis servo this is on the other bus.
				}
			else{
				 data[2] = (byte) 0x00;
				}			
			data[3] = (byte) joints[id].messageID;
			
			try
			{
				HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
			}
			catch (Exception e)
			{
				log.Error(e.Message);
			}
		}

	  	/// <summary>
	  	/// Sends id straight as the bus ID with no bus byte, and pos as raw big-endian counts
	  	/// without GearScale or GearZero; only the low 16 bits of pos are sent.
	  	/// </summary>
	  	public void SetSinglePosition(int id, int pos, int vel)
		{
			byte [] data = new byte[64];
			data[0] = (byte) 0x04;
			data[1] = (byte) 0x01;
			data[2] = (byte) id;
			int val = pos;
			data[3] = (byte) ((val >> 8) & 0xFF);
			data[4] = (byte) (val & 0xFF);
			data[5] = (byte) 0x02;
			data[6] = (byte) 0x00;

			try
			{
				HardwareInterface.Instance.WriteCAN( 0, data, 64, false );
			}
			catch (Exception e)
			{
				log.Error(e.Message);
			}
		}
	}
}
