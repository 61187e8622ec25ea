/*
 * Serves Modbus coil reads and writes for the active robot, using the shared data object as a coil
 * image between calls. ReadPoints refreshes the requested span of CoilsRead from robot, kinematic
 * and signal state, then returns a slice of that array. WritePoints turns writes into actions: it
 * sets signals and digital outputs directly, fires commands on control coils that pass
 * CoilRisingEdge, and stores the whole request in CoilsWrite last. Multi-coil groups are handled
 * once per call by moving the loop index to the group's last address. A missing license or no
 * active robot makes reads return all-false and writes do nothing.
 */
using System;
using System.Reflection;
using log4net;
using NModbus;
using DataTypes;
using Programs;
using System.IO;
using Kinematic;

namespace DravaLix.PkgModbus
{
    /// <summary>
    /// Point source for boolean Modbus points; every value it returns or stores goes through the
    /// CoilsRead and CoilsWrite arrays of the shared data object.
    /// </summary>
    class CoilSource : DataSourceBase, IPointSource<bool>
	{
		/// <summary>
		/// Shared coil and register image: CoilsRead is filled by reads, CoilsWrite records the
		/// last written values, and HoldingRegisters supplies motion and speed parameters for write
		/// commands.
		/// </summary>
		private readonly SharedData ModbusData;

		public CoilSource(SharedData data)
		{
			ModbusData = data;
		}

		// return an array of read-registers, size num
		// starting from (header) register firstAddress 
		public bool[] ReadPoints(ushort firstAddress, ushort num)
		{
			// Without a license the caller still gets an array of the requested length, all false,
			// and CoilsRead is left untouched.
			if(!GetLicenseStatus())
				return new bool[num];
			// get active robot
			RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
			if(robot == null)
				return new bool[num];

			try
			{
				// Counts loop passes and stops the loop once they exceed num, so a group jump that
				// fails to move the index forward cannot loop without end.
				int watchdog = 0;
				for (ushort i = 0; i < num; i++)
				{
					// non-existing registers
					if (watchdog++ > num)
					{
						log.ErrorFormat("Modbus: Error, Watchdog overflow detected: possible infinite loop while reading coil/discrete input {0}. Leaving loop.", firstAddress + i);
						break;
					}

					// Addresses inside a block are folded onto the block's first address so one
					// case refreshes the whole block. For example, 250 becomes 200, 370 becomes
					// 364 and 65 becomes 61.
					ushort regAddress = (ushort)(firstAddress + i);

					//Remap some space
					if (regAddress >= 200 && regAddress < 300)
						regAddress = 200;
					else if (regAddress >= 300 && regAddress < 300 + 64)
						regAddress = 300;
					else if (regAddress >= 300 + 64 && regAddress < 300 + 128)
						regAddress = 364;
					else if (regAddress >= 61 && regAddress < 61 + 12)
						regAddress = 61;

					// Addresses with no case leave their CoilsRead entry unchanged, so the final
					// copy returns whatever value it already held.
					switch (regAddress)
					{
						// [10-14]  MODULE CONNECTED
						case 10: ModbusData.CoilsRead[regAddress] = (robot.HardwareInterface.nrOfJoints > 0); break;
						case 11: ModbusData.CoilsRead[regAddress] = (robot.HardwareInterface.nrOfExternalJoints > 0); break;
						case 12: ModbusData.CoilsRead[regAddress] = (robot.HardwareInterface.nrOfGripperJoints > 0); break;
						case 13: ModbusData.CoilsRead[regAddress] = (robot.HardwareInterface.nrOfPlatformJoints > 0); break;
						case 14: ModbusData.CoilsRead[regAddress] = (robot.HardwareInterface.nrOfDIOModules > 0); break;

						// [20] NO ERROR
						// [21-30] ERROR CONDITIONS
						case 20:
						case 21:
						case 22:
						case 23:
						case 24:
						case 25:
						case 26:
						case 27:
						case 28:
						case 29:
						case 30:
                            // ORs the error words of the first 16 joints, so a bit is set if any
                            // joint reports it. For example, a joint with 4 and another with 1
                            // give 5: coils 21 and 23 go true and coil 20 goes false.
                            int regVal = 0;
                            for (int j = 0; j < 16; j++)
                                regVal |= robot.RobotState.errorStateJoints[j];
							ModbusData.CoilsRead[20] = (regVal == 0);
							ModbusData.CoilsRead[21] = (regVal & 1) != 0;
							ModbusData.CoilsRead[22] = (regVal & 2) != 0;
							ModbusData.CoilsRead[23] = (regVal & 4) != 0;
							ModbusData.CoilsRead[24] = (regVal & 8) != 0;
							ModbusData.CoilsRead[25] = (regVal & 16) != 0;
							ModbusData.CoilsRead[26] = (regVal & 32) != 0;
							ModbusData.CoilsRead[27] = (regVal & 64) != 0;
							ModbusData.CoilsRead[28] = (regVal & 128) != 0;
							ModbusData.CoilsRead[29] = (regVal & 256) != 0;
							ModbusData.CoilsRead[30] = (regVal & 512) != 0;
							// Moves the index to address 30; the loop increment then continues at
							// 31, so the rest of the 20–30 group is not recomputed. With
							// firstAddress 25, i becomes 5 and the next address read is 31.
							i = (ushort)(30 - firstAddress);
							break;

						// [37-44] KINEMATIC CONDITIONS
						case 37:
						case 38:
						case 39:
						case 40:
						case 41:
						case 42:
						case 43:
						case 44:
							KinematicState state;
							// A remote controller always reports Normal, so only coil 37 is set
							// for it.
							if (robot.IsRemoteController())
								state = KinematicState.Normal;
							else
								state = ComCentral.Instance.KinErrorHandler.KinematicErrorState;
							ModbusData.CoilsRead[37] = (state == KinematicState.Normal);
							ModbusData.CoilsRead[38] = (state == KinematicState.ErrJointLimitMin);
							ModbusData.CoilsRead[39] = (state == KinematicState.ErrJointLimitMax);
							ModbusData.CoilsRead[40] = (state == KinematicState.ErrCenterSingularity);
							ModbusData.CoilsRead[41] = (state == KinematicState.ErrOutOfReach);
							ModbusData.CoilsRead[42] = (state == KinematicState.ErrWristSingularity);
							// Coil 43 covers a whole band of states, those whose integer value is
							// 30 through 35 inclusive.
							ModbusData.CoilsRead[43] = (((int)state >= 30) && ((int)state <= 35));
							ModbusData.CoilsRead[44] = (state == KinematicState.ErrMotionNotAllowed);
							i = (ushort)(44 - firstAddress);
							break;

						// [50] MODULE CONNECTIONS
						case 50:
							ModbusData.CoilsRead[regAddress] = robot.HardwareInterface.GetConnectionStatus();
							break;
						// [53] MOTOR ON/OFF
						case 53:
							ModbusData.CoilsRead[regAddress] = robot.HardwareInterface.GetMotorEnabled();
							break;
						// [54] ALWAYS SET
						case 54:
							ModbusData.CoilsRead[regAddress] = true;
							break;
						// [60] REFERENCED
						case 60:
							ModbusData.CoilsRead[regAddress] = robot.HardwareInterface.IsFullyReferenced;
							break;

						// [61-72] MODULE REFERENCED
						case 61:
							// Modules are taken in the order joints, grippers, external joints.
							// With 6 joints, 1 gripper and 2 external joints, modules 0–5 go to
							// coils 61–66, module 6 to coil 70, and modules 7–8 to coils 67–68.
							// The loop stops at the first module past those three counts.
							int nrModules = robot.HardwareInterface.nrOfAllModules;
							int nrJoints = robot.HardwareInterface.nrOfJoints;
							int nrGrippers = robot.HardwareInterface.nrOfGripperJoints;
							int nrExternal = robot.HardwareInterface.nrOfExternalJoints;
							for (int module = 0; module < nrModules; module++)
							{
								bool refStatus = robot.HardwareInterface.joints[module].flagReferenced;
								if (module < nrJoints)
									ModbusData.CoilsRead[61 + module] = refStatus;
								else if (module < nrJoints + nrGrippers)
									ModbusData.CoilsRead[61 + 9 + module - nrJoints] = refStatus;
								else if (module < nrJoints + nrGrippers + nrExternal)
									ModbusData.CoilsRead[61 + 6 + module - nrJoints - nrGrippers] = refStatus;
								else
									break;
							}
							// Sets the index to address 72, the end of the 61–72 block, so the
							// next pass reads address 73.
							i = (ushort)(61 - firstAddress + 12 - 1);
							break;

						// [110] ZERO TORQUE MODE ALLOWED
						case 110:
							ModbusData.CoilsRead[regAddress] = robot.ZeroTorqueModeAllowed;
							break;
						// [111] ENABLE ZERO TORQUE MODE
						case 111:
							ModbusData.CoilsRead[regAddress] = robot.ZeroTorqueModeEnabled;
							break;

						// [112] IS ROBOT MOVING
						case 112:
							ModbusData.CoilsRead[regAddress] = robot.IsMoving;
							break;
						// [120] Is Program Loaded
						case 120:
							ModbusData.CoilsRead[regAddress] = robot.Ipo.IsProgramLoaded;
							break;
						// [121] Is Program Loaded Ipo2
						case 121:
							ModbusData.CoilsRead[regAddress] = robot.Ipo2.IsProgramLoaded;
							break;
						// [122] PROGRAM RUNNING
						case 122:
							ModbusData.CoilsRead[regAddress] = (robot.Ipo.RunState == RunState.Running);
							break;
						// [123] PROGRAM PAUSED
						case 123:
							ModbusData.CoilsRead[regAddress] = (robot.Ipo.RunState == RunState.Paused);
							break;
						// [124] PROGRAM STOPPED
						case 124:
							ModbusData.CoilsRead[regAddress] = (robot.Ipo.RunState == RunState.NotRunning);
							break;

						// [200] SIGNALS
						case 200:
							int nrSignals201 = 100;
							// Copies 100 signal states into coils 200–299. If the source array is
							// shorter, Array.Copy throws and the catch returns all-false.
							Array.Copy(GlobalSignalsSingleton.Instance.GetSignals(), 0, ModbusData.CoilsRead, 200, nrSignals201);
							i = (ushort)(299 - firstAddress);
							break;

						// [300] DOUT
						case 300:
							int nrOut = 64;
							// Mirrors the 64 digital outputs into coils 300–363, then skips to
							// 364.
							Array.Copy(robot.RobotState.digitalOut, 0, ModbusData.CoilsRead, 300, nrOut);
							i = (ushort)(363 - firstAddress);
							break;

						// [364] DIN
						case 364:
							int nrIn = 64;
							// Mirrors the 64 digital inputs into coils 364–427; this block is
							// read-only, since WritePoints has no case for it.
							Array.Copy(robot.RobotState.digitalIn, 0, ModbusData.CoilsRead, 364, nrIn);
							i = (ushort)(427 - firstAddress);
							break;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception discards the partial refresh from the result and returns
				// all-false, although CoilsRead keeps the entries already updated.
				log.ErrorFormat(App.LoadString("MBDS_ErrCoilRead"), e.Message);
				return new bool[num];
			}

			// if we haven't returned (encountered an exception), do it now
			bool[] registers = new bool[num];
			// Requests that run past the end of CoilsRead are clipped, so the trailing entries of
			// the result stay false.
			if (firstAddress < ModbusData.CoilsRead.Length)
			{
				int count = Math.Min(num, ModbusData.CoilsRead.Length - firstAddress);
				Array.Copy(ModbusData.CoilsRead, firstAddress, registers, 0, count);
			}
			return registers;
		}


		// Write several registers, indexed by "firstaddress"
		// no return value
		public void WritePoints(ushort firstAddress, bool[] newRegisters)
		{
			// Writes are silently dropped when unlicensed or when no robot is active; CoilsWrite
			// is then not updated either.
			if(!GetLicenseStatus())
				return;
			// get active robot
			RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
			if (robot == null)
				return;
			try
			{
				int watchdog = 0;
				int num = newRegisters.Length;
				for (int i = 0; i < num; i++)
				{
					if (watchdog++ > num)
					{
						log.ErrorFormat("Modbus: Error, Watchdog overflow detected: possible infinite loop while writing coil {0}. Leaving loop.", firstAddress + i);
						break;
					}
					ushort regAddress = (ushort)(firstAddress + i);
					int nrSignals = 100;
					// Writes to the signal block take as many values as fit before address 300.
					// With firstAddress 250 and 10 values, signals 50–59 are set and i becomes 49,
					// which ends the loop.
					if (regAddress >= 200 && regAddress < 200 + nrSignals)
					{
						int regOffset = regAddress - 200;
						int count = Math.Min(num - i, nrSignals - regOffset);
						for (int j = 0; j < count; j++)
							GlobalSignalsSingleton.Instance.SetSignalState(regOffset + j, newRegisters[i + j]);

						// Jumps to address 299 so the values already applied are not applied again
						// one by one.
						i = 299 - firstAddress;
					}
					else if (regAddress >= 300 && regAddress < 300 + 64)
					{
						int regOffset = regAddress - 300;
						// Uses the same clipping as the signal block, limited to the 64 outputs at
						// addresses 300–363.
						int count = Math.Min(newRegisters.Length - i, 64 - regOffset);

						for (int j = 0; j < count; j++)
						{
							robot.SetManualDOut(regOffset + j, newRegisters[i + j]);
						}
						i = 363 - firstAddress;
					}
					else
					{
						// check control registers
						switch (regAddress)
						{
							// [122-143] PROGRAM CONTROL
							case 122:	// PROGRAM START
								// Each command coil acts only when CoilRisingEdge returns true.
								// CoilsWrite is overwritten after the loop, so it still holds the
								// previous call's values while these checks run.
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.StartProgram();
								break;

							case 123:	// PROGRAM PAUSE
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.PauseProgram(StopReason.USER);
								break;

							case 124:	// PROGRAM STOP
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.StopProgram(StopReason.USER);
								break;

							case 135:	// CLEAR PROGRAM
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.Ipo.RemoveAllPrograms();
								SaveProject();
								break;

							case 136:	// CLEAR PROGRAM Ipo2
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.Ipo2.RemoveAllPrograms();
								SaveProject();
								break;
							case 140:	// SAVE PROGRAM 
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								if (robot.Ipo.CountPrograms <= 0)
									break;
								string filename = robot.Ipo.Program(0).fileName;
								// A program with the name "n/a" that has commands is saved under
								// DataDirectory/Programs as autoGen.xml. A program still named
								// "n/a" with no commands is not written.
								if ((filename == "n/a") && (robot.Ipo.Program(0).CountCommands > 0))
								{
									filename = Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "Programs"), "autoGen.xml");
								}
								if (filename != "n/a")
									robot.Ipo.WriteProgram(filename);
								break;
							case 141:	// CLEAR LAST COMMAND
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								if (robot.Ipo.CountPrograms <= 0)
									break;
								robot.Ipo.Program(0).RemoveCommand(-1);
								break;
							case 142:	// TEACH PTP
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								if (robot.Ipo.CountPrograms <= 0)
									break;
								// Converts the speed register by a factor of 0.1, so a register
								// value of 500 gives an override of 50.0.
								double speedOvr = 0.1 * ModbusData.HoldingRegisters[180];
								robot.Ipo.AddJoint(robot.RobotState, speedOvr);
								break;
							// [143] Teach CP
							case 143:
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								if (robot.Ipo.CountPrograms <= 0)
									break;
								double speedOvr143 = 0.1 * ModbusData.HoldingRegisters[180];
								robot.Ipo.AddLin(robot.RobotState, speedOvr143);
								break;

							// [50-53] CONNECTION
							case 50:	// CHANGE CONNECTION STATE
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								// Toggles the link: disconnects when connected, otherwise
								// connects.
								if (robot.GetHWConnection())
									robot.DisconnectFromHardware(false);
								else
									robot.ConnectToHardwareDirect();
								break;

							case 51:	// SHUTDOWN COMPUTER
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								App.ShutdownComputer();
								break;

							case 52:	// RESET ERROR
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ResetError();
								break;

							case 53:	// MOTOR ON/OFF
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								// Toggles the motor; enabling first calls ResetError so that a
								// pending error is cleared before EnableMotor.
								if (robot.HardwareInterface.GetMotorEnabled())
									robot.DisableMotor();
								else
								{
									robot.ResetError();
									robot.EnableMotor();
								}
								break;

							// [60-73] MANUAL REFERENCING
							case 60:	// ALL JOINTS REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceAllJoints();
								break;

							case 61:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(0);
								break;
							case 62:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(1);
								break;
							case 63:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(2);
								break;
							case 64:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(3);
								break;
							case 65:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(4);
								break;
							case 66:	// SINGLE JOINT REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(5);
								break;
							case 67:	// SINGLE EXTERNAL REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleExternalJoint(0);
								break;
							case 68:	// SINGLE EXTERNAL REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleExternalJoint(1);
								break;
							case 69:	// SINGLE EXTERNAL REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleExternalJoint(2);
								break;
							case 70:	// SINGLE GRIPPER REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								// Gripper, platform and manipulator joints are indexed after the
								// main joints; with 6 joints, coils 70, 71 and 72 reference
								// indices 6, 7 and 8.
								robot.ReferenceSingleJoint(robot.HardwareInterface.nrOfJoints);
								break;
							case 71:	// SINGLE PLATFORM REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(robot.HardwareInterface.nrOfJoints + 1);
								break;
							case 72:	// SINGLE MANIPULATOR REFERENCING
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.ReferenceSingleJoint(robot.HardwareInterface.nrOfJoints + 2);
								break;
							case 73:	// SET HOME TO ZERO POSITION
								if (!ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
									break;
								robot.SetToZero();
								break;

							// [100-102] MOVE CARTESIAN
							case 100: // MOVE LINEAR
							case 101: // MOVE RELATIVE BASE
							case 102: // MOVE RELATIVE TOOL
								if (ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
								{
									Vector3 pos;
									{
										// Each coordinate is a pair of holding registers combined
										// by ToInt and scaled by 0.01, so a combined value of
										// 12345 gives 123.45.
										double cx = 0.01 * ToInt(ModbusData.HoldingRegisters[130], ModbusData.HoldingRegisters[131]);
										double cy = 0.01 * ToInt(ModbusData.HoldingRegisters[132], ModbusData.HoldingRegisters[133]);
										double cz = 0.01 * ToInt(ModbusData.HoldingRegisters[134], ModbusData.HoldingRegisters[135]);
										pos = new Vector3(cx, cy, cz);
									}
									Vector3 zyx;
									{
										double cx = 0.01 * ToInt(ModbusData.HoldingRegisters[136], ModbusData.HoldingRegisters[137]);
										double cy = 0.01 * ToInt(ModbusData.HoldingRegisters[138], ModbusData.HoldingRegisters[139]);
										double cz = 0.01 * ToInt(ModbusData.HoldingRegisters[140], ModbusData.HoldingRegisters[141]);
										zyx = new Vector3(cx, cy, cz);
									}
									Vector3 ext;
									{
										// The external axes read registers 154–159, the same
										// registers the joint moves use for joints 6–8.
										double cx = 0.01 * ToInt(ModbusData.HoldingRegisters[154], ModbusData.HoldingRegisters[155]);
										double cy = 0.01 * ToInt(ModbusData.HoldingRegisters[156], ModbusData.HoldingRegisters[157]);
										double cz = 0.01 * ToInt(ModbusData.HoldingRegisters[158], ModbusData.HoldingRegisters[159]);
										ext = new Vector3(cx, cy, cz);
									}
									double speed = 0.1 * ModbusData.HoldingRegisters[180];
									if (regAddress == 100)//Move Linear
									{
										robot.Ipo3.MoveLinear(pos, zyx, ext, speed);
									}
									else if (regAddress == 101)//Move Relative Base
									{
										robot.Ipo3.MoveRelativeBase(pos, zyx, ext, speed);
									}
									else if (regAddress == 102)//Move Relative Tool
									{
										robot.Ipo3.MoveRelativeTool(pos, zyx, ext, speed);
									}
								}
								// Only the first address of 100–102 reached in a call is checked.
								// The index then jumps past 102, so a write covering 100–102 tests
								// the edge on 100 alone.
								i = 102 - firstAddress;
								break;
							case 103:	// MOVE JOINT
							case 104:	// MOVE RELATIVE JOINT
								if (ModbusData.CoilRisingEdge(regAddress, newRegisters, firstAddress))
								{
									// Fills joints 0–5 from register pairs starting at 142 and
									// joints 6–8 from pairs starting at 154, each scaled by 0.01.
									double[] joints = new double[9];
									for (int a = 0; a < 6; a++)
									{
										joints[a] = 0.01 * ToInt(ModbusData.HoldingRegisters[142 + 2 * a], ModbusData.HoldingRegisters[142 + 2 * a + 1]);
									}
									for (int a = 0; a < 3; a++)
									{
										joints[a+6] = 0.01 * ToInt(ModbusData.HoldingRegisters[154 + 2 * a], ModbusData.HoldingRegisters[154 + 2 * a + 1]);
									}
									double speed = 0.1 * ModbusData.HoldingRegisters[180];
									if (regAddress == 103)//Move Joint
									{
										robot.Ipo3.MoveJoint(joints, speed);
									}
									else if (regAddress == 104)//Move Relative Joint
									{
										robot.Ipo3.MoveRelativeJoint(joints, speed);
									}
								}
								// As with the Cartesian group, once 103 or 104 is handled the rest
								// of the group is skipped for this call.
								i = 104 - firstAddress;
								break;

							// [111] SET ZERO TORQUE ENABLED
							case 111:
								// Has no edge check: each write that covers coil 111 sets
								// zero-torque mode to the written value.
								robot.SetZeroTorqueMode(newRegisters[i]);
								break;
						}
					}
				}
				// if we have not returned (encountered an exception), do it now
				if (firstAddress < ModbusData.CoilsWrite.Length)
				{
					// Records the written values in CoilsWrite, clipped to its length. An
					// exception thrown earlier skips this, so a failed call leaves the previous
					// values in place.
					int count = Math.Min(num, ModbusData.CoilsWrite.Length - firstAddress);
					Array.Copy(newRegisters, 0, ModbusData.CoilsWrite, firstAddress, count);
				}
			}
			catch (Exception e)
			{
				log.ErrorFormat(App.LoadString("MBDS_ErrCoilWrite"), e.Message);
			}
		}

		/// <summary>
		/// Logger named after the declaring type and shared by both methods.
		/// </summary>
		public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
